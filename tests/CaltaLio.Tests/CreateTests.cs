/*
 * Drives the control's PDF creation and editing calls end to end. It builds a PDF page by page
 * from pictures with CreatePDFInit, CreatePDFUpdate and CreatePDFFinish, turns single pictures and
 * TIFF frames into PDFs with ConvertToPDF, and rewrites pages with PdfFormart. It also adds, reads
 * and deletes bookmarks. Inputs are pictures drawn with System.Drawing or small PDFs built by
 * PdfFiles. Results are checked by reopening the output with iTextSharp's PdfReader and looking at
 * page sizes, rotations, raw content operators and the bookmark XML.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using System.Xml;
using iTextSharp.text.pdf;
using Xunit;

namespace CaltaLio.Tests
{
    public class CreateTests
    {
        /// <summary>
        /// Draws a w by h picture filled with one colour into a fresh temp file and returns its
        /// path. A name ending in ".jpg" saves as JPEG and any other name saves as PNG. With
        /// transparentCorner only pixel (0, 0) becomes fully transparent, which PNG keeps and JPEG,
        /// having no alpha, cannot.
        /// </summary>
        private static string Picture(string name, int w, int h, Color color, bool transparentCorner = false)
        {
            string path = PdfFiles.TempPath(name);
            using (Bitmap b = new Bitmap(w, h, PixelFormat.Format32bppArgb))
            {
                using (Graphics g = Graphics.FromImage(b)) g.Clear(color);
                if (transparentCorner) b.SetPixel(0, 0, Color.Transparent);
                b.Save(path, name.EndsWith(".jpg") ? ImageFormat.Jpeg : ImageFormat.Png);
            }
            return path;
        }

        /// <summary>
        /// Builds the page description CreatePDFUpdate reads: a page of type 1 whose pic element
        /// holds the picture path followed by any extra settings. A null path leaves out the path
        /// element, which CreatePDFUpdate answers with 10001 further down.
        /// </summary>
        private static string PageXml(string path, string extra)
        {
            return "<page><type>1</type><pic>" + (path == null ? "" : "<path>" + path + "</path>") + extra + "</pic></page>";
        }

        /// <summary>
        /// Decodes the page content through Latin1, one char per byte, so operators such as cm can
        /// be matched as text.
        /// </summary>
        private static string Content(PdfReader reader, int page)
        {
            return PdfFiles.Latin1.GetString(reader.GetPageContent(page));
        }

        [Fact]
        public void CreatePDFMakesOnePagePerUpdateWithTheScaledPicture()
        {
            TGPDFSign control = new TGPDFSign();
            string png = Picture("a.png", 200, 100, Color.Red, true), jpg = Picture("b.jpg", 300, 150, Color.Green);
            // Before CreatePDFInit, an update and a finish are both answered with 10004.
            Assert.Equal(10004, control.CreatePDFUpdate(PageXml(png, "")));
            Assert.Equal(10004, control.CreatePDFFinish());
            string output = PdfFiles.TempPath("created.pdf");
            Assert.Equal(0, control.CreatePDFInit(output, 595, 842));
            // Page 1 takes the init size of 595 by 842. The picture's height becomes 100 × 2.775 =
            // 277.5, and with 30 left free above it the bottom edge lands at 842 − 30 − 277.5 =
            // 534.5.
            Assert.Equal(0, control.CreatePDFUpdate(PageXml(png, "<scaleType>0</scaleType><margin>20,20,30,30</margin>")));
            // Page 2 overrides the size to 400 by 300, stretches the JPEG, turns it by 90 degrees
            // and grays it.
            Assert.Equal(0, control.CreatePDFUpdate(PageXml(jpg, "<pageWidth>400</pageWidth><pageHeight>300</pageHeight><scaleType>1</scaleType><rotate>90</rotate><isToGray>1</isToGray>")));
            // A page without a path is refused with 10001 and adds no page, so the finished file
            // still has two pages.
            Assert.Equal(10001, control.CreatePDFUpdate(PageXml(null, "")));
            Assert.Equal(0, control.CreatePDFFinish());

            PdfReader reader = new PdfReader(output);
            Assert.Equal(2, reader.NumberOfPages);
            Assert.Equal(595f, reader.GetPageSize(1).Width);
            Assert.Equal(300f, reader.GetPageSize(2).Height);
            // equal scaling: (595 - 40) / 200 = 2.775 both ways, at the top left inside the margins
            Assert.Contains("555 0 0 277.5 20 534.5 cm", Content(reader, 1));
            // stretched over the whole page (default margins 0); the turned picture is 150 x 300
            Assert.Contains("400 0 0 300 0 0 cm", Content(reader, 2));
        }

        [Fact]
        public void ConvertToPDFMakesPagesFromPicturesAndTifFrames()
        {
            // ConvertToPDF is given bare file names, so every input and output lives in the
            // current directory that InTempFolder sets.
            PdfFiles.InTempFolder(dir =>
            {
            TGPDFSign control = new TGPDFSign();
            string png = Path.GetFileName(Picture("c.png", 120, 80, Color.Blue)), jpg = Path.GetFileName(Picture("d.jpg", 60, 40, Color.Yellow));
            string tif = Guid.NewGuid().ToString("N") + ".tif";
            // The two-frame TIFF is copied from the data folder next to the test assembly under a
            // GUID name.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "two-frames.tif"), tif);
            Assert.Equal(0, control.ConvertToPDF(png, "png.pdf", 0, ""));
            // With the third argument 0, the page is as wide as the picture in pixels, 120.
            Assert.Equal(120f, new PdfReader("png.pdf").GetPageSize(1).Width);
            // With the third argument 4, the JPEG's height of 40 carries over and the file holds a
            // DCTDecode stream.
            Assert.Equal(0, control.ConvertToPDF(jpg, "jpg.pdf", 4, ""));
            PdfReader jpgReader = new PdfReader("jpg.pdf");
            Assert.Equal(40f, jpgReader.GetPageSize(1).Height);
            Assert.Contains("/DCTDecode", PdfFiles.Latin1.GetString(File.ReadAllBytes("jpg.pdf")));
            // Each TIFF frame becomes one page.
            Assert.Equal(0, control.ConvertToPDF(tif, "tif.pdf", 0, ""));
            Assert.Equal(2, new PdfReader("tif.pdf").NumberOfPages);
            // An input that does not exist gives 10043, and a .txt file gives 33029.
            Assert.Equal(10043, control.ConvertToPDF("missing.png", "m.pdf", 0, ""));
            File.WriteAllText("notes.txt", "x");
            Assert.Equal(33029, control.ConvertToPDF("notes.txt", "n.pdf", 0, ""));
            });
        }

        [Fact]
        public void PictureWithTransparencyKeepsItAsSoftMask()
        {
            PdfFiles.InTempFolder(dir =>
            {
            // The PNG is 10 by 10 with only pixel (0, 0) transparent, so the decoded soft mask
            // starts with 0 for that pixel and 255 for pixel (1, 0).
            string png = Path.GetFileName(Picture("t.png", 10, 10, Color.Red, true));
            Assert.Equal(0, new TGPDFSign().ConvertToPDF(png, "t.pdf", 0, ""));
            PdfReader reader = new PdfReader("t.pdf");
            PdfDictionary xobjects = reader.GetPageN(1).GetAsDict(PdfName.RESOURCES).GetAsDict(PdfName.XOBJECT);
            PdfStream image = null;
            // The loop keeps the last XObject found on the page, which the test takes to be the
            // picture.
            foreach (PdfName k in xobjects.Keys) image = xobjects.GetAsStream(k);
            PRStream mask = (PRStream)image.GetAsStream(PdfName.SMASK);
            byte[] alpha = PdfReader.GetStreamBytes(mask);
            Assert.Equal(0, alpha[0]);
            Assert.Equal(255, alpha[1]);
            });
        }

        /// <summary>Pages turned by 0, 90, 180 and 270 degrees, a crop box, and a bookmark.</summary>
        private static byte[] RotatedPages()
        {
            // Objects 1 to 10 are the catalog, the page tree, and four pages at 3, 5, 7 and 9 with
            // contents at 4, 6, 8 and 10. objs[k] is object k + 1, so objs[4] is the second page.
            List<string> objs = PdfFiles.Pages("0 0 1 rg 10 10 50 20 re f", "1 0 0 rg 10 10 50 20 re f", "0 1 0 rg 10 10 50 20 re f", "0 0 0 rg 10 10 50 20 re f");
            // The catalog is replaced so that it also points at the outline root, object 11.
            objs[0] = "<< /Type /Catalog /Pages 2 0 R /Outlines 11 0 R >>";
            objs[4] = objs[4].Replace("/Type /Page ", "/Type /Page /Rotate 90 /CropBox [5 5 500 800] ");
            objs[6] = objs[6].Replace("/Type /Page ", "/Type /Page /Rotate 180 ");
            objs[8] = objs[8].Replace("/Type /Page ", "/Type /Page /Rotate 270 ");
            // Objects 11 and 12 are the outline root and its single entry, whose destination 5 0 R
            // is the second page.
            objs.Add("<< /Type /Outlines /First 12 0 R /Last 12 0 R /Count 1 >>");
            objs.Add("<< /Title (Second) /Parent 11 0 R /Dest [5 0 R /Fit] >>");
            return PdfFiles.Build(objs);
        }

        [Fact]
        public void PdfFormartKeepsPageSizesRotationsContentAndBookmarks()
        {
            TGPDFSign control = new TGPDFSign();
            string path = PdfFiles.Save(RotatedPages(), "formart.pdf");
            // PdfFormart rewrites the file in place. Afterwards each page keeps its rotation of (p
            // − 1) × 90 degrees and the 595 by 842 size.
            Assert.Equal(0, control.PdfFormart(path, ""));
            PdfReader reader = new PdfReader(path);
            Assert.Equal(4, reader.NumberOfPages);
            for (int p = 1; p <= 4; p++)
            {
                Assert.Equal((p - 1) * 90, reader.GetPageRotation(p));
                Assert.Equal(595f, reader.GetPageSize(p).Width);
                Assert.Equal(842f, reader.GetPageSize(p).Height);
            }
            // The second page's crop box [5 5 500 800] survives, 500 − 5 = 495 wide.
            Assert.Equal(495f, reader.GetCropBox(2).Width);
            // the imported page is drawn turned into the shown page, and turned back by the page's own rotation
            Assert.StartsWith("0 1 -1 0 595 0 cm\nq\n0 -1 1 0 0 595 cm", Content(reader, 2));
            Assert.StartsWith("-1 0 0 -1 595 842 cm\nq\n-1 0 0 -1 595 842 cm", Content(reader, 3));
            Assert.StartsWith("0 -1 1 0 0 842 cm\nq\n0 1 -1 0 842 0 cm", Content(reader, 4));
            // The outline entry pointing at object 5 is reported as page 2 with Fit.
            Assert.Contains("<Title>Second</Title><Page>2 Fit</Page>", control.GetPDFBookmark(path, ""));

            // A one-page file whose AcroForm holds a text field is refused with 10001.
            List<string> withField = PdfFiles.Pages("");
            withField[0] = "<< /Type /Catalog /Pages 2 0 R /AcroForm << /Fields [5 0 R] >> >>";
            withField.Add("<< /FT /Tx /T (name) /Rect [0 0 10 10] /Subtype /Widget /P 3 0 R >>");
            Assert.Equal(10001, control.PdfFormart(PdfFiles.Save(PdfFiles.Build(withField), "field.pdf"), ""));
        }

        [Fact]
        public void AddAndDeletePDFBookmarkChangeWhatGetPDFBookmarkShows()
        {
            TGPDFSign control = new TGPDFSign();
            string path = PdfFiles.Save(RotatedPages(), "bookmarks.pdf");
            // Adds one top-level bookmark with two kids. Kids come back as Kid elements, not
            // bookmark elements, so the bookmark count afterwards is two: the old Second plus
            // Parts.
            string add = "<ROOT><bookmark><Title>Parts</Title><Page>1 XYZ 0 842 0</Page><Action>GoTo</Action>"
                + "<Kids><Kid><Title>Part A</Title><Page>3 Fit</Page></Kid><Kid><Title>Part B</Title><Page>4 Fit</Page></Kid></Kids></bookmark></ROOT>";
            Assert.Equal(0, control.AddPDFBookmark(path, "", add));
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(control.GetPDFBookmark(path, ""));
            Assert.Equal(2, doc.SelectNodes("//bookmark").Count);
            Assert.Equal("Part B", doc.SelectSingleNode("//bookmark[Title='Parts']/Kids/Kid[2]/Title").InnerText);
            Assert.Equal("4 Fit", doc.SelectSingleNode("//bookmark[Title='Parts']/Kids/Kid[2]/Page").InnerText);
            // The added bookmark is reported as closed.
            Assert.Equal("false", doc.SelectSingleNode("//bookmark[Title='Parts']/Open").InnerText);

            // Deletion matches bookmarks by Title.
            Assert.Equal(0, control.DeletePDFBookmark(path, "", "<ROOT><bookmark><Title>Second</Title></bookmark></ROOT>"));
            doc.LoadXml(control.GetPDFBookmark(path, ""));
            Assert.Equal(1, doc.SelectNodes("//bookmark").Count);
            Assert.Equal("Parts", doc.SelectSingleNode("//bookmark/Title").InnerText);
            // the last bookmark can go too
            Assert.Equal(0, control.DeletePDFBookmark(path, "", "<ROOT><bookmark><Title>Parts</Title></bookmark></ROOT>"));
            // With no bookmarks left, GetPDFBookmark returns an errorCode element of 33043 instead
            // of entries.
            Assert.Contains("<errorCode>33043</errorCode>", control.GetPDFBookmark(path, ""));
        }
    }
}
