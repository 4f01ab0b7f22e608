/*
 * Stand-in for iTextSharp 5 (not the real library): the outline tree of a document as nested
 * dictionaries ("Title", "Action", "Page" as "n XYZ left top zoom", "Open", "Kids").
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace iTextSharp.text.pdf
{
    public static class SimpleBookmark
    {
        /// <summary>The bookmarks of the document; null when it has no outlines.</summary>
        public static IList<Dictionary<string, object>> GetBookmark(PdfReader reader)
        {
            PdfDictionary outlines = reader.Catalog.GetAsDict(PdfName.OUTLINES);
            if (outlines == null) return null;
            return ReadLevel(reader, outlines.GetAsDict(PdfName.FIRST), new HashSet<PdfDictionary>());
        }

        private static List<Dictionary<string, object>> ReadLevel(PdfReader reader, PdfDictionary item, HashSet<PdfDictionary> seen)
        {
            List<Dictionary<string, object>> list = new List<Dictionary<string, object>>();
            for (; item != null && seen.Add(item); item = item.GetAsDict(PdfName.NEXT))
            {
                // Only the title, target, open state and kids of an item are read. iTextSharp also
                // maps an item's /C colour and /F style to "Color" and "Style".
                Dictionary<string, object> map = new Dictionary<string, object>();
                PdfString title = item.GetAsString(PdfName.TITLE);
                map["Title"] = title == null ? "" : title.ToUnicodeString();
                PdfObject dest = item.GetDirectObject(PdfName.DEST);
                PdfDictionary action = item.GetAsDict(PdfName.A);
                if (dest != null) MapDestination(reader, map, dest);
                else if (action != null)
                {
                    PdfName s = action.GetAsName(PdfName.S);
                    if (PdfName.GOTO.Equals(s)) MapDestination(reader, map, action.GetDirectObject(PdfName.D));
                    else if (s != null)
                    {
                        map["Action"] = s.Value;
                        PdfString uri = action.GetAsString(PdfName.URI);
                        if (uri != null) map["URI"] = uri.ToUnicodeString();
                    }
                }
                PdfDictionary first = item.GetAsDict(PdfName.FIRST);
                if (first != null)
                {
                    PdfNumber count = item.GetAsNumber(PdfName.COUNT);
                    map["Open"] = count != null && count.IntValue < 0 ? "false" : "true";
                    map["Kids"] = ReadLevel(reader, first, seen);
                }
                list.Add(map);
            }
            return list;
        }

        private static void MapDestination(PdfReader reader, Dictionary<string, object> map, PdfObject dest)
        {
            // A named destination is looked up here and turned into a page, so the map gets a
            // "Page" entry. iTextSharp keeps the name under a "Named" key instead.
            if (dest is PdfString || dest is PdfName) dest = NamedDestination(reader, dest);
            if (dest is PdfDictionary) dest = ((PdfDictionary)dest).GetDirectObject(PdfName.D);
            PdfArray arr = dest as PdfArray;
            if (arr == null || arr.Size == 0) return;
            map["Action"] = "GoTo";
            int page = reader.GetPageNumber(arr.GetPdfObject(0));
            if (page == 0 && arr.GetDirectObject(0) is PdfNumber) page = arr.GetAsNumber(0).IntValue + 1;
            StringBuilder sb = new StringBuilder().Append(page);
            for (int i = 1; i < arr.Size; i++)
            {
                PdfObject o = arr.GetDirectObject(i);
                sb.Append(' ');
                if (o is PdfName) sb.Append(((PdfName)o).Value);
                else if (o is PdfNumber) sb.Append(PdfNumber.Format(((PdfNumber)o).DoubleValue));
                else sb.Append("null");
            }
            map["Page"] = sb.ToString();
        }

        private static PdfObject NamedDestination(PdfReader reader, PdfObject name)
        {
            if (name is PdfName)
            {
                PdfDictionary dests = reader.Catalog.GetAsDict(PdfName.DEST) ?? reader.Catalog.GetAsDict(new PdfName("Dests"));
                return dests == null ? null : dests.GetDirectObject((PdfName)name);
            }
            PdfDictionary names = reader.Catalog.GetAsDict(PdfName.NAMES);
            PdfDictionary tree = names == null ? null : names.GetAsDict(new PdfName("Dests"));
            return tree == null ? null : FindInNameTree(tree, ((PdfString)name).ToUnicodeString(), 0);
        }

        private static PdfObject FindInNameTree(PdfDictionary node, string key, int depth)
        {
            if (depth > 32) return null;
            PdfArray names = node.GetAsArray(PdfName.NAMES);
            if (names != null)
                for (int i = 0; i + 1 < names.Size; i += 2)
                {
                    PdfString k = names.GetAsString(i);
                    if (k != null && k.ToUnicodeString() == key) return names.GetDirectObject(i + 1);
                }
            PdfArray kids = node.GetAsArray(PdfName.KIDS);
            if (kids != null)
                for (int i = 0; i < kids.Size; i++)
                {
                    PdfDictionary kid = kids.GetAsDict(i);
                    PdfObject r = kid == null ? null : FindInNameTree(kid, key, depth + 1);
                    if (r != null) return r;
                }
            return null;
        }
    }
}
