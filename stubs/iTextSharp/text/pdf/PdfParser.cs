/*
 * Stand-in for iTextSharp 5 (not the real library): reads PDF syntax from bytes, for the reader
 * (indirect objects, object streams) and for content streams (operands and operators).
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace iTextSharp.text.pdf
{
    public class PdfParser
    {
        private readonly byte[] buf;
        private readonly int end;
        public int Pos;
        private readonly PdfReader reader;

        public PdfParser(byte[] buf, int pos, PdfReader reader) : this(buf, pos, buf.Length, reader) { }
        public PdfParser(byte[] buf, int pos, int end, PdfReader reader)
        {
            this.buf = buf; Pos = pos; this.end = Math.Min(end, buf.Length); this.reader = reader;
        }

        public static bool IsWhite(int c) { return c == 0 || c == 9 || c == 10 || c == 12 || c == 13 || c == 32; }
        public static bool IsDelim(int c) { return c == '(' || c == ')' || c == '<' || c == '>' || c == '[' || c == ']' || c == '{' || c == '}' || c == '/' || c == '%'; }

        public bool AtEnd { get { SkipWhite(); return Pos >= end; } }

        public void SkipWhite()
        {
            while (Pos < end)
            {
                int c = buf[Pos];
                if (IsWhite(c)) Pos++;
                else if (c == '%') { while (Pos < end && buf[Pos] != '\n' && buf[Pos] != '\r') Pos++; }
                else break;
            }
        }

        /// <summary>Reads a bare word (number, keyword, operator) at the position, or null at a delimiter or the end.</summary>
        public string ReadWord()
        {
            SkipWhite();
            int s = Pos;
            while (Pos < end && !IsWhite(buf[Pos]) && !IsDelim(buf[Pos])) Pos++;
            return Pos > s ? Encoding.ASCII.GetString(buf, s, Pos - s) : null;
        }

        public int PeekByte() { SkipWhite(); return Pos < end ? buf[Pos] : -1; }

        /// <summary>Reads the next object; keywords that are no PDF object come back as PdfLiteral.</summary>
        public PdfObject ReadObject()
        {
            SkipWhite();
            if (Pos >= end) return null;
            int c = buf[Pos];
            switch (c)
            {
                case '/': return ReadName();
                case '(': return ReadLiteralString();
                case '[':
                    {
                        Pos++;
                        PdfArray arr = new PdfArray();
                        while (true)
                        {
                            SkipWhite();
                            if (Pos >= end) throw new IOException("Unterminated array");
                            if (buf[Pos] == ']') { Pos++; return arr; }
                            arr.Add(ReadObject());
                        }
                    }
                case '<':
                    if (Pos + 1 < end && buf[Pos + 1] == '<') return ReadDictionary();
                    return ReadHexString();
                case ']': case '>': case ')': case '{': case '}':
                    Pos++;
                    return new PdfLiteral(((char)c).ToString());
            }
            string w = ReadWord();
            if (w == null) { Pos++; return new PdfLiteral(((char)c).ToString()); }
            if (IsNumber(w))
            {
                // "n g R": a reference, when followed by a generation number and R
                if (reader != null && w.IndexOf('.') < 0 && w[0] != '-' && w[0] != '+')
                {
                    int save = Pos;
                    string g = ReadWord();
                    if (g != null && IsNumber(g) && g.IndexOf('.') < 0)
                    {
                        string r = ReadWord();
                        if (r == "R") return new PRIndirectReference(reader, int.Parse(w), int.Parse(g));
                    }
                    Pos = save;
                }
                return ParseNumber(w);
            }
            switch (w)
            {
                case "true": return PdfBoolean.PDFTRUE;
                case "false": return PdfBoolean.PDFFALSE;
                case "null": return PdfNull.PDFNULL;
            }
            return new PdfLiteral(w);
        }

        private static PdfNumber ParseNumber(string w)
        {
            try { return new PdfNumber(w); }
            catch (FormatException)
            {
                // tolerate forms like "--5" or "5-" that some writers emit
                StringBuilder sb = new StringBuilder();
                foreach (char ch in w) if (char.IsDigit(ch) || ch == '.' || (ch == '-' && sb.Length == 0)) sb.Append(ch);
                double d;
                double.TryParse(sb.ToString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out d);
                return new PdfNumber(d);
            }
        }

        public static bool IsNumber(string w)
        {
            bool digit = false;
            for (int i = 0; i < w.Length; i++)
            {
                char ch = w[i];
                if (char.IsDigit(ch)) digit = true;
                else if (!(ch == '.' || ((ch == '-' || ch == '+') && i == 0))) return false;
            }
            return digit;
        }

        private PdfName ReadName()
        {
            Pos++;
            int s = Pos;
            while (Pos < end && !IsWhite(buf[Pos]) && !IsDelim(buf[Pos])) Pos++;
            return PdfName.DecodeName(Encoding.GetEncoding(28591).GetString(buf, s, Pos - s));
        }

        private PdfDictionary ReadDictionary()
        {
            Pos += 2;
            PdfDictionary dic = new PdfDictionary();
            while (true)
            {
                SkipWhite();
                if (Pos >= end) throw new IOException("Unterminated dictionary");
                if (buf[Pos] == '>' && Pos + 1 < end && buf[Pos + 1] == '>') { Pos += 2; return dic; }
                PdfObject key = ReadObject();
                // A key that is not a name is skipped here and parsing goes on; iTextSharp's
                // PdfReader instead throws an IOException when a dictionary key is not a name.
                if (!(key is PdfName)) continue;
                SkipWhite();
                // A key followed directly by >> ends the dictionary here, and that key is dropped;
                // iTextSharp's PdfReader throws on a >> where a value should be.
                if (Pos < end && buf[Pos] == '>' && Pos + 1 < end && buf[Pos + 1] == '>') { Pos += 2; return dic; }
                PdfObject value = ReadObject();
                dic.Put((PdfName)key, value);
            }
        }

        private PdfString ReadHexString()
        {
            Pos++;
            int s = Pos;
            while (Pos < end && buf[Pos] != '>') Pos++;
            byte[] raw = new byte[Pos - s];
            Array.Copy(buf, s, raw, 0, raw.Length);
            Pos++;
            return new PdfString(PdfFilters.ASCIIHexDecode(raw), true);
        }

        private PdfString ReadLiteralString()
        {
            Pos++;
            MemoryStream ms = new MemoryStream();
            int depth = 1;
            // A literal string with no closing parenthesis ends quietly at the end of the buffer
            // in this stub, keeping the bytes read so far; iTextSharp's tokeniser throws an
            // IOException when a string runs into the end of the data.
            while (Pos < end)
            {
                int c = buf[Pos++];
                if (c == '(') depth++;
                else if (c == ')') { if (--depth == 0) break; }
                else if (c == '\\')
                {
                    if (Pos >= end) break;
                    c = buf[Pos++];
                    switch (c)
                    {
                        case 'n': c = '\n'; break;
                        case 'r': c = '\r'; break;
                        case 't': c = '\t'; break;
                        case 'b': c = '\b'; break;
                        case 'f': c = '\f'; break;
                        case '\r': if (Pos < end && buf[Pos] == '\n') Pos++; continue;
                        case '\n': continue;
                        default:
                            if (c >= '0' && c <= '7')
                            {
                                int v = c - '0';
                                for (int k = 0; k < 2 && Pos < end && buf[Pos] >= '0' && buf[Pos] <= '7'; k++) v = v * 8 + buf[Pos++] - '0';
                                c = v & 0xFF;
                            }
                            break;
                    }
                }
                else if (c == '\r')
                {
                    if (Pos < end && buf[Pos] == '\n') Pos++;
                    c = '\n';
                }
                ms.WriteByte((byte)c);
            }
            return new PdfString(ms.ToArray());
        }

        /// <summary>Searches forward for a keyword; returns its offset or -1.</summary>
        public static int IndexOf(byte[] buf, string word, int from, int to = -1)
        {
            byte[] w = Encoding.ASCII.GetBytes(word);
            if (to < 0 || to > buf.Length) to = buf.Length;
            for (int i = Math.Max(0, from); i <= to - w.Length; i++)
            {
                int k = 0;
                while (k < w.Length && buf[i + k] == w[k]) k++;
                if (k == w.Length) return i;
            }
            return -1;
        }

        public static int LastIndexOf(byte[] buf, string word, int from)
        {
            byte[] w = Encoding.ASCII.GetBytes(word);
            for (int i = Math.Min(from, buf.Length - w.Length); i >= 0; i--)
            {
                int k = 0;
                while (k < w.Length && buf[i + k] == w[k]) k++;
                if (k == w.Length) return i;
            }
            return -1;
        }
    }
}
