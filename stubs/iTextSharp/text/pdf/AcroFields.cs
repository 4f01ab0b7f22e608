/*
 * Stand-in for iTextSharp 5 (not the real library): the form fields of a read document, with
 * their widgets, pages and positions, and the signatures among them.
 */
using System;
using System.Collections.Generic;

namespace iTextSharp.text.pdf
{
    public partial class AcroFields
    {
        public const int FIELD_TYPE_NONE = 0, FIELD_TYPE_PUSHBUTTON = 1, FIELD_TYPE_CHECKBOX = 2, FIELD_TYPE_RADIOBUTTON = 3,
            FIELD_TYPE_TEXT = 4, FIELD_TYPE_LIST = 5, FIELD_TYPE_COMBO = 6, FIELD_TYPE_SIGNATURE = 7;

        /// <summary>One field: its merged dictionaries (field chain and widget), widgets and pages, one entry per widget.</summary>
        public class Item
        {
            public List<PdfDictionary> Merged = new List<PdfDictionary>();
            public List<PdfDictionary> Widgets = new List<PdfDictionary>();
            public List<PdfIndirectReference> WidgetRefs = new List<PdfIndirectReference>();
            public List<PdfDictionary> Values = new List<PdfDictionary>();
            public List<int> Pages = new List<int>();

            public int Size { get { return Merged.Count; } }
            public PdfDictionary GetMerged(int idx) { return Merged[idx]; }
            public PdfDictionary GetWidget(int idx) { return Widgets[idx]; }
            public PdfDictionary GetValue(int idx) { return Values[idx]; }
            public int GetPage(int idx) { return Pages[idx]; }
        }

        public class FieldPosition
        {
            public int page;
            public Rectangle position;
        }

        private readonly PdfReader reader;
        private readonly Dictionary<string, Item> fields = new Dictionary<string, Item>();
        private List<string> sigNames;

        public AcroFields(PdfReader reader)
        {
            this.reader = reader;
            PdfDictionary form = reader.Catalog.GetAsDict(PdfName.ACROFORM);
            if (form == null) return;
            Dictionary<PdfObject, int> widgetPages = new Dictionary<PdfObject, int>();
            for (int p = 1; p <= reader.NumberOfPages; p++)
            {
                PdfArray annots = reader.GetPageN(p).GetAsArray(PdfName.ANNOTS);
                if (annots == null) continue;
                for (int i = 0; i < annots.Size; i++)
                {
                    PdfObject a = annots.GetDirectObject(i);
                    if (a != null && !widgetPages.ContainsKey(a)) widgetPages[a] = p;
                }
            }
            PdfArray top = form.GetAsArray(PdfName.FIELDS);
            if (top != null) Walk(top, "", new PdfDictionary(), widgetPages, new HashSet<PdfObject>());
        }

        private static readonly PdfName[] InheritableKeys = { PdfName.FT, PdfName.V, PdfName.DV, PdfName.FF, PdfName.DA, PdfName.Q };

        private void Walk(PdfArray kids, string prefix, PdfDictionary inherited, Dictionary<PdfObject, int> widgetPages, HashSet<PdfObject> seen)
        {
            for (int i = 0; i < kids.Size; i++)
            {
                PdfDictionary dic = kids.GetAsDict(i);
                if (dic == null || !seen.Add(dic)) continue;
                PdfString t = dic.GetAsString(PdfName.T);
                string name = t == null ? prefix : (prefix.Length > 0 ? prefix + "." : "") + t.ToUnicodeString();
                PdfDictionary merged = new PdfDictionary();
                merged.PutAll(inherited);
                foreach (PdfName k in dic.Keys) if (!PdfName.KIDS.Equals(k) && !PdfName.PARENT.Equals(k)) merged.Put(k, dic.Get(k));
                PdfArray sub = dic.GetAsArray(PdfName.KIDS);
                bool hasFieldKids = false;
                if (sub != null)
                    for (int k = 0; k < sub.Size; k++)
                    {
                        PdfDictionary kd = sub.GetAsDict(k);
                        if (kd != null && kd.Get(PdfName.T) != null) hasFieldKids = true;
                    }
                if (sub != null && hasFieldKids)
                {
                    PdfDictionary inh = new PdfDictionary();
                    inh.PutAll(inherited);
                    foreach (PdfName k in InheritableKeys) if (dic.Get(k) != null) inh.Put(k, dic.Get(k));
                    Walk(sub, name, inh, widgetPages, seen);
                    continue;
                }
                Item item;
                if (!fields.TryGetValue(name, out item)) fields[name] = item = new Item();
                if (sub == null)
                {
                    AddWidget(item, merged, dic, kids.GetAsIndirectObject(i), dic, widgetPages);
                }
                else
                {
                    for (int k = 0; k < sub.Size; k++)
                    {
                        PdfDictionary w = sub.GetAsDict(k);
                        if (w == null) continue;
                        PdfDictionary m = new PdfDictionary();
                        m.PutAll(merged);
                        foreach (PdfName key in w.Keys) if (!PdfName.PARENT.Equals(key)) m.Put(key, w.Get(key));
                        AddWidget(item, m, w, sub.GetAsIndirectObject(k), dic, widgetPages);
                    }
                }
            }
        }

        private void AddWidget(Item item, PdfDictionary merged, PdfDictionary widget, PdfIndirectReference wref, PdfDictionary value, Dictionary<PdfObject, int> widgetPages)
        {
            int page;
            if (!widgetPages.TryGetValue(widget, out page))
            {
                PdfObject p = widget.Get(PdfName.P);
                page = p == null ? 0 : reader.GetPageNumber(p);
            }
            item.Merged.Add(merged);
            item.Widgets.Add(widget);
            item.WidgetRefs.Add(wref);
            item.Values.Add(value);
            item.Pages.Add(page);
        }

        public IDictionary<string, Item> Fields { get { return fields; } }

        public Item GetFieldItem(string name)
        {
            Item item;
            return fields.TryGetValue(name, out item) ? item : null;
        }

        public int GetFieldType(string fieldName)
        {
            Item item = GetFieldItem(fieldName);
            if (item == null || item.Size == 0) return FIELD_TYPE_NONE;
            PdfDictionary merged = item.GetMerged(0);
            PdfName type = merged.GetAsName(PdfName.FT);
            if (type == null) return FIELD_TYPE_NONE;
            PdfNumber ffNum = merged.GetAsNumber(PdfName.FF);
            int ff = ffNum == null ? 0 : ffNum.IntValue;
            switch (type.Value)
            {
                case "Sig": return FIELD_TYPE_SIGNATURE;
                case "Tx": return FIELD_TYPE_TEXT;
                case "Btn":
                    if ((ff & (1 << 16)) != 0) return FIELD_TYPE_PUSHBUTTON;
                    return (ff & (1 << 15)) != 0 ? FIELD_TYPE_RADIOBUTTON : FIELD_TYPE_CHECKBOX;
                case "Ch": return (ff & (1 << 17)) != 0 ? FIELD_TYPE_COMBO : FIELD_TYPE_LIST;
            }
            return FIELD_TYPE_NONE;
        }

        /// <summary>Each widget's page and rectangle.</summary>
        public IList<FieldPosition> GetFieldPositions(string name)
        {
            Item item = GetFieldItem(name);
            if (item == null) return null;
            List<FieldPosition> list = new List<FieldPosition>();
            for (int i = 0; i < item.Size; i++)
            {
                // Only the /Rect is normalised here, with page rotation ignored, whereas
                // iTextSharp converts the rectangle into the rotated page's coordinates.
                PdfArray rect = item.GetWidget(i).GetAsArray(PdfName.RECT);
                if (rect == null || rect.Size < 4) continue;
                float[] f = rect.AsFloats();
                list.Add(new FieldPosition
                {
                    page = item.GetPage(i),
                    position = new Rectangle(Math.Min(f[0], f[2]), Math.Min(f[1], f[3]), Math.Max(f[0], f[2]), Math.Max(f[1], f[3]))
                });
            }
            return list;
        }

        /// <summary>The signed fields (/FT /Sig with a /V dictionary holding /Contents), in the order their revisions were signed.</summary>
        public List<string> GetSignatureNames()
        {
            if (sigNames != null) return new List<string>(sigNames);
            List<KeyValuePair<string, long>> sorted = new List<KeyValuePair<string, long>>();
            foreach (KeyValuePair<string, Item> kv in fields)
            {
                PdfDictionary merged = kv.Value.GetMerged(0);
                if (!PdfName.SIG.Equals(merged.GetAsName(PdfName.FT))) continue;
                PdfDictionary v = merged.GetAsDict(PdfName.V);
                if (v == null || v.GetAsString(PdfName.CONTENTS) == null) continue;
                PdfArray br = v.GetAsArray(PdfName.BYTERANGE);
                long length = 0;
                if (br != null && br.Size >= 4) length = (long)br.GetAsNumber(br.Size - 2).DoubleValue + (long)br.GetAsNumber(br.Size - 1).DoubleValue;
                sorted.Add(new KeyValuePair<string, long>(kv.Key, length));
            }
            sorted.Sort((a, b) => a.Value.CompareTo(b.Value));
            sigNames = new List<string>();
            foreach (KeyValuePair<string, long> kv in sorted) sigNames.Add(kv.Key);
            return new List<string>(sigNames);
        }

        /// <summary>The signature dictionary (/V) of a signed field, or null.</summary>
        public PdfDictionary GetSignatureDictionary(string name)
        {
            if (!GetSignatureNames().Contains(name)) return null;
            return fields[name].GetMerged(0).GetAsDict(PdfName.V);
        }

        /// <summary>The byte count the signature's /ByteRange covers.</summary>
        public long GetSignatureCoverage(string name)
        {
            PdfDictionary v = GetSignatureDictionary(name);
            PdfArray br = v == null ? null : v.GetAsArray(PdfName.BYTERANGE);
            if (br == null || br.Size < 4) return -1;
            return (long)br.GetAsNumber(br.Size - 2).DoubleValue + (long)br.GetAsNumber(br.Size - 1).DoubleValue;
        }

        /// <summary>True when the signature covers the whole file as it was read.</summary>
        public bool SignatureCoversWholeDocument(string name)
        {
            return GetSignatureCoverage(name) == reader.FileLength;
        }

        internal PdfReader Reader { get { return reader; } }
    }

    /// <summary>The fields of the /AcroForm, as a flat list: full name, merged dictionary and reference.</summary>
    public class PRAcroForm
    {
        public class FieldInformation
        {
            internal string name;
            internal PdfDictionary info;
            internal PRIndirectReference fieldRef;
            public FieldInformation(string name, PdfDictionary info, PRIndirectReference fieldRef)
            {
                this.name = name; this.info = info; this.fieldRef = fieldRef;
            }
            public string Name { get { return name; } }
            public PdfDictionary Info { get { return info; } }
            public PRIndirectReference Ref { get { return fieldRef; } }
        }

        private readonly PdfReader reader;
        private readonly List<FieldInformation> fields = new List<FieldInformation>();

        public PRAcroForm(PdfReader reader) { this.reader = reader; }

        public List<FieldInformation> Fields { get { return fields; } }
        public int Size { get { return fields.Count; } }

        public void ReadAcroForm(PdfDictionary root)
        {
            PdfArray top = root.GetAsArray(PdfName.FIELDS);
            if (top != null) Iterate(top, null, new PdfDictionary(), new HashSet<PdfObject>());
        }

        private void Iterate(PdfArray kids, string prefix, PdfDictionary inherited, HashSet<PdfObject> seen)
        {
            for (int i = 0; i < kids.Size; i++)
            {
                PRIndirectReference r = kids.GetPdfObject(i) as PRIndirectReference;
                PdfDictionary dic = kids.GetAsDict(i);
                if (dic == null || !seen.Add(dic)) continue;
                PdfString t = dic.GetAsString(PdfName.T);
                string name = t == null ? prefix : (prefix == null ? "" : prefix + ".") + t.ToUnicodeString();
                PdfDictionary merged = new PdfDictionary();
                merged.PutAll(inherited);
                foreach (PdfName k in dic.Keys) if (!PdfName.KIDS.Equals(k) && !PdfName.PARENT.Equals(k)) merged.Put(k, dic.Get(k));
                PdfArray sub = dic.GetAsArray(PdfName.KIDS);
                if (sub != null) Iterate(sub, name, merged, seen);
                else fields.Add(new FieldInformation(name ?? "", merged, r));
            }
        }
    }
}

namespace iTextSharp.text.pdf
{
    public partial class AcroFields
    {
        /// <summary>The signature of a signed field, read for verifying, with the digest of the byte
        /// ranges it signs; null when the field holds none.</summary>
        public security.PdfPKCS7 VerifySignature(string name)
        {
            PdfDictionary v = GetSignatureDictionary(name);
            if (v == null) return null;
            // Only /Contents, /SubFilter, /Reason and /M are passed on here; iTextSharp also reads
            // /Name and /Location and, for adbe.x509.rsa_sha1, builds the signature with the
            // certificates in /Cert.
            security.PdfPKCS7 pk = new security.PdfPKCS7(v.GetAsString(PdfName.CONTENTS).GetOriginalBytes(), v.GetAsName(PdfName.SUBFILTER));
            PdfString reason = v.GetAsString(PdfName.REASON), date = v.GetAsString(PdfName.M);
            pk.SetSignatureDictionaryInfo(reason == null ? null : reason.ToUnicodeString(), date == null ? System.DateTime.MinValue : PdfDate.Decode(date.ToUnicodeString()));
            PdfArray br = v.GetAsArray(PdfName.BYTERANGE);
            long[] ranges = new long[br == null ? 0 : br.Size];
            for (int i = 0; i < ranges.Length; i++) ranges[i] = br.GetAsNumber(i).LongValue;
            pk.UpdateRanges(reader.SourceBytes, ranges);
            return pk;
        }
    }
}
