using System;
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
            using (PdfReader r = new PdfReader(path, Encoding.UTF8.GetBytes("owner")))
                field = r.Catalog.GetAsDict(PdfName.ACROFORM).GetAsArray(PdfName.FIELDS).GetAsIndirectObject(0).Number;
            foreach (string password in new[] { "user", "owner" })
            {
                XmlDocument doc = Xml(control.GetPDFBookmark(path, password));
                Assert.Equal("Chapter", doc.SelectSingleNode("//bookmark/Title").InnerText);
                Assert.Equal("\u8282", doc.SelectSingleNode("//bookmark/Kids/Kid/Title").InnerText);
                Assert.Equal(0, control.GetPDFXrefIdType(path, password, field));
            }
            Assert.Equal(33034, control.GetPDFXrefIdType(path, "wrong", field));
            Assert.Equal("33034", Xml(control.GetPDFBookmark(path, "")).SelectSingleNode("//errorCode").InnerText);
            Assert.Equal(0, control.LoadPDF(path, "user"));
            Assert.Equal(33034, control.TG_GetLastError());
            Assert.True(control.LoadPDF(path, "owner") > 0);

            using (PdfReader user = new PdfReader(path, Encoding.UTF8.GetBytes("user")))
            using (PdfReader owner = new PdfReader(path, Encoding.UTF8.GetBytes("owner")))
            {
                Assert.False(user.IsOpenedWithFullPermissions);
                Assert.True(owner.IsOpenedWithFullPermissions);
                Assert.Equal("BT /F1 24 Tf 72 720 Td (Secret two) Tj ET", PdfFiles.Latin1.GetString(owner.GetPageContent(2)).Trim());
                Assert.Equal("Plain", owner.Trailer.GetAsDict(PdfName.INFO).GetAsString(PdfName.TITLE).ToUnicodeString());
                Assert.StartsWith("<x:xmpmeta", PdfFiles.Latin1.GetString(PdfReader.GetStreamBytes((PRStream)user.Catalog.GetAsStream(PdfName.METADATA))));
            }
        }
    }
}
