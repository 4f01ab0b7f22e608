/*
 * Rewrites page content so that RGB and CMYK colors become gray. Each operator parsed from a
 * content stream is looked up in a handler table. Operations left unchanged are copied byte for
 * byte, and changed ones are reserialized. Color operators, color-space changes, indexed color
 * tables, image XObjects and uncompressed inline images are converted to DeviceGray. A resource
 * stack and per-side component counts follow nesting through form XObjects and q/Q. A set of
 * handled objects keeps shared forms and images from being converted twice before the last page.
 * The reader's objects are modified in place.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using iTextSharp.text.pdf.modifier;

namespace iTextSharp.text.pdf.converter
{
    /// <summary>
    /// 将页面内容中的颜色与图片转为灰度
    /// </summary>
    public class PdfContentToGrayscaleConverter
    {
        /// <summary>
        /// 各内容操作符的处理函数；返回要写出的操作数，最后一项为操作符
        /// </summary>
        private readonly Dictionary<string, PdfContentOperatorHandler> handlers = new Dictionary<string, PdfContentOperatorHandler>();

        /// <summary>
        /// 当前使用的资源，进入嵌套的表单XObject时压栈
        /// </summary>
        private readonly PdfResourceDictionary resources = new PdfResourceDictionary();

        /// <summary>
        /// 已转换的表单与图片，多页共用时只转换一次
        /// </summary>
        private readonly HashSet<PdfObject> converted = new HashSet<PdfObject>();

        /// <summary>
        /// 原内容中填充[0]与描边[1]颜色空间的分量数（1灰、3 RGB、4 CMYK、0其他），随q/Q保存与恢复
        /// </summary>
        private int[] space = { 1, 1 };
        /// <summary>
        /// Holds the space snapshots pushed by q and popped by Q; a Q with nothing saved leaves
        /// space unchanged.
        /// </summary>
        private Stack<int[]> saved = new Stack<int[]>();

        public PdfContentToGrayscaleConverter()
        {
            // rg/RG and k/K carry 3 or 4 numbers and become g/G with one gray value. g/G pass n =
            // 1, which only records the space and keeps the operation.
            handlers["rg"] = (o, a) => ToGray(o, a, 3, 0, "g");
            handlers["RG"] = (o, a) => ToGray(o, a, 3, 1, "G");
            handlers["k"] = (o, a) => ToGray(o, a, 4, 0, "g");
            handlers["K"] = (o, a) => ToGray(o, a, 4, 1, "G");
            handlers["g"] = (o, a) => ToGray(o, a, 1, 0, "g");
            handlers["G"] = (o, a) => ToGray(o, a, 1, 1, "G");
            handlers["cs"] = (o, a) => SetColorSpace(o, a, 0);
            handlers["CS"] = (o, a) => SetColorSpace(o, a, 1);
            // sc/scn use the count recorded for their side. After cs/CS replaced an RGB or CMYK
            // space with DeviceGray, the count is still 3 or 4, so the following operands are
            // folded into one value that fits the new space.
            handlers["sc"] = handlers["scn"] = (o, a) => ToGray(o, a, space[0], 0, null);
            handlers["SC"] = handlers["SCN"] = (o, a) => ToGray(o, a, space[1], 1, null);
            // q pushes a clone, so later writes to space cannot change the snapshot.
            handlers["q"] = (o, a) => { saved.Push((int[])space.Clone()); return Keep(o, a); };
            handlers["Q"] = (o, a) => { if (saved.Count > 0) space = saved.Pop(); return Keep(o, a); };
            // Do converts the named XObject, the last operand, and the Do operation itself is kept
            // as written.
            handlers["Do"] = (o, a) => { if (a.Count > 0) DoXObject(a[a.Count - 1] as PdfName); return Keep(o, a); };
        }

        /// <summary>
        /// 转换一页的内容流及其使用的表单XObject与图片（直接修改reader中的对象）；最后一页后清空缓存
        /// </summary>
        public void Convert(PdfReader reader, int page, bool last)
        {
            PdfDictionary pageDic = reader.GetPageN(page);
            PdfObject contents = pageDic.Get(PdfName.CONTENTS);
            PdfObject c = PdfReader.GetPdfObject(contents);
            PdfArray array = c as PdfArray;
            // With an array of content streams, the concatenated bytes of all the streams are
            // rewritten into the first one. With a single stream, that stream is used. Anything
            // else is left alone.
            PdfStream first = array != null && array.Size > 0 ? array.GetDirectObject(0) as PdfStream : c as PdfStream;
            if (first != null)
            {
                // Counts restart at 1 for every page because the initial fill and stroke color
                // space is DeviceGray.
                space = new int[] { 1, 1 };
                saved.Clear();
                ConvertContent(first, PdfReader.GetContentBytes(contents), pageDic.GetAsDict(PdfName.RESOURCES));
                // 多个内容流合并为第一个，操作数可能跨流
                if (array != null) pageDic.Put(PdfName.CONTENTS, (PdfObject)first.IndRef ?? first);
            }
            // Until the last page, a form or image shared across pages is skipped once converted.
            // The caller must pass last = true on the final page so the next run starts empty.
            if (last) converted.Clear();
        }

        private void ConvertContent(PdfStream target, byte[] content, PdfDictionary res)
        {
            // The resources are pushed so that name lookups in ResolveColorSpace and DoXObject
            // during this rewrite use them. The finally block pops them even if parsing throws.
            resources.Push(res);
            try
            {
                target.SetData(Rewrite(content), true);
            }
            finally
            {
                resources.Pop();
            }
        }

        /// <summary>
        /// 逐个操作符解析内容并交给其处理函数；未改动的操作原样复制，改动的写出新的操作数与操作符
        /// </summary>
        private byte[] Rewrite(byte[] content)
        {
            // Objects that are not operators gather as operands until a PdfLiteral operator
            // arrives. start marks where the current operation began in the source, so an
            // unchanged operation is copied from start to the parser position, including
            // whitespace.
            PdfParser p = new PdfParser(content, 0, null);
            MemoryStream os = new MemoryStream();
            List<PdfObject> operands = new List<PdfObject>();
            PdfObject obj;
            int start = 0;
            while ((obj = p.ReadObject()) != null)
            {
                PdfLiteral oper = obj as PdfLiteral;
                if (oper == null)
                {
                    operands.Add(obj);
                    continue;
                }
                if (oper.ToString() == "BI")
                {
                    // InlineImage reads the dictionary and data itself and leaves the parser after
                    // EI.
                    InlineImage(p, content, os);
                }
                else
                {
                    PdfContentOperatorHandler handler;
                    List<PdfObject> result = handlers.TryGetValue(oper.ToString(), out handler) ? handler(oper, operands) : Keep(oper, operands);
                    // Handlers signal "unchanged" by returning the same list object, through Keep.
                    // That is why an identity test, not a content comparison, chooses between
                    // copying source bytes and reserializing.
                    if (ReferenceEquals(result, operands))
                    {
                        os.Write(content, start, p.Pos - start);
                    }
                    else
                    {
                        foreach (PdfObject o in result)
                        {
                            o.ToPdf(null, os);
                            os.WriteByte((byte)' ');
                        }
                    }
                    // Every operation ends with a newline, so reserialized and copied text cannot
                    // run together.
                    os.WriteByte((byte)'\n');
                }
                // Keep appended the operator to the list it returned, so the next operation needs
                // a new list.
                operands = new List<PdfObject>();
                start = p.Pos;
            }
            // Bytes after the last operator, such as trailing whitespace or stray operands, are
            // copied unchanged.
            os.Write(content, start, content.Length - start);
            return os.ToArray();
        }

        private static List<PdfObject> Keep(PdfLiteral oper, List<PdfObject> operands)
        {
            operands.Add(oper);
            return operands;
        }

        /// <summary>
        /// 颜色操作符：RGB（n=3）、CMYK（n=4）的分量换成一个灰度值；newOper为null时保留原操作符（sc/scn）
        /// </summary>
        private List<PdfObject> ToGray(PdfLiteral oper, List<PdfObject> operands, int n, int stroke, string newOper)
        {
            // Only operators that imply a space (g, rg, k and their stroke forms) record n; sc/scn
            // read the count without changing it.
            if (newOper != null) space[stroke] = n;
            // Any count other than 3 or 4, too few operands, or a non-number such as a pattern
            // name leaves the operation unchanged.
            if ((n != 3 && n != 4) || operands.Count < n) return Keep(oper, operands);
            double[] v = new double[4];
            for (int i = 0; i < n; i++)
            {
                // The color is the last n operands. For example, 0.2 0.4 0.6 rg gives 0.06 + 0.236
                // + 0.066 = 0.362, written as 0.362 g.
                PdfNumber num = operands[operands.Count - n + i] as PdfNumber;
                if (num == null) return Keep(oper, operands);
                v[i] = num.DoubleValue;
            }
            return new List<PdfObject> { new PdfNumber(Gray(v[0], v[1], v[2], v[3], n)), newOper == null ? oper : new PdfLiteral(newOper) };
        }

        /// <summary>
        /// cs/CS：RGB与CMYK颜色空间换成DeviceGray，其后的sc/scn再换成灰度值；索引颜色空间转换其颜色表
        /// </summary>
        private List<PdfObject> SetColorSpace(PdfLiteral oper, List<PdfObject> operands, int stroke)
        {
            // The name operand of cs/CS gives the color space; without one, the operation is kept.
            PdfName name = operands.Count > 0 ? operands[operands.Count - 1] as PdfName : null;
            if (name == null) return Keep(oper, operands);
            PdfObject cs = ResolveColorSpace(name);
            space[stroke] = Components(cs);
            // RGB and CMYK spaces, including ICCBased with N of 3 or 4, become DeviceGray. space
            // keeps 3 or 4 so that the following sc/scn values are still folded.
            if (space[stroke] == 3 || space[stroke] == 4) return new List<PdfObject> { PdfName.DEVICEGRAY, oper };
            // Other spaces stay as written. An Indexed array has its lookup table grayed in place,
            // which changes every use of that resource object.
            GrayIndexed(cs as PdfArray);
            return Keep(oper, operands);
        }

        private PdfObject ResolveColorSpace(PdfObject cs)
        {
            PdfName name = cs as PdfName;
            PdfDictionary spaces = resources.GetAsDict(PdfName.COLORSPACE);
            // Names defined in the current ColorSpace resources resolve through them. Names not
            // found there, such as DeviceRGB, are returned as the name itself.
            PdfObject named = name == null || spaces == null ? null : spaces.GetDirectObject(name);
            return named ?? PdfReader.GetPdfObject(cs);
        }

        /// <summary>
        /// 颜色空间的分量数：1灰、3 RGB、4 CMYK，其他（索引、图案、分色等）为0
        /// </summary>
        private static int Components(PdfObject cs)
        {
            cs = PdfReader.GetPdfObject(cs);
            PdfArray array = cs as PdfArray;
            // A color space is either a bare name or an array whose first entry names its family.
            PdfName name = array != null && array.Size > 0 ? array.GetAsName(0) : cs as PdfName;
            if (name == null) return 0;
            switch (name.Value)
            {
                case "DeviceGray": case "G": case "CalGray": return 1;
                case "DeviceRGB": case "RGB": case "CalRGB": return 3;
                case "DeviceCMYK": case "CMYK": return 4;
                case "ICCBased":
                    // The ICC profile is a stream, which GetAsDict returns as a dictionary. Its N
                    // entry gives the component count.
                    PdfDictionary icc = array.Size > 1 ? array.GetAsDict(1) : null;
                    PdfNumber n = icc == null ? null : icc.GetAsNumber(PdfName.N);
                    return n == null ? 0 : n.IntValue;
            }
            return 0;
        }

        /// <summary>
        /// 灰度 = 0.3R + 0.59G + 0.11B；CMYK先转RGB（R = 1 - min(1, C + K)）
        /// </summary>
        private static double Gray(double c0, double c1, double c2, double c3, int n)
        {
            // CMYK example: C 0.2, M 0, Y 0, K 0.5 gives R 0.3, G 0.5, B 0.5 and gray 0.09 + 0.295
            // + 0.055 = 0.44.
            if (n == 4)
            {
                c0 = 1 - Math.Min(1, c0 + c3);
                c1 = 1 - Math.Min(1, c1 + c3);
                c2 = 1 - Math.Min(1, c2 + c3);
            }
            return 0.3 * c0 + 0.59 * c1 + 0.11 * c2;
        }

        /// <summary>
        /// 8位RGB/CMYK像素转为8位灰度；invert时分量先取反（/Decode [1 0 ...]）
        /// </summary>
        private static byte[] GraySamples(byte[] s, int n, bool invert)
        {
            // One gray byte per n input bytes; integer division drops a trailing partial pixel.
            // For example, RGB 0, 255, 0 gives round(150.45) = 150.
            byte[] g = new byte[s.Length / n];
            double[] v = new double[4];
            for (int i = 0, p = 0; i < g.Length; i++, p += n)
            {
                // v[3] is read by Gray only when n is 4, so a value left there by an earlier pixel
                // does not affect RGB results.
                for (int k = 0; k < n; k++) v[k] = (invert ? 255 - s[p + k] : s[p + k]) / 255.0;
                g[i] = (byte)Math.Round(255 * Gray(v[0], v[1], v[2], v[3], n));
            }
            return g;
        }

        /// <summary>
        /// 索引颜色空间 [/Indexed base hival lookup]：基色为RGB/CMYK时颜色表转为灰度，基色改为DeviceGray
        /// </summary>
        private static void GrayIndexed(PdfArray cs)
        {
            // Only a four-entry Indexed array with an RGB or CMYK base is changed. Its table holds
            // hival + 1 entries of n bytes each.
            if (cs == null || cs.Size != 4 || !PdfName.INDEXED.Equals(cs.GetAsName(0))) return;
            int n = Components(cs.GetDirectObject(1));
            if (n != 3 && n != 4) return;
            PdfObject lookup = cs.GetDirectObject(3);
            PdfStream stream = lookup as PdfStream;
            // The lookup table is either a stream, decoded through its filters, or a string.
            byte[] table = stream != null ? PdfFilters.Decode(stream.GetRawBytes(), stream) : ((PdfString)lookup).GetOriginalBytes();
            cs.Set(1, PdfName.DEVICEGRAY);
            // The gray table has one byte per entry, so the same indices still select matching
            // colors under the DeviceGray base.
            cs.Set(3, new PdfString(GraySamples(table, n, false), true));
        }

        private void DoXObject(PdfName name)
        {
            PdfDictionary xobjects = resources.GetAsDict(PdfName.XOBJECT);
            PdfStream x = name == null || xobjects == null ? null : xobjects.GetAsStream(name);
            // Add returns false for an object already handled. Each form or image is therefore
            // converted once per run even if drawn many times, and a form that draws itself does
            // not recurse.
            if (x == null || !converted.Add(x)) return;
            if (PdfName.FORM.Equals(x.GetAsName(PdfName.SUBTYPE)))
            {
                // 表单继承调用处的图形状态，其q/Q只在表单内成对
                int[] outerSpace = (int[])space.Clone();
                // The caller's q stack is set aside so that an unmatched Q in the form cannot pop
                // the caller's snapshots. Both are put back afterwards, as when the graphics state
                // is restored after a form is painted.
                Stack<int[]> outerSaved = saved;
                saved = new Stack<int[]>();
                ConvertContent(x, PdfFilters.Decode(x.GetRawBytes(), x), x.GetAsDict(PdfName.RESOURCES));
                saved = outerSaved;
                space = outerSpace;
            }
            else if (PdfName.IMAGE.Equals(x.GetAsName(PdfName.SUBTYPE)))
            {
                ConvertImage(x);
            }
        }

        /// <summary>
        /// RGB/CMYK图片改为8位DeviceGray图片（Flate或未压缩的8位像素，或DCT经System.Drawing解码），以Flate压缩写回
        /// </summary>
        private static void ConvertImage(PdfStream image)
        {
            PdfObject cs = image.GetDirectObject(PdfName.COLORSPACE);
            // An Indexed image space only has its table grayed. Components then returns 0 and the
            // samples stay indices.
            GrayIndexed(cs as PdfArray);
            int n = Components(cs);
            if (n != 3 && n != 4) return;
            PdfObject f = image.GetDirectObject(PdfName.FILTER);
            PdfArray filters = f as PdfArray;
            // Only a single filter is considered. A chain of two or more leaves filter null, which
            // stops the conversion below.
            PdfName filter = filters != null && filters.Size == 1 ? filters.GetAsName(0) : f as PdfName;
            PdfNumber bpc = image.GetAsNumber(PdfName.BITSPERCOMPONENT);
            PdfArray decode = image.GetAsArray(PdfName.DECODE);
            byte[] samples;
            int sampleComps = n;
            if (PdfName.DCTDECODE.Equals(filter))
            {
                samples = DecodeJpeg(image.GetRawBytes());
                // DecodeJpeg always yields 3 bytes per pixel, so the sample count is 3 whatever n
                // is.
                sampleComps = 3;
            }
            else if ((f == null || PdfName.FLATEDECODE.Equals(filter)) && bpc != null && bpc.IntValue == 8)
            {
                // Flate or unfiltered samples are used only at 8 bits per component, so one byte
                // is one component.
                samples = PdfFilters.Decode(image.GetRawBytes(), image);
            }
            else
            {
                return;
            }
            // A Decode array whose first pair runs high to low, such as [1 0 1 0 1 0], means the
            // components are inverted before graying. JPEG samples ignore Decode. The inversion
            // must be baked in because Decode is removed below.
            bool invert = !PdfName.DCTDECODE.Equals(filter) && decode != null && decode.Size > 1 && decode.AsFloats()[0] > decode.AsFloats()[1];
            image.SetData(GraySamples(samples, sampleComps, invert), true);
            PdfArray mask = image.GetAsArray(PdfName.MASK);
            // A color-key Mask holds a min/max pair per component. The minima and maxima are
            // grayed as two pixels and put in order. For example, RGB [0 10 0 10 0 10] becomes [0
            // 10].
            if (mask != null && mask.Size == 2 * n)
            {
                // 色键遮罩的颜色范围改为灰度范围
                byte[] ends = new byte[2 * n];
                for (int i = 0; i < n; i++)
                {
                    ends[i] = (byte)mask.GetAsNumber(2 * i).IntValue;
                    ends[n + i] = (byte)mask.GetAsNumber(2 * i + 1).IntValue;
                }
                byte[] g = GraySamples(ends, n, invert);
                image.Put(PdfName.MASK, new PdfArray(new int[] { Math.Min(g[0], g[1]), Math.Max(g[0], g[1]) }));
            }
            // The entries describing the samples are rewritten last: gray space, 8 bits, and no
            // Decode, since any inversion was already applied.
            image.Put(PdfName.COLORSPACE, PdfName.DEVICEGRAY);
            image.Put(PdfName.BITSPERCOMPONENT, new PdfNumber(8));
            image.Remove(PdfName.DECODE);
        }

        /// <summary>
        /// JPEG解码为RGB像素
        /// </summary>
        private static byte[] DecodeJpeg(byte[] jpeg)
        {
            using (System.Drawing.Bitmap bmp = new System.Drawing.Bitmap(new MemoryStream(jpeg)))
            {
                int w = bmp.Width, h = bmp.Height;
                // Format24bppRgb stores pixels as B, G, R with rows padded to Stride bytes. Rows
                // are therefore read at y * Stride, and the first and third channels are swapped.
                System.Drawing.Imaging.BitmapData data = bmp.LockBits(new System.Drawing.Rectangle(0, 0, w, h),
                    System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
                byte[] bgr = new byte[data.Stride * h];
                Marshal.Copy(data.Scan0, bgr, 0, bgr.Length);
                bmp.UnlockBits(data);
                byte[] rgb = new byte[w * h * 3];
                for (int y = 0; y < h; y++)
                {
                    for (int x = 0; x < w; x++)
                    {
                        int s = y * data.Stride + x * 3, d = (y * w + x) * 3;
                        rgb[d] = bgr[s + 2];
                        rgb[d + 1] = bgr[s + 1];
                        rgb[d + 2] = bgr[s];
                    }
                }
                return rgb;
            }
        }

        /// <summary>
        /// 内联图片 BI ... ID 数据 EI：未压缩的8位RGB/CMYK图片转为灰度，其他原样写回
        /// </summary>
        private void InlineImage(PdfParser p, byte[] content, Stream os)
        {
            PdfDictionary dic = new PdfDictionary();
            PdfObject key;
            // Key/value pairs are read until the first object that is not a name, which is the ID
            // operator.
            while ((key = p.ReadObject()) is PdfName)
            {
                dic.Put((PdfName)key, p.ReadObject());
            }
            // Inline images may use abbreviated keys (CS, W, H, BPC, F, D) or full ones, so both
            // forms are checked.
            PdfName csKey = dic.Contains(PdfName.COLORSPACE) ? PdfName.COLORSPACE : new PdfName("CS");
            int n = Components(ResolveColorSpace(dic.Get(csKey)));
            PdfNumber w = dic.GetAsNumber(new PdfName("W")) ?? dic.GetAsNumber(PdfName.WIDTH);
            PdfNumber h = dic.GetAsNumber(new PdfName("H")) ?? dic.GetAsNumber(PdfName.HEIGHT);
            PdfNumber bpc = dic.GetAsNumber(new PdfName("BPC")) ?? dic.GetAsNumber(PdfName.BITSPERCOMPONENT);
            bool plain = (n == 3 || n == 4) && w != null && h != null && bpc != null && bpc.IntValue == 8
                && !dic.Contains(PdfName.F) && !dic.Contains(PdfName.FILTER) && !dic.Contains(PdfName.D) && !dic.Contains(PdfName.DECODE);
            // The data starts one byte after ID, past the single whitespace that follows it.
            int start = p.Pos + 1, end = start;
            if (plain)
            {
                // Plain samples have a known length of w * h * n bytes, clamped to the content
                // end. For example, 10 x 2 RGB gives 60 bytes.
                end = Math.Min(content.Length, start + w.IntValue * h.IntValue * n);
            }
            else
            {
                // Other data ends at the first EI that has whitespace before it and whitespace or
                // the content end after it.
                while (end + 1 < content.Length && !(content[end] == 'E' && content[end + 1] == 'I' && PdfParser.IsWhite(content[end - 1])
                    && (end + 2 == content.Length || PdfParser.IsWhite(content[end + 2]))))
                {
                    end++;
                }
            }
            byte[] data = new byte[end - start];
            Array.Copy(content, start, data, 0, data.Length);
            if (plain)
            {
                data = GraySamples(data, n, false);
                // Only the color space value changes, to G, the abbreviation for DeviceGray. All
                // other keys are written back as read.
                dic.Put(csKey, new PdfName("G"));
            }
            PdfObject.WriteAscii(os, "BI\n");
            foreach (PdfName k in dic.Keys)
            {
                k.ToPdf(null, os);
                os.WriteByte((byte)' ');
                dic.Get(k).ToPdf(null, os);
                os.WriteByte((byte)'\n');
            }
            PdfObject.WriteAscii(os, "ID ");
            os.Write(data, 0, data.Length);
            // Grayed data needs a newline before EI. Unchanged data already ends with the
            // whitespace that the search required before EI.
            PdfObject.WriteAscii(os, plain ? "\nEI\n" : "EI\n");
            // The parser resumes after EI. For plain data it is placed at the end of the original
            // samples, and ReadWord then consumes the original EI.
            p.Pos = plain ? end : Math.Min(content.Length, end + 2);
            if (plain)
            {
                p.ReadWord();
            }
        }
    }
}
