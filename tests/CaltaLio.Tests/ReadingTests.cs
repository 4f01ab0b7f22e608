/*
 * Checks the read-only queries of TGPDFSign against PDFs assembled in memory by PdfFiles: outline
 * export as XML, the field kind behind an object number, the error code kept after a failed
 * LoadPDF, and the COM object-safety answers. FormAndOutlines builds the shared fixture by
 * overwriting object 1 from PdfFiles.Pages and appending objects 7 to 12. Its references rely on
 * Pages emitting the catalog, the page tree, and then a page and a content stream for each page.
 */
using System.Collections.Generic;
using System.IO;
using System.Xml;
using iTextSharp.text.pdf;
using Xunit;

namespace CaltaLio.Tests
{
    public class ReadingTests
    {
        /// <summary>
        /// Returns the text of the first element with that name anywhere in the document, or null
        /// when there is none, so a missing errorCode fails the Equal instead of throwing.
        /// </summary>
        private static string XmlValue(string xml, string name)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            XmlNode n = doc.DocumentElement.SelectSingleNode("//" + name);
            return n == null ? null : n.InnerText;
        }

        /// <summary>Two pages; outlines with a nested kid; fields: a signature, a _QRCode and a _Finger field.</summary>
        private static byte[] FormAndOutlines()
        {
            List<string> objs = PdfFiles.Pages("BT /F1 12 Tf 72 720 Td (one) Tj ET", "BT /F1 12 Tf 72 720 Td (two) Tj ET");
            // Replacing object 1 adds /Outlines and an /AcroForm whose /Fields list the three
            // widgets appended below as objects 10 to 12.
            objs[0] = "<< /Type /Catalog /Pages 2 0 R /Outlines 7 0 R /AcroForm << /Fields [10 0 R 11 0 R 12 0 R] >> >>";
            objs.Add("<< /Type /Outlines /First 8 0 R /Last 8 0 R /Count 2 >>");                                       // 7
            objs.Add("<< /Title (Chapter) /Parent 7 0 R /Dest [3 0 R /XYZ 0 842 0] /First 9 0 R /Last 9 0 R /Count 1 >>"); // 8
            // The title is a UTF-16 hex string with a byte-order mark that the test expects back
            // as U+8282; its page comes from a GoTo action instead of /Dest, so both ways of
            // naming a page are read.
            objs.Add("<< /Title <FEFF8282> /Parent 8 0 R /A << /S /GoTo /D [5 0 R /Fit] >> >>");                         // 9
            objs.Add("<< /FT /Sig /T (Signature1) /Type /Annot /Subtype /Widget /Rect [10 10 110 60] /P 3 0 R >>");      // 10
            objs.Add("<< /FT /Tx /T (Signature1_QRCode) /Type /Annot /Subtype /Widget /Rect [0 0 50 50] /P 3 0 R >>");    // 11
            objs.Add("<< /FT /Tx /T (Signature1_Finger) /Type /Annot /Subtype /Widget /Rect [0 0 50 50] /P 5 0 R >>");    // 12
            return PdfFiles.Build(objs);
        }

        [Fact]
        public void GetPDFBookmarkGivesNestedBookmarksOrErrorWhenThereAreNone()
        {
            TGPDFSign control = new TGPDFSign();
            string xml = control.GetPDFBookmark(PdfFiles.Save(FormAndOutlines(), "outlines.pdf"), "");
            Assert.Equal("0", XmlValue(xml, "errorCode"));
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            Assert.Equal("Chapter", doc.SelectSingleNode("//bookmark/Title").InnerText);
            // Page object 3 is page 1, and the destination's operator and numbers follow the page
            // number, so [3 0 R /XYZ 0 842 0] reads as "1 XYZ 0 842 0".
            Assert.Equal("1 XYZ 0 842 0", doc.SelectSingleNode("//bookmark/Page").InnerText);
            Assert.Equal("\u8282", doc.SelectSingleNode("//bookmark/Kids/Kid/Title").InnerText);
            Assert.Equal("2 Fit", doc.SelectSingleNode("//bookmark/Kids/Kid/Page").InnerText);

            // A single blank page with no /Outlines must give errorCode 33043 instead of an empty
            // list.
            string none = control.GetPDFBookmark(PdfFiles.Save(PdfFiles.Build(PdfFiles.Pages("")), "plain.pdf"), "");
            Assert.Equal("33043", XmlValue(none, "errorCode"));
        }

        [Fact]
        public void GetPDFXrefIdTypeTellsFieldKinds()
        {
            TGPDFSign control = new TGPDFSign();
            string path = PdfFiles.Save(FormAndOutlines(), "fields.pdf");
            // Object 10 is the /Sig field, 11 the _QRCode text field and 12 the _Finger one,
            // giving 0, 3 and 5; an object number not in the file, a page object that isn't a
            // field and a missing file each give their own code.
            Assert.Equal(0, control.GetPDFXrefIdType(path, "", 10));
            Assert.Equal(3, control.GetPDFXrefIdType(path, "", 11));
            Assert.Equal(5, control.GetPDFXrefIdType(path, "", 12));
            Assert.Equal(33010, control.GetPDFXrefIdType(path, "", 99));
            Assert.Equal(33004, control.GetPDFXrefIdType(path, "", 3));
            Assert.Equal(10043, control.GetPDFXrefIdType(path + ".missing", "", 10));
        }

        [Fact]
        public void LastErrorKeepsTheFailedLoadPDFCode()
        {
            TGPDFSign control = new TGPDFSign();
            // On failure LoadPDF returns 0 instead of a key, and the cause can only be read
            // through TG_GetLastError.
            Assert.Equal(0, control.LoadPDF(PdfFiles.TempPath("missing.pdf"), ""));
            Assert.Equal(10043, control.TG_GetLastError());
            File.WriteAllText(PdfFiles.TempPath("x"), "");
            // Three bytes that aren't a PDF get past the file check and fail at parsing, so the
            // last error changes to 33002.
            Assert.Equal(0, control.LoadPDF(PdfFiles.Save(new byte[] { 1, 2, 3 }, "garbage.pdf"), ""));
            Assert.Equal(33002, control.TG_GetLastError());
        }

        [Fact]
        public void ControlClaimsNoScriptingSafetyAndRefusesToBeMadeSafe()
        {
            int supported, enabled;
            TGPDFSign control = new TGPDFSign();
            // Both out values must be 0, and asking for the untrusted-caller and untrusted-data
            // flags together must end in a COMException with HResult 0x80004005.
            control.GetInterfaceSafetyOptions(0, out supported, out enabled);
            Assert.Equal(0, supported);
            Assert.Equal(0, enabled);
            int safe = IObjectSafetyEnums.INTERFACESAFE_FOR_UNTRUSTED_CALLER | IObjectSafetyEnums.INTERFACESAFE_FOR_UNTRUSTED_DATA;
            Assert.Equal(unchecked((int)0x80004005), Assert.Throws<System.Runtime.InteropServices.COMException>(() => control.SetInterfaceSafetyOptions(0, safe, safe)).HResult);
        }
    }
}
