/*
 * Runs the control against password-protected fixtures and against PDFs that it protects itself.
 * The tests cover reading with the user or owner password, stamping watermarks and replacing
 * passwords. Outlines and field kinds can be read with either password, while LoadPDF and
 * AddWaterMark turn the user password away with 33034 and accept the owner one. Data copies each
 * fixture to a temp path before use, so the files under data stay unchanged.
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
    /// <summary>Encrypted PDFs: data/*.pdf were made once by qpdf 11 from one two-page PDF (outlines "Chapter"
    /// and "\u8282", a signature field, a /Metadata stream) with user password "user" and owner "owner":
    /// rc4-40 (R2), rc4-128 (R3), aes-128 (R4 AESV2, object streams, EncryptMetadata false).</summary>
    public class SecurityTests
    {
        /// <summary>
        /// Copies a fixture from the data folder beside the test binaries; File.Copy without
        /// overwrite throws if the temp path already holds a file.
        /// </summary>
        internal static string Data(string name)
        {
            string path = PdfFiles.TempPath(name);
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", name), path);
            return path;
        }

        private static XmlDocument Xml(string xml)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            return doc;
        }

        [Theory]
        [InlineData("rc4-40.pdf")]
        [InlineData("rc4-128.pdf")]
        [InlineData("aes-128.pdf")]
        public void ReadsRc4AndAesWithUserOrOwnerPasswordAndRefusesWrongOne(string name)
        {
            string path = Data(name);
            TGPDFSign control = new TGPDFSign();
            int field;
            // The first field's object number is read with the owner password, because the
            // fixtures' numbering comes from the tool that wrote them.
            using (PdfReader r = new PdfReader(path, Encoding.UTF8.GetBytes("owner")))
                field = r.Catalog.GetAsDict(PdfName.ACROFORM).GetAsArray(PdfName.FIELDS).GetAsIndirectObject(0).Number;
            // Both passwords must decrypt the same outlines, including the UTF-16 title, and
            // report the first field as a signature (kind 0).
            foreach (string password in new[] { "user", "owner" })
            {
                XmlDocument doc = Xml(control.GetPDFBookmark(path, password));
                Assert.Equal("Chapter", doc.SelectSingleNode("//bookmark/Title").InnerText);
                Assert.Equal("\u8282", doc.SelectSingleNode("//bookmark/Kids/Kid/Title").InnerText);
                Assert.Equal(0, control.GetPDFXrefIdType(path, password, field));
            }
            // A wrong or empty password fails with 33034. LoadPDF rejects the user password the
            // same way, and only the owner password yields a key.
            Assert.Equal(33034, control.GetPDFXrefIdType(path, "wrong", field));
            Assert.Equal("33034", Xml(control.GetPDFBookmark(path, "")).SelectSingleNode("//errorCode").InnerText);
            Assert.Equal(0, control.LoadPDF(path, "user"));
            Assert.Equal(33034, control.TG_GetLastError());
            Assert.True(control.LoadPDF(path, "owner") > 0);
        }
   
        /// <summary>
        /// A type 1 mark with the text DRAFT, colour 255/0/0, wmOpacity 128 and a 400 by 100 box;
        /// the last call of the next test shows that truncated XML of this kind is refused.
        /// </summary>
        private const string TextMark = "<WaterMark><type>1</type><content>DRAFT</content><red>255</red><green>0</green><blue>0</blue>"
            + "<wmOpacity>128</wmOpacity><width>400</width><height>100</height><rotate>0</rotate></WaterMark>";

        /// <summary>
        /// Decodes the raw page content bytes through PdfFiles.Latin1, so operators such as Tj and
        /// Do can be searched as text.
        /// </summary>
        private static string Content(PdfReader r, int page) { return PdfFiles.Latin1.GetString(r.GetPageContent(page)); }

        [Fact]
        public void AddWaterMarkStampsTextOverChosenPagesAndPictureUnderAllInPlace()
        {
            TGPDFSign control = new TGPDFSign();
            string src = PdfFiles.Save(PdfFiles.Build(PdfFiles.Pages("BT (p1) Tj ET", "BT (p2) Tj ET", "BT (p3) Tj ET", "BT (p4) Tj ET")), "wm.pdf");
            string outFile = PdfFiles.TempPath("wm-out.pdf");
            // Page list "1-2,4" leaves out page 3, and "50%" for x and y centres the box. The last
            // argument 1 draws the mark after the page's own text, so its Do follows the Tj.
            Assert.Equal(0, control.AddWaterMark(src, "", outFile, TextMark, "1-2,4", "50%", "50%", 1));
            using (PdfReader r = new PdfReader(outFile))
            {
                foreach (int p in new[] { 1, 2, 4 })
                {
                    string c = Content(r, p);
                    Assert.Contains("400 0 0 100 97.5 371 cm", c);   // (595 - 400) / 2, (842 - 100) / 2
                    Assert.True(c.IndexOf(" Do") > c.IndexOf("Tj"));
                }
                Assert.DoesNotContain(" Do", Content(r, 3));
            }

            string png = PdfFiles.TempPath("mark.png");
            using (Bitmap b = new Bitmap(20, 10)) { using (Graphics g = Graphics.FromImage(b)) g.Clear(Color.Blue); b.Save(png, ImageFormat.Png); }
            string pic = "<WaterMark><type>2</type><imgPath>" + png + "</imgPath><width>60</width><height>30</height><rotate>0</rotate></WaterMark>";
            // An empty output path writes into src itself, and "0" covers every page. Plain
            // numbers become the translation of the image matrix (20 100). Last argument 0 puts
            // the image before the text, so its Do precedes the Tj.
            Assert.Equal(0, control.AddWaterMark(src, "", "", pic, "0", "20", "100", 0));
            using (PdfReader r = new PdfReader(src))
                for (int p = 1; p <= 4; p++)
                {
                    string c = Content(r, p);
                    Assert.Contains("60 0 0 30 20 100 cm", c);
                    Assert.True(c.IndexOf(" Do") < c.IndexOf("Tj"));
                }

            // Truncated watermark XML must give a non-zero code.
            Assert.NotEqual(0, control.AddWaterMark(src, "", outFile, "<WaterMark><type>1", "0", "0", "0", 1));
        }

        [Fact]
        public void StampingProtectedPdfKeepsItsEncryptionAndClearMetadata()
        {
            string src = Data("aes-128.pdf"), outFile = PdfFiles.TempPath("wm-aes.pdf");
            TGPDFSign control = new TGPDFSign();
            // Stamping needs the owner password; with the user password the call fails with 33034,
            // as LoadPDF does.
            Assert.Equal(33034, control.AddWaterMark(src, "user", outFile, TextMark, "2", "0", "0", 1));
            Assert.Equal(0, control.AddWaterMark(src, "owner", outFile, TextMark, "2", "0", "0", 1));
            // The output stays encrypted: opening it without a password fails. The user password
            // still reads page 2's original text next to the new Do, the decrypted Info title, and
            // a metadata stream that begins with the XMP packet.
            Assert.Equal("33034", Xml(control.GetPDFBookmark(outFile, "")).SelectSingleNode("//errorCode").InnerText);
            using (PdfReader r = new PdfReader(outFile, Encoding.UTF8.GetBytes("user")))
            {
                Assert.Contains("BT /F1 24 Tf 72 720 Td (Secret two) Tj ET", Content(r, 2));
                Assert.Contains(" Do", Content(r, 2));
                Assert.Equal("Plain", r.Trailer.GetAsDict(PdfName.INFO).GetAsString(PdfName.TITLE).ToUnicodeString());
                Assert.StartsWith("<x:xmpmeta", PdfFiles.Latin1.GetString(PdfReader.GetStreamBytes((PRStream)r.Catalog.GetAsStream(PdfName.METADATA))));
            }
            // The XMP packet is also found in the raw file bytes, so the fixture's unencrypted
            // metadata stays unencrypted after stamping.
            Assert.Contains("<x:xmpmeta", PdfFiles.Latin1.GetString(File.ReadAllBytes(outFile)));
        }

        [Fact]
        public void ChangePdfPasswordResultOpensOnlyWithNewPasswords()
        {
            TGPDFSign control = new TGPDFSign();
            // Runs once on an unprotected PDF with an empty old password, and once on the RC4
            // 40-bit fixture with the owner password.
            foreach (string src in new[] { PdfFiles.Save(PdfFiles.Build(PdfFiles.Pages("BT (x) Tj ET")), "plain.pdf"), Data("rc4-40.pdf") })
            {
                string old = src.EndsWith("plain.pdf") ? "" : "owner", dest = PdfFiles.TempPath("newpsw.pdf");
                // The new user password contains a non-ASCII character; 2052 is passed through as
                // the last argument, and the /P value it produces is checked at the end.
                Assert.Equal(0, control.ChangePdfPassword(src, old, dest, "u\u4e2d", "o", 2052));
                Assert.Equal(33034, control.GetPDFXrefIdType(dest, "wrong", 1));
                // The old owner password no longer opens dest.
                Assert.Equal(33034, control.GetPDFXrefIdType(dest, "owner", 1));
                // The new user password opens dest for reading; the plain source has no outlines,
                // so it gives 33043 instead of 0.
                Assert.Equal(old == "" ? "33043" : "0", Xml(control.GetPDFBookmark(dest, "u\u4e2d")).SelectSingleNode("//errorCode").InnerText);
                // As with the fixtures, LoadPDF refuses the user password and accepts only the new
                // owner password.
                Assert.Equal(0, control.LoadPDF(dest, "u\u4e2d"));
                Assert.Equal(33034, control.TG_GetLastError());
                Assert.True(control.LoadPDF(dest, "o") > 0);
                using (PdfReader r = new PdfReader(dest, Encoding.UTF8.GetBytes("o")))
                    Assert.Equal(unchecked((int)0xFFFFF8C4), r.Trailer.GetAsDict(PdfName.ENCRYPT).GetAsNumber(PdfName.P).IntValue);
            }
        }
    }
}

