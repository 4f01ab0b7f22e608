/*
 * Tests keyword search and image extraction. SearchKeyword runs on generated Helvetica pages, and
 * its "page,x,y|..." result is compared exactly; the expected point is the centre of the matched
 * text's box in the page's user space, computed from Helvetica widths. ConvertKeywordPos parses
 * that string back into positions. The image tests run ExtImageRenderListener through iTextSharp's
 * PdfContentStreamProcessor on one form XObject and check decoded pixels of each image and soft
 * mask.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using iTextSharp.text.pdf;
using iTextSharp.text.pdf.parser;
using Xunit;

namespace CaltaLio.Tests
{
    public class ParserTests
    {
        // Helvetica 12 pt: "Contract" is 45.348 wide; the box runs from descent -207 to ascent 718, so its centre is 3.07 above the baseline.
        private const string Contract = "BT /F1 12 Tf 72 720 Td (Contract) Tj ET";

        /// <summary>
        /// Builds one page per content string, saves the file and searches it with an empty second
        /// argument; ignoreCase is passed through as an int.
        /// </summary>
        private static string Search(string keyword, int ignoreCase, params string[] pages)
        {
            return new TGPDFSign().SearchKeyword(PdfFiles.Save(PdfFiles.Build(PdfFiles.Pages(pages)), "kw.pdf"), "", keyword, ignoreCase);
        }

        [Fact]
        public void SearchKeywordGivesEachOccurrenceInPageOrder()
        {
            // Centre x is 72 + 45.348 / 2 = 94.67 and y is 720 + 3.07. On page 1 the match at y
            // 720 is listed before the one at 620, even though it is drawn after it.
            Assert.Equal("1,94.67,723.07|1,94.67,623.07|3,322.67,503.07",
                Search("Contract", 0, "BT /F1 12 Tf 72 620 Td (Contract) Tj 0 100 Td (Contract) Tj ET", "BT /F1 12 Tf 72 720 Td (None) Tj ET",
                    "BT /F1 12 Tf 300 500 Td (Contract) Tj ET"));
        }

        [Fact]
        public void SearchKeywordIgnoresCaseOnlyWhenAsked()
        {
            string page = "BT /F1 12 Tf 72 720 Td (a Contract) Tj ET";
            // "a " is (556 + 278) / 1000 × 12 = 10.008 wide, so the centre is 72 + 10.008 + 22.674
            // = 104.68.
            Assert.Equal("1,104.68,723.07", Search("contract", 1, page));
            Assert.Equal("", Search("contract", 0, page));
        }

        [Fact]
        public void SearchKeywordGivesEmptyForAWordNotThere()
        {
            Assert.Equal("", Search("Agreement", 1, Contract));
        }

        [Fact]
        public void SearchKeywordGivesEmptyForAMissingFile()
        {
            // A file that does not exist gives an empty string rather than an error code.
            Assert.Equal("", new TGPDFSign().SearchKeyword(PdfFiles.TempPath("missing.pdf"), "", "Contract", 1));
        }

        [Fact]
        public void KeywordIsFoundAcrossTextPiecesOfOneLineOnly()
        {
            string[] pages =
            {
                "BT /F1 12 Tf 72 720 Td (Con) Tj (tract) Tj ET",           // two pieces, touching
                "BT /F1 12 Tf 72 720 Td [(Con) -50 (tract)] TJ ET",        // kerned by 0.6
                "BT /F1 12 Tf 72 720 Td [(Con) -3000 (tract)] TJ ET",      // 36 apart: other words
                "BT /F1 12 Tf 72 720 Td (Con) Tj 0 -20 Td (tract) Tj ET",  // next line
                "BT /F1 12 Tf 72 720 Td [(Con) -300 (tract)] TJ ET",       // 3.6 apart: a space or none
                "BT /F1 12 Tf 72 720 Td (tract) Tj -22.008 0 Td (Con) Tj ET", // drawn in another order
            };
            // Page 2's kern of 50 / 1000 × 12 = 0.6 widens the word to 45.948, centre 94.97. Page
            // 5's 3.6 gap gives 72 + (45.348 + 3.6) / 2 = 96.47. Page 6 starts "Con" at 72 −
            // 22.008 and ends "tract" at 72 + 23.34, centre 72.67. Pages 3 and 4 give no match.
            Assert.Equal("1,94.67,723.07|2,94.97,723.07|5,96.47,723.07|6,72.67,723.07", Search("Contract", 0, pages));
            // With a space in the keyword, page 3's 36-point gap counts as one: 22.008 + 36 +
            // 23.34 = 81.348 wide, centre 112.67. Page 5 matches both ways.
            Assert.Equal("3,112.67,723.07|5,96.47,723.07", Search("Con tract", 0, pages));
        }

        [Fact]
        public void KeywordPositionIsInUserSpaceOnRotatedAndCroppedPages()
        {
            List<string> objs = PdfFiles.Pages(Contract, Contract, Contract);
            // Rotations and crop boxes do not move the reported point, so all three pages give the
            // same numbers.
            objs[2] = objs[2].Replace("/Type /Page ", "/Type /Page /Rotate 90 /CropBox [50 60 545 800] ");
            objs[4] = objs[4].Replace("/Type /Page ", "/Type /Page /Rotate 180 /CropBox [10 20 500 800] ");
            objs[6] = objs[6].Replace("/Type /Page ", "/Type /Page /Rotate 270 ");
            string path = PdfFiles.Save(PdfFiles.Build(objs), "rotated.pdf");
            Assert.Equal("1,94.67,723.07|2,94.67,723.07|3,94.67,723.07", new TGPDFSign().SearchKeyword(path, "", "Contract", 0));
        }

        [Fact]
        public void ConvertKeywordPosReadsWhatSearchKeywordGives()
        {
            // The middle page has empty content, so the two hits are on pages 1 and 3.
            List<PdfHelper.KeywordPosition> list = PdfHelper.ConvertKeywordPos(Search("Contract", 0, Contract, "", Contract));
            Assert.Equal(2, list.Count);
            Assert.Equal(3, list[1].pageNum);
            Assert.Equal(94.67f, list[1].posX, 2);
            Assert.Equal(723.07f, list[1].posY, 2);
            Assert.Empty(PdfHelper.ConvertKeywordPos(""));
        }

        /// <summary>
        /// The data goes through Latin1 so that /Length equals the number of bytes.
        /// </summary>
        private static string Image(string dict, byte[] data)
        {
            return "<< /Type /XObject /Subtype /Image " + dict + " /Length " + data.Length + " >>\nstream\n" + PdfFiles.Latin1.GetString(data) + "\nendstream";
        }

        private static string Form(string resources, string content)
        {
            return "<< /Type /XObject /Subtype /Form /BBox [0 0 10 10] /Resources << /XObject << " + resources + " >> >> /Length " + content.Length + " >>\nstream\n" + content + "\nendstream";
        }

        /// <summary>
        /// Runs the listener over the content of object form with that form's own resources, then
        /// returns it holding the Images and Masks it collected.
        /// </summary>
        private static TGPDFSign.ExtImageRenderListener Render(List<string> objs, int form)
        {
            PdfReader reader = new PdfReader(PdfFiles.Build(objs));
            PdfStream appearance = (PdfStream)reader.GetPdfObject(form);
            TGPDFSign.ExtImageRenderListener listener = new TGPDFSign.ExtImageRenderListener();
            new PdfContentStreamProcessor(listener).ProcessContent(ContentByteUtils.GetContentBytesFromContentObject(appearance), appearance.GetAsDict(PdfName.RESOURCES));
            return listener;
        }

        /// <summary>
        /// Compares R, G and B of pixel (x, 0); alpha is not checked.
        /// </summary>
        private static void AssertPixel(Image image, int x, int r, int g, int b)
        {
            Color c = ((Bitmap)image).GetPixel(x, 0);
            Assert.Equal(new[] { r, g, b }, new[] { (int)c.R, (int)c.G, (int)c.B });
        }

        [Fact]
        public void ExtImageRenderListenerReadsFlateImageAndSMaskInsideNestedForms()
        {
            List<string> objs = PdfFiles.Pages("");
            // Form 5 holds an inline 4 by 1 gray image whose data contains the letters EI, then
            // calls form 6 shifted by (5, 5). Form 6 draws image 7 at twice its size.
            objs.Add(Form("/Fm 6 0 R", "q BI /W 4 /H 1 /CS /G /BPC 8 ID xEIx EI Q q 1 0 0 1 5 5 cm /Fm Do Q"));                    // 5
            objs.Add(Form("/Im 7 0 R", "q 2 0 0 2 0 0 cm /Im Do Q"));                                                            // 6
            objs.Add(Image("/Width 2 /Height 1 /ColorSpace /DeviceRGB /BitsPerComponent 8 /Filter /FlateDecode /SMask 8 0 R",
                PdfFilters.FlateEncode(new byte[] { 255, 0, 0, 0, 0, 255 })));                                                   // 7
            objs.Add(Image("/Width 2 /Height 1 /ColorSpace /DeviceGray /BitsPerComponent 8 /Filter /FlateDecode",
                PdfFilters.FlateEncode(new byte[] { 255, 128 })));                                                               // 8
            TGPDFSign.ExtImageRenderListener listener = Render(objs, 5);
            // Only image 7 is collected, not the inline image. Its SMask 8 arrives as Masks[0],
            // with grays 255 and 128.
            Assert.Single(listener.Images);
            AssertPixel(listener.Images[0], 0, 255, 0, 0);
            AssertPixel(listener.Images[0], 1, 0, 0, 255);
            AssertPixel(listener.Masks[0], 0, 255, 255, 255);
            AssertPixel(listener.Masks[0], 1, 128, 128, 128);
        }

        [Fact]
        public void PdfImageObjectDecodesIndexedOneBitCmykIccAndDctImages()
        {
            MemoryStream jpeg = new MemoryStream();
            using (Bitmap green = new Bitmap(8, 8))
            {
                using (Graphics g = Graphics.FromImage(green)) g.Clear(Color.FromArgb(0, 255, 0));
                green.Save(jpeg, ImageFormat.Jpeg);
            }
            List<string> objs = PdfFiles.Pages("");
            objs.Add(Form("/A 6 0 R /B 7 0 R /C 8 0 R /D 9 0 R /E 10 0 R", "/A Do /B Do /C Do /D Do /E Do"));                   // 5
            // Two bits per index: 0x18 is 00 01 10 00, giving indices 0, 1 and 2 for red, green
            // and blue; the last two bits are padding.
            objs.Add(Image("/Width 3 /Height 1 /ColorSpace [/Indexed /DeviceRGB 2 <FF000000FF000000FF>] /BitsPerComponent 2", new byte[] { 0x18 })); // 6
            // 1-bit gray with 10 pixels: 0xA0 0x40 is 10100000 01000000, so pixel 0 is white,
            // pixel 1 black and pixel 9 white.
            objs.Add(Image("/Width 10 /Height 1 /ColorSpace /DeviceGray /BitsPerComponent 1", new byte[] { 0xA0, 0x40 }));      // 7
            // CMYK 0, 1, 1, 0 decodes to red.
            objs.Add(Image("/Width 1 /Height 1 /ColorSpace /DeviceCMYK /BitsPerComponent 8", new byte[] { 0, 255, 255, 0 }));    // 8
            // The ICC profile, object 11, is empty with /N 3, and the samples come out as RGB 10,
            // 20, 30 unchanged.
            objs.Add(Image("/Width 1 /Height 1 /ColorSpace [/ICCBased 11 0 R] /BitsPerComponent 8", new byte[] { 10, 20, 30 })); // 9
            objs.Add(Image("/Width 8 /Height 8 /ColorSpace /DeviceRGB /BitsPerComponent 8 /Filter /DCTDecode", jpeg.ToArray())); // 10
            objs.Add("<< /N 3 /Length 0 >>\nstream\n\nendstream");                                                               // 11
            List<Image> images = Render(objs, 5).Images;
            Assert.Equal(5, images.Count);
            AssertPixel(images[0], 0, 255, 0, 0);
            AssertPixel(images[0], 1, 0, 255, 0);
            AssertPixel(images[0], 2, 0, 0, 255);
            AssertPixel(images[1], 0, 255, 255, 255);
            AssertPixel(images[1], 1, 0, 0, 0);
            AssertPixel(images[1], 9, 255, 255, 255);
            AssertPixel(images[2], 0, 255, 0, 0);
            AssertPixel(images[3], 0, 10, 20, 30);
            // JPEG is lossy, so the middle pixel only has to be close to pure green.
            Color c = ((Bitmap)images[4]).GetPixel(4, 4);
            Assert.True(c.G > 240 && c.R < 16 && c.B < 16, c.ToString());
        }
    }
}
