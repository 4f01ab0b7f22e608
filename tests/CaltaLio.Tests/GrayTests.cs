/*
 * Checks the grayscale conversion: ConvertToPDF on a colour PDF, ConvertToPDF on office files, and
 * PdfContentToGrayscaleConverter on its own. The colour test renders the output with the external
 * pdftoppm tool at 72 dpi and compares sampled pixels with luminance weighted 0.3, 0.59 and 0.11
 * for red, green and blue. The Word test reads the text back with pdftotext, so both tools have to
 * be on the PATH. The converter test builds one page using many colour operators, colour spaces,
 * nested forms and images, runs the converter on the reader, and compares the rewritten content
 * token by token.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Text;
using iTextSharp.text.pdf;
using iTextSharp.text.pdf.converter;
using Xunit;

namespace CaltaLio.Tests
{
    public class GrayTests
    {
        /// <summary>
        /// /Length is the char count, which equals the byte count because PdfFiles writes through
        /// Latin1.
        /// </summary>
        private static string Stream(string dict, string data)
        {
            return "<< " + dict + " /Length " + data.Length + " >>\nstream\n" + data + "\nendstream";
        }

        private static string Text(byte[] b) { return PdfFiles.Latin1.GetString(b); }

        /// <summary>
        /// Collapses spaces and line breaks into single spaces, so expected content can be compared
        /// regardless of how the converter lays out whitespace.
        /// </summary>
        private static string Tokens(string text)
        {
            return string.Join(" ", text.Split(new[] { ' ', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries));
        }

        /// <summary>
        /// Standard output is read to the end before WaitForExit; waiting first could block the
        /// child once the pipe's buffer fills.
        /// </summary>
        private static string Run(string program, string args)
        {
            using (Process p = Process.Start(new ProcessStartInfo(program, args) { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return output;
            }
        }

        /// <summary>A plain page with RGB and CMYK fills, a JPEG picture and a text field and a FreeText note with their appearances; a page
        /// turned by 90 degrees with an RGB stroke and fill.</summary>
        private static byte[] ColourPdf()
        {
            MemoryStream jpeg = new MemoryStream();
            using (Bitmap b = new Bitmap(16, 16))
            {
                using (Graphics g = Graphics.FromImage(b)) g.Clear(Color.Lime);
                b.Save(jpeg, ImageFormat.Jpeg);
            }
            // Page 1 fills red with rg and magenta with k, then draws Im1 200 by 150 at (50, 400).
            // Page 2 strokes blue and fills the mix 0.2, 0.8, 0.2.
            List<string> objs = PdfFiles.Pages("1 0 0 rg 50 650 200 150 re f 0 1 0 0 k 300 650 200 150 re f q 200 0 0 150 50 400 cm /Im1 Do Q",
                "0 0 1 RG 10 w 100 100 300 300 re S 0.2 0.8 0.2 rg 150 150 200 200 re f");
            // The catalog lists object 9 as the form's only field.
            objs[0] = "<< /Type /Catalog /Pages 2 0 R /AcroForm << /Fields [9 0 R] >> >>";
            // objs[2] is object 3, the first page, which gets the image and both annotations.
            // objs[4] is the second page, turned by 90 degrees.
            objs[2] = "<< /Type /Page /Parent 2 0 R /Contents 4 0 R /Resources << /XObject << /Im1 7 0 R >> >> /Annots [9 0 R 10 0 R] >>";
            objs[4] = "<< /Type /Page /Parent 2 0 R /Contents 6 0 R /Resources << >> /Rotate 90 >>";
            // Object 7 carries the 16 by 16 lime JPEG bytes, passed through Latin1 so they go in
            // unchanged.
            objs.Add(Stream("/Type /XObject /Subtype /Image /Width 16 /Height 16 /ColorSpace /DeviceRGB /BitsPerComponent 8 /Filter /DCTDecode",
                PdfFiles.Latin1.GetString(jpeg.ToArray())));                                                                    // 7
            objs.Add(Stream("/Type /XObject /Subtype /Form /BBox [0 0 100 30]", "0 0 1 rg 0 0 100 30 re f"));                 // 8
            objs.Add("<< /FT /Tx /T (name) /Type /Annot /Subtype /Widget /F 4 /Rect [300 400 500 460] /P 3 0 R /AP << /N 8 0 R >> >>"); // 9
            objs.Add("<< /Type /Annot /Subtype /FreeText /Rect [400 300 500 350] /AP << /N 11 0 R >> >>");                  // 10
            // The note's appearance has a BBox starting at (10, 10), so its red square fills the
            // whole box.
            objs.Add(Stream("/Subtype /Form /BBox [10 10 60 60]", "1 0 0 rg 10 10 50 50 re f"));                             // 11
            return PdfFiles.Build(objs);
        }

        [Fact]
        public void ConvertToPDFMakesAColourPdfGrayKeepingTheFieldsLook()
        {
            PdfFiles.InTempFolder(dir =>
            {
                byte[] pdf = ColourPdf();
                File.WriteAllBytes("colour.pdf", pdf);
                // The third argument is 0 for a PDF input. Rendering at 72 dpi makes one pixel one
                // point, so PDF y maps to pixel row 842 − y.
                Assert.Equal(0, new TGPDFSign().ConvertToPDF("colour.pdf", "gray.pdf", 0, ""));
                Run("pdftoppm", "-r 72 -png gray.pdf page");
                using (Bitmap one = new Bitmap("page-1.png"))
                using (Bitmap two = new Bitmap("page-2.png"))
                {
                    // The page turned by 90 degrees renders landscape, 842 by 595.
                    Assert.Equal(new Size(842, 595), two.Size);
                    // Every third pixel in both directions must have equal R, G and B.
                    foreach (Bitmap b in new[] { one, two })
                        for (int y = 0; y < b.Height; y += 3)
                            for (int x = 0; x < b.Width; x += 3)
                            {
                                Color c = b.GetPixel(x, y);
                                Assert.True(c.R == c.G && c.G == c.B, x + "," + y + ": " + c);
                            }
                    // red 0.3, magenta 0.41, green picture 0.59, the field's blue 0.11, the note's red; the turned page's fill 0.554
                    int[][] expected = { new[] { 150, 117, 77 }, new[] { 400, 117, 105 }, new[] { 150, 367, 150 }, new[] { 400, 412, 28 }, new[] { 450, 517, 77 } };
                    // Each sample maps back to a shape. For example, (150, 117) is PDF y 725
                    // inside the red box, giving 0.3 × 255 ≈ 77. Magenta 0 1 0 0 is RGB (1, 0, 1),
                    // so 0.3 + 0.11 = 0.41, about 105. The ±6 range allows for rounding and JPEG
                    // noise.
                    foreach (int[] e in expected) Assert.InRange(one.GetPixel(e[0], e[1]).R, e[2] - 6, e[2] + 6);
                    // 0.3 × 0.2 + 0.59 × 0.8 + 0.11 × 0.2 = 0.554, about 141.
                    Assert.InRange(two.GetPixel(250, 250).R, 138, 144);
                }

                // encrypted: the stamper needs the owner password
                Assert.Equal(0, new TGPDFSign().ChangePdfPassword("colour.pdf", "", "locked.pdf", "user", "owner", 2052));
                // A wrong password gives 33030, and the owner password lets the conversion with
                // the third argument 5 succeed.
                Assert.Equal(33030, new TGPDFSign().ConvertToPDF("locked.pdf", "locked-gray.pdf", 5, "wrong"));
                Assert.Equal(0, new TGPDFSign().ConvertToPDF("locked.pdf", "locked-gray.pdf", 5, "owner"));
            });
        }

        [Fact]
        public void ConvertToPDFTurnsAWordDocumentIntoPdfAndOtherOfficeFilesEndInAnError()
        {
            PdfFiles.InTempFolder(dir =>
            {
                // Writes a minimal Word package: the content types, the package relationship
                // pointing at word/document.xml, and a body with one paragraph of text.
                using (ZipArchive zip = new ZipArchive(File.Create("letter.docx"), ZipArchiveMode.Create))
                {
                    string[] parts =
                    {
                        "[Content_Types].xml", "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"><Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Override PartName=\"/word/document.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml\"/></Types>",
                        "_rels/.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"word/document.xml\"/></Relationships>",
                        "word/document.xml", "<w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"><w:body><w:p><w:r><w:t>Hello from the letter</w:t></w:r></w:p></w:body></w:document>",
                    };
                    for (int i = 0; i < parts.Length; i += 2)
                        using (StreamWriter w = new StreamWriter(zip.CreateEntry(parts[i]).Open(), new UTF8Encoding(false))) w.Write(parts[i + 1]);
                }
                TGPDFSign control = new TGPDFSign();
                // Both the third argument 0 and 1 produce a PDF whose text pdftotext reads back.
                Assert.Equal(0, control.ConvertToPDF("letter.docx", "letter0.pdf", 0, ""));
                Assert.Equal(0, control.ConvertToPDF("letter.docx", "letter1.pdf", 1, ""));
                Assert.Contains("Hello from the letter", Run("pdftotext", "letter0.pdf -"));
                Assert.Contains("Hello from the letter", Run("pdftotext", "letter1.pdf -"));
                // Excel, PowerPoint and WPS go through COM, which Mono does not have
                foreach (string name in new[] { "sheet.xlsx", "slides.pptx", "text.wps" })
                {
                    // These files hold only "x" and are refused with 33001.
                    File.WriteAllText(name, "x");
                    Assert.Equal(33001, control.ConvertToPDF(name, name + ".pdf", 0, ""));
                }
            });
        }

        [Fact]
        public void ConverterTurnsColourOperatorsFormsAndImagesGray()
        {
            // The content uses k, K, rg and RG, then cs/sc through an ICC space and CS/SCN with
            // DeviceCMYK inside q … Q, and a bare sc after Q. It continues with an indexed space,
            // two XObjects, an inline RGB image of one red and one green pixel, and a trailing rg.
            List<string> objs = PdfFiles.Pages("0 0 0 1 k 0.5 0 0 0 K 1 0 0 rg 0 0 1 RG\n"
                + "q /CS0 cs 0 1 0 sc /DeviceCMYK CS 0 0 0 0.5 SCN Q 0 0 1 sc /CS1 cs 1 sc\n"
                + "/Fm1 Do /Im1 Do BI /W 2 /H 1 /BPC 8 /CS /RGB ID \xff\0\0\0\xff\0 EI 0 0 1 rg");
            // CS0 is ICC-based with three components (object 8), and CS1 is an indexed RGB palette
            // of red and blue. Fm1 is form 5, which calls form 6, and Im1 is image 7 with a colour
            // key mask.
            objs[2] = "<< /Type /Page /Parent 2 0 R /Contents 4 0 R /Resources << /ColorSpace << /CS0 [/ICCBased 8 0 R] /CS1 [/Indexed /DeviceRGB 1 <FF00000000FF>] >> /XObject << /Fm1 5 0 R /Im1 7 0 R >> >> >>";
            objs.Add(Stream("/Type /XObject /Subtype /Form /BBox [0 0 100 100] /Resources << /XObject << /Fm2 6 0 R >> >>", "0 1 0 rg /Fm2 Do")); // 5
            objs.Add(Stream("/Type /XObject /Subtype /Form /BBox [0 0 100 100]", "0 0 1 RG 0 0 100 100 re S"));                                   // 6
            objs.Add(Stream("/Type /XObject /Subtype /Image /Width 2 /Height 1 /ColorSpace /DeviceRGB /BitsPerComponent 8 /Mask [255 255 0 0 0 0]", "\xff\0\0\0\xff\0")); // 7
            objs.Add(Stream("/N 3", ""));                                                                                                         // 8
            PdfReader reader = new PdfReader(PdfFiles.Build(objs));
            // Rewrites page 1 in the reader, together with the forms, image and colour spaces it
            // reaches.
            new PdfContentToGrayscaleConverter().Convert(reader, 1, true);

            string page = Text(reader.GetPageContent(1));
            // 0 0 0 1 k gives 0 g, and 0.5 0 0 0 K gives 1 − 0.3 × 0.5 = 0.85. 1 0 0 rg gives 0.3
            // and 0 0 1 RG gives 0.11. Both the ICC space and DeviceCMYK become DeviceGray, with 0
            // 0 0 0.5 SCN turning into 0.5. After Q the fill space is RGB again, so 0 0 1 sc
            // becomes 0.11 sc, while the indexed 1 sc stays as it is.
            Assert.Equal("0 g 0.85 G 0.3 g 0.11 G q /DeviceGray cs 0.59 sc /DeviceGray CS 0.5 SCN Q 0.11 sc /CS1 cs 1 sc /Fm1 Do /Im1 Do", Tokens(page.Substring(0, page.IndexOf("BI"))));
            Assert.Contains("/CS /G", page);
            // The inline image's red and green become 76 and 150, written as the bytes 'L' (0x4C)
            // and 0x96, and the trailing blue fill becomes 0.11 g.
            Assert.Equal("ID L\x96 EI 0.11 g", Tokens(page.Substring(page.IndexOf("ID "))));
            // The nested forms are converted as well: green becomes 0.59 and blue becomes 0.11.
            Assert.Equal("0.59 g /Fm2 Do", Tokens(Text(PdfReader.GetStreamBytes((PRStream)reader.GetPdfObject(5)))));
            Assert.Equal("0.11 G 0 0 100 100 re S", Tokens(Text(PdfReader.GetStreamBytes((PRStream)reader.GetPdfObject(6)))));
            PRStream image = (PRStream)reader.GetPdfObject(7);
            Assert.Equal(PdfName.DEVICEGRAY, image.GetAsName(PdfName.COLORSPACE));
            // Image 7 drops to one byte per pixel: red 255 × 0.3 ≈ 76 and green 255 × 0.59 ≈ 150.
            Assert.Equal(new byte[] { 76, 150 }, PdfReader.GetStreamBytes(image));
            // The colour key range 255–255, 0–0, 0–0 picks pure red, so it shrinks to the single
            // gray range 76–76.
            Assert.Equal("[76 76]", image.Get(PdfName.MASK).ToString());
            // The palette keeps its highest index of 1 and maps red to 0x4C (76) and blue to 0x1C
            // (28).
            Assert.Equal("[/Indexed /DeviceGray 1 <4C1C>]", reader.GetPageN(1).GetAsDict(PdfName.RESOURCES).GetAsDict(PdfName.COLORSPACE).Get(new PdfName("CS1")).ToString());
        }
    }
}
