/*
 * Generates small PDF files for the tests as text. Pages lays out a catalog, a page tree and pages
 * with content streams as a list of object bodies, which callers patch by index. Build numbers the
 * objects from 1 and adds a classic xref table and trailer, and AppendUpdate can add an
 * incremental update on top. Everything is written through Latin1, one byte per char, so string
 * lengths equal byte lengths and the xref offsets come out right.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace CaltaLio.Tests
{
    /// <summary>Writes small PDFs from object bodies, with a classic xref table.</summary>
    internal static class PdfFiles
    {
        /// <summary>
        /// Code page 28591 maps chars 0 to 255 to single bytes both ways, so binary data can travel
        /// inside strings.
        /// </summary>
        public static readonly Encoding Latin1 = Encoding.GetEncoding(28591);

        public static string TempPath(string name)
        {
            // All files share one folder, which is created if needed; the GUID prefix keeps names
            // from colliding across tests and runs.
            string dir = Path.Combine(Path.GetTempPath(), "caltalio-tests");
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, Guid.NewGuid().ToString("N") + "_" + name);
        }

        /// <summary>Objects 1..n in order; object 1 is the catalog.</summary>
        public static byte[] Build(IList<string> objects)
        {
            MemoryStream ms = new MemoryStream();
            Write(ms, "%PDF-1.5\n%\xe2\xe3\xcf\xd3\n");
            // offsets[0] stays unused; object n starts at offsets[n].
            long[] offsets = new long[objects.Count + 1];
            for (int i = 0; i < objects.Count; i++)
            {
                int num = i + 1;
                offsets[num] = ms.Position;
                Write(ms, num + " 0 obj\n" + objects[i] + "\nendobj\n");
            }
            long xref = ms.Position;
            // The table covers objects 0 to n, with 0 as the free head entry. Each offset is
            // padded to ten digits, so 15 becomes 0000000015.
            StringBuilder sb = new StringBuilder("xref\n0 " + (objects.Count + 1) + "\n0000000000 65535 f \n");
            for (int i = 1; i <= objects.Count; i++) sb.Append(offsets[i].ToString("D10")).Append(" 00000 n \n");
            // /Size is n + 1, and startxref holds the offset of the xref keyword.
            sb.Append("trailer\n<< /Size " + (objects.Count + 1) + " /Root 1 0 R >>\nstartxref\n" + xref + "\n%%EOF\n");
            Write(ms, sb.ToString());
            return ms.ToArray();
        }

        /// <summary>Appends an incremental update that replaces or adds the given objects.</summary>
        public static byte[] AppendUpdate(byte[] pdf, IDictionary<int, string> objects, int size)
        {
            string text = Latin1.GetString(pdf);
            int sx = text.LastIndexOf("startxref");
            // Reads the number after the last startxref, the previous xref's offset, so the new
            // trailer can chain to it through /Prev.
            long prev = long.Parse(text.Substring(sx + 9).Trim().Split('\n')[0].Trim());
            MemoryStream ms = new MemoryStream();
            ms.Write(pdf, 0, pdf.Length);
            Dictionary<int, long> offsets = new Dictionary<int, long>();
            foreach (KeyValuePair<int, string> o in objects)
            {
                offsets[o.Key] = ms.Position;
                Write(ms, o.Key + " 0 obj\n" + o.Value + "\nendobj\n");
            }
            long xref = ms.Position;
            StringBuilder sb = new StringBuilder("xref\n");
            // One subsection per object ("num 1"), so the object numbers need not be consecutive;
            // the generation is always 0.
            foreach (KeyValuePair<int, long> o in offsets) sb.Append(o.Key + " 1\n" + o.Value.ToString("D10") + " 00000 n \n");
            // The caller supplies size, which has to exceed the highest object number in the file.
            sb.Append("trailer\n<< /Size " + size + " /Root 1 0 R /Prev " + prev + " >>\nstartxref\n" + xref + "\n%%EOF\n");
            Write(ms, sb.ToString());
            return ms.ToArray();
        }

        /// <summary>A catalog, a page tree and one page per content; other objects follow from number 3 + pages.</summary>
        public static List<string> Pages(params string[] contents)
        {
            List<string> objs = new List<string> { "<< /Type /Catalog /Pages 2 0 R >>" };
            StringBuilder kids = new StringBuilder();
            // Page i is object 3 + 2i and its content is 4 + 2i. Three pages give kids 3, 5 and 7
            // with contents 4, 6 and 8, so the next free number is 9.
            for (int i = 0; i < contents.Length; i++) kids.Append(3 + 2 * i).Append(" 0 R ");
            // The media box sits on the page tree and is inherited by each page.
            objs.Add("<< /Type /Pages /Kids [" + kids + "] /Count " + contents.Length + " /MediaBox [0 0 595 842] >>");
            for (int i = 0; i < contents.Length; i++)
            {
                // Each page offers Helvetica as F1, which the text in the parser tests relies on.
                objs.Add("<< /Type /Page /Parent 2 0 R /Contents " + (4 + 2 * i) + " 0 R /Resources << /Font << /F1 << /Type /Font /Subtype /Type1 /BaseFont /Helvetica >> >> >> >>");
                objs.Add("<< /Length " + contents[i].Length + " >>\nstream\n" + contents[i] + "\nendstream");
            }
            return objs;
        }

        public static string Save(byte[] pdf, string name)
        {
            string path = TempPath(name);
            File.WriteAllBytes(path, pdf);
            return path;
        }

        /// <summary>Runs the job in a fresh folder as the current directory (ConvertToPDF takes bare file names there).</summary>
        public static void InTempFolder(Action<string> job)
        {
            // TempPath("x") is used only for its folder; no file is created.
            string dir = Path.GetDirectoryName(TempPath("x")), old = Environment.CurrentDirectory;
            Environment.CurrentDirectory = dir;
            // The previous current directory is restored even when the job throws.
            try { job(dir); }
            finally { Environment.CurrentDirectory = old; }
        }

        private static void Write(Stream s, string text)
        {
            byte[] b = Latin1.GetBytes(text);
            s.Write(b, 0, b.Length);
        }
    }
}
