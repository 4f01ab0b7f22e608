using System.Collections.Generic;
using iTextSharp.text.pdf;
using iTextSharp.text.pdf.converter;
using Xunit;

namespace CaltaLio.Tests
{
    public class GrayTests
    {
        private static string Stream(string dict, string data)
        {
            return "<< " + dict + " /Length " + data.Length + " >>\nstream\n" + data + "\nendstream";
        }

        private static string Text(byte[] b) { return PdfFiles.Latin1.GetString(b); }

        [Fact]
        public void ConverterTurnsColourOperatorsFormsAndImagesGray()
        {
            List<string> objs = PdfFiles.Pages("0 0 0 1 k 0.5 0 0 0 K 1 0 0 rg 0 0 1 RG\n"
                + "q /CS0 cs 0 1 0 sc /DeviceCMYK CS 0 0 0 0.5 SCN Q 0 0 1 sc\n"
                + "/Fm1 Do /Im1 Do BI /W 2 /H 1 /BPC 8 /CS /RGB ID \xff\0\0\0\xff\0 EI 0 0 1 rg");
            objs[2] = "<< /Type /Page /Parent 2 0 R /Contents 4 0 R /Resources << /ColorSpace << /CS0 [/ICCBased 8 0 R] >> /XObject << /Fm1 5 0 R /Im1 7 0 R >> >> >>";
            objs.Add(Stream("/Type /XObject /Subtype /Form /BBox [0 0 100 100] /Resources << /XObject << /Fm2 6 0 R >> >>", "0 1 0 rg /Fm2 Do")); // 5
            objs.Add(Stream("/Type /XObject /Subtype /Form /BBox [0 0 100 100]", "0 0 1 RG 0 0 100 100 re S"));                                   // 6
            objs.Add(Stream("/Type /XObject /Subtype /Image /Width 2 /Height 1 /ColorSpace /DeviceRGB /BitsPerComponent 8", "\xff\0\0\0\xff\0")); // 7
            objs.Add(Stream("/N 3", ""));                                                                                                         // 8
            PdfReader reader = new PdfReader(PdfFiles.Build(objs));
            new PdfContentToGrayscaleConverter().Convert(reader, 1, true);

            string page = Text(reader.GetPageContent(1));
            Assert.Equal("0 g\n0.85 G\n0.3 g\n0.11 G\nq\n/DeviceGray cs\n0.59 sc\n/DeviceGray CS\n0.5 SCN\nQ\n0.11 sc\n/Fm1 Do\n/Im1 Do\n",
                page.Substring(0, page.IndexOf("BI")));
            Assert.EndsWith("ID L\x96\nEI\n0.11 g\n", page);
            Assert.Contains("/CS /G", page);
            Assert.Equal("0.59 g\n/Fm2 Do\n", Text(PdfReader.GetStreamBytes((PRStream)reader.GetPdfObject(5))));
            Assert.Equal("0.11 G\n0 0 100 100 re\nS\n", Text(PdfReader.GetStreamBytes((PRStream)reader.GetPdfObject(6))));
            PRStream image = (PRStream)reader.GetPdfObject(7);
            Assert.Equal(PdfName.DEVICEGRAY, image.GetAsName(PdfName.COLORSPACE));
            Assert.Equal(new byte[] { 76, 150 }, PdfReader.GetStreamBytes(image));
        }
    }
}
