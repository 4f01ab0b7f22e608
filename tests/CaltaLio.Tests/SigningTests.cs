/*
 * Runs full signing passes through TestSigner.Sign (load, set signature info, hash, add signature
 * data, save) and checks the result with GetPDFSignInfo, whose XML reports each seal field's name,
 * position, size and verification. The cases cover seal kinds and placement, several items in one
 * call, incremental second signatures, SM2 and GM seals and timestamps. They also cover the error
 * codes of out-of-order or bad calls, page-range parsing, cross-page slicing, and cropped or
 * rotated pages. Each Sign call takes a fresh key from LoadPDF and closes it, so one control
 * serves many runs.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using iTextSharp.text.pdf;
using Xunit;
using static CaltaLio.Tests.TestSigner;

namespace CaltaLio.Tests
{
    public class SigningTests
    {
        [Fact]
        public void SealingWithRsaAndXmlSealPlacesEveryKindOfSealAndVerifies()
        {
            string doc = Pdf(3);
            // Each case gives extra signatureInfo elements, one signList item, the expected field
            // names, the field count and the first field's lower-left corner. Without a size the
            // seal is 120 * 0.78 = 93.6 wide, plus 2 on each side, 97.6, centred on the point: 300
            // - 48.8 = 251.2. With posType 2 and 80 by 80 the point is the top-left: 100 - 2 = 98,
            // 700 - 80 - 2 = 618. isTopLeft counts y down from 842: 842 - 100 - 48.8 = 693.2.
            var cases = new[]
            {
                new { Extra = "<isRealSign>0</isRealSign>", Item = Item(1, "1", 100, 700, "<posType>2</posType><width>80</width><height>80</height>"),
                    Names = "Signature1", Fields = 1, Pos = "98 618" },
                new { Extra = "<isRealSign>0</isRealSign>", Item = Item(2, "1-3", 300, 300), Names = "Signature1", Fields = 3, Pos = "251.2 251.2" },
                new { Extra = "<isRealSign>1</isRealSign><isTopLeft>1</isTopLeft>", Item = Item(2, "0", 300, 100),
                    Names = "Signature1 Signature1_R_QF_2 Signature1_R_QF_3", Fields = 3, Pos = "251.2 693.2" },
                new { Extra = "<isRealSign>1</isRealSign>", Item = Item(3, "0", 0, 400), Names = "Signature1 Signature1_R_QF_2 Signature1_R_QF_3", Fields = 3, Pos = "559.8 351.2" },
                new { Extra = "", Item = Item(4, "1,150,650|3,400,200", 0, 0), Names = "Signature1", Fields = 2, Pos = "101.2 601.2" },
                new { Extra = "", Item = Item(4, "", 0, 0, "<keyWord>Page 3</keyWord>"), Names = "Signature1", Fields = 1, Pos = "61.23 677.33" },
            };
            // Type 3 over three pages puts a 93.6 / 3 + 4 = 35.2 wide slice on the right edge, 595
            // - 35.2 = 559.8. Type 4 takes page,x,y triples split by |, and the first is centred
            // at 150 - 48.8 = 101.2 and 650 - 48.8 = 601.2. The keyword case places the seal from
            // where "Page 3" is drawn.
            foreach (var c in cases)
            {
                TGPDFSign control = new TGPDFSign();
                string signedPath = PdfFiles.TempPath("sealed.pdf");
                // The last argument is the SHA-256 OID, handed to GetFileContentHash; all three
                // step codes must be 0.
                Assert.Equal("0 0 0", Sign(control, doc, signedPath, Info(c.Extra, c.Item), null, "2.16.840.1.101.3.4.2.1"));
                string xml = control.GetPDFSignInfo(signedPath, "", 0, 0, 0);
                Assert.Equal(c.Names, string.Join(" ", All(xml, "name")));
                Assert.Equal(new[] { "1" }, All(xml, "verify"));
                Assert.Equal(c.Pos, All(xml, "posx")[0] + " " + All(xml, "posy")[0]);
                // the seal written into the signature keeps its validity
                string contact = Encoding.UTF8.GetString(Convert.FromBase64String(new PdfReader(signedPath).AcroFields.GetSignatureDictionary("Signature1").GetAsString(PdfName.CONTACTINFO).ToUnicodeString()));
                Assert.Contains("<validEnd>2034-01-01 00:00:00</validEnd>", Encoding.UTF8.GetString(Convert.FromBase64String(All(contact, "seal")[0])));
                // copies made with isRealSign 0 are only shown: they are in the form, but hold no signature
                AcroFields af = new PdfReader(signedPath).AcroFields;
                Assert.Equal(c.Fields, af.Fields.Count);
                // With isRealSign 1 every field is signed; otherwise Signature1 is the only
                // signature, whatever the field count.
                Assert.Equal(c.Extra.Contains("<isRealSign>1") ? c.Fields : 1, af.GetSignatureNames().Count);
            }
        }

        [Fact]
        public void EachSealItemKeepsItsOwnSizeAndSignType()
        {
            TGPDFSign control = new TGPDFSign();
            string signedPath = PdfFiles.TempPath("items.pdf");
            // Two items in one signatureInfo: a type 2 seal over pages 1-2 at the default size,
            // and a type 1 seal on page 3 sized 80 by 80.
            string info = Info("<isRealSign>1</isRealSign>", Item(2, "1-2", 300, 300), Item(1, "3", 200, 200, "<width>80</width><height>80</height>"));
            Assert.Equal("0 0 0", Sign(control, Pdf(3), signedPath, info));
            string xml = control.GetPDFSignInfo(signedPath, "", 0, 0, 0);
            // With several items each field name gets a _RMUL_ index after the base name, and
            // cross-page copies also get _R_QF_ and their page number.
            Assert.Equal("Signature1_RMUL_0 Signature1_RMUL_0_R_QF_2 Signature1_RMUL_1", string.Join(" ", All(xml, "name")));
            Assert.Equal("2 2 1", string.Join(" ", All(xml, "signType")));
            // the seal without a size is scaled (120 * 0.78, 2 more on each side); the other takes its own
            Assert.Equal("97.6 97.6 84", string.Join(" ", All(xml, "posw").Select(w => Math.Round(double.Parse(w), 1))));
        }

        [Fact]
        public void SecondSignatureAppendsAnUpdateAndBothVerify()
        {
            TGPDFSign control = new TGPDFSign();
            string first = PdfFiles.TempPath("first.pdf"), second = PdfFiles.TempPath("second.pdf");
            // The first pass signs across two pages with a type 3 seal; the second loads that
            // output and adds a seal on page 2.
            Assert.Equal("0 0 0", Sign(control, Pdf(2), first, Info("", Item(3, "0", 0, 400))));
            Assert.Equal("0 0 0", Sign(control, first, second, Info("", Item(1, "2", 200, 300))));
            byte[] a = File.ReadAllBytes(first), b = File.ReadAllBytes(second);
            // The first file is a byte-for-byte prefix of the second, so the second signature is
            // appended as an incremental update and the bytes covered by the first signature stay
            // untouched.
            Assert.True(a.SequenceEqual(b.Take(a.Length)));
            string xml = control.GetPDFSignInfo(second, "", 0, 0, 0);
            // The new field takes the next name, Signature2.
            Assert.Equal("Signature1 Signature2", string.Join(" ", All(xml, "name")));
            Assert.Equal(new[] { "1", "1" }, All(xml, "verify"));
        }

        [Fact]
        public void Sm2SignatureAndGmSealSignatureVerify()
        {
            TGPDFSign control = new TGPDFSign();
            string doc = Pdf(1), sm2 = PdfFiles.TempPath("sm2.pdf"), gm = PdfFiles.TempPath("gm.pdf"), bad = PdfFiles.TempPath("gmbad.pdf");
            // The SM2 certificate replaces the RSA one, and the callback returns the 64-byte r||s
            // form from Sm2Sign with raw true.
            Assert.Equal("0 0 0", Sign(control, doc, sm2, InfoWith(B64(Sm2Cert), SealXml, "", Item(1, "1", 300, 300)),
                h => Convert.ToBase64String(Sm2Sign(Convert.FromBase64String(h), true))));
            string xml = control.GetPDFSignInfo(sm2, "", 0, 0, 0);
            Assert.Equal(new[] { "1" }, All(xml, "verify"));
            // certcn is the CN of the SM2 test certificate.
            Assert.Equal(new[] { "李四" }, All(xml, "certcn"));

            byte[] ses = null;
            // isGuoBanSeal 1 with a GB/T 38540 seal makes the callback's result an SES_Signature;
            // ses keeps what the callback returned for the comparison below.
            string gmInfo = InfoWith(B64(Sm2Cert), GmSealB64("国密测试章"), "<isGuoBanSeal>1</isGuoBanSeal>", Item(1, "1", 300, 300));
            Assert.Equal("0 0 0", Sign(control, doc, gm, gmInfo, h => Convert.ToBase64String(ses = SesSignature(Convert.FromBase64String(h), true, false))));
            // The GM signature field is named Signature1_SM2 and carries the TG_GB_DETACHED
            // subfilter.
            PdfDictionary v = new PdfReader(gm).AcroFields.GetSignatureDictionary("Signature1_SM2");
            Assert.Equal(PdfName.TG_GB_DETACHED, v.GetAsName(PdfName.SUBFILTER));
            // /Contents begins with the SES_Signature bytes unchanged, and the rest of its
            // reserved space is filler, so only the prefix is compared.
            Assert.True(ses.SequenceEqual(v.GetAsString(PdfName.CONTENTS).GetOriginalBytes().Take(ses.Length)));
            xml = control.GetPDFSignInfo(gm, "", 0, 0, 0);
            Assert.Equal(new[] { "1" }, All(xml, "verify"));
            Assert.Equal(new[] { "国密测试章" }, All(xml, "sealName"));
            Assert.Equal(new[] { "0" }, All(xml, "verifyRes"));

            // An all-zero digest in the older GM/T 0031 layout doesn't match the document, so
            // verify drops to 0, verifyRes becomes 2 and the message names the digest.
            Assert.Equal("0 0 0", Sign(control, doc, bad, gmInfo, h => Convert.ToBase64String(SesSignature(new byte[32], false, false))));
            xml = control.GetPDFSignInfo(bad, "", 0, 0, 0);
            Assert.Equal(new[] { "0" }, All(xml, "verify"));
            Assert.Equal(new[] { "2" }, All(xml, "verifyRes"));
            Assert.Contains("digest", All(xml, "verifyResMsg")[0]);
        }

        [Fact]
        public void SetTimeStampAddsATokenFromTheServerOrFailsWhenForced()
        {
            // Binding port 0 lets the OS pick a free port, which is then released so TsaServer can
            // listen on it with the credentials user and secret.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            HttpListener tsa = TsaServer.Start(port, "user", "secret");
            try
            {
                TGPDFSign control = new TGPDFSign();
                string doc = Pdf(1), stamped = PdfFiles.TempPath("ts.pdf"), unstamped = PdfFiles.TempPath("ts0.pdf");
                string url = "http://127.0.0.1:" + port + "/", info = Info("", Item(1, "1", 300, 300));
                // SetTimeStamp checks the hash name when called: MD5 is refused with 10001 and
                // SHA-256 is accepted, while last argument 1 makes the stamp required.
                Assert.Equal(10001, control.SetTimeStamp(url, "", "", "MD5", 1));
                Assert.Equal(0, control.SetTimeStamp(url, "user", "secret", "SHA-256", 1));
                Assert.Equal("0 0 0", Sign(control, doc, stamped, info));
                string xml = control.GetPDFSignInfo(stamped, "", 0, 0, 0);
                Assert.Equal(new[] { "1" }, All(xml, "verify"));
                Assert.Equal(new[] { "1" }, All(xml, "isRefDoc"));
                // The TSA's certificate appears as the second certSubjectCn, after the signer's.
                Assert.Equal("Local Test TSA", All(xml, "certSubjectCn")[1]);

                // With last argument 0, a request the server rejects because of the wrong password
                // doesn't stop signing; the signature just has no timeStamp element.
                Assert.Equal(0, control.SetTimeStamp(url, "user", "wrong", "SHA-256", 0));
                Assert.Equal("0 0 0", Sign(control, doc, unstamped, info));
                Assert.Empty(All(control.GetPDFSignInfo(unstamped, "", 0, 0, 0), "timeStamp"));
                tsa.Stop();
                // Once the server is stopped and the stamp is required, the AddSignData code is no
                // longer 0.
                Assert.Equal(0, control.SetTimeStamp(url, "", "", "SHA-256", 1));
                Assert.NotEqual("0", Sign(control, doc, unstamped, info).Split(' ')[1]);
            }
            finally
            {
                // Closing in finally frees the listener even when an assertion throws.
                tsa.Close();
            }
        }

        [Fact]
        public void SigningStepsAndBadInputGiveTheirErrorCodes()
        {
            TGPDFSign control = new TGPDFSign();
            string doc = Pdf(3), info = Info("", Item(1, "1", 300, 300));
            // This key goes only through SetSignatureInfo, so the later steps are called out of
            // order.
            int key = control.LoadPDF(doc, "");
            Assert.Equal(0, control.SetSignatureInfo(key, info));
            // Saving before any signature data fails with 33022, and AddSignData before
            // GetFileContentHash fails with 33020.
            Assert.Equal(33022, control.SavePDFFile(key, PdfFiles.TempPath("x.pdf")));
            Assert.Equal(33020, control.AddSignData(key, "AAAA"));
            // Page 4 of a three-page file gives 33014, an empty info gives 10005, and a key that
            // LoadPDF never returned gives 10001.
            Assert.Equal(33014, control.SetSignatureInfo(control.LoadPDF(doc, ""), Info("", Item(1, "4", 300, 300))));
            Assert.Equal(10005, control.SetSignatureInfo(control.LoadPDF(doc, ""), ""));
            Assert.Equal(10001, control.SetSignatureInfo(4242, info));
            // With CheckSignArea 1, a 700 by 900 seal, larger than the 595 by 842 page, is refused
            // with 7109.
            string big = Info("<CheckSignArea>1</CheckSignArea>", Item(1, "1", 300, 400, "<width>700</width><height>900</height>"));
            Assert.Equal(7109, control.SetSignatureInfo(control.LoadPDF(doc, ""), big));
        }

        [Fact]
        public void GetPageNumsReadsRangesAndChecksThemWhenAsked()
        {
            // Pages come back sorted and without repeats. "0", with surrounding spaces allowed,
            // means every page, and pages past the end are dropped.
            Assert.Equal(new[] { 1, 2, 3, 5 }, TGSignatureInfo.GetPageNums(5, "5,1-3"));
            Assert.Equal(new[] { 1, 2, 3, 4 }, TGSignatureInfo.GetPageNums(4, " 0 "));
            Assert.Equal(new[] { 2, 3 }, TGSignatureInfo.GetPageNums(3, "2-9,2"));
            // With third argument 1 the input is checked, and a page past the end or a repeated
            // page throws.
            Assert.ThrowsAny<Exception>(() => TGSignatureInfo.GetPageNums(3, "2-9", 1));
            Assert.ThrowsAny<Exception>(() => TGSignatureInfo.GetPageNums(3, "1,1", 1));
        }

        [Fact]
        public void CrossPageSealIsCutIntoGroupsOfAtMostTwentyPages()
        {
            TGPDFSign control = new TGPDFSign();
            string signedPath = PdfFiles.TempPath("qf21.pdf");
            // A type 3 seal over 21 pages, one field per page.
            Assert.Equal("0 0 0", Sign(control, Pdf(21), signedPath, Info("<isRealSign>1</isRealSign>", Item(3, "0", 0, 400))));
            string xml = control.GetPDFSignInfo(signedPath, "", 0, 0, 0);
            // posw and pageNo come in the same order, so the width of the field on a given page is
            // found by index.
            string[] widths = All(xml, "posw"), pages = All(xml, "pageNo");
            Assert.Equal(21, widths.Length);
            // 21 pages: two seals, over 10 and 11 pages; the seal is 120 * 0.78 wide, each slice 2 more on each side
            Assert.Equal(93.6 / 10 + 4, double.Parse(widths[Array.IndexOf(pages, "10")]), 2);
            // Page 10 ends the first group and page 11 starts the second: 93.6 / 10 + 4 = 13.36
            // against 93.6 / 11 + 4 ≈ 12.51.
            Assert.Equal(93.6 / 11 + 4, double.Parse(widths[Array.IndexOf(pages, "11")]), 2);
        }

        [Fact]
        public void SealOutsideACroppedOrRotatedPageIsMovedBackOntoIt()
        {
            TGPDFSign control = new TGPDFSign();
            string cropped = PdfFiles.TempPath("crop.pdf"), rotated = PdfFiles.TempPath("rot.pdf");
            // The point 295, 395 lies near the far corner of a 300 by 400 crop box, so the centred
            // seal would stick out; it is pushed back until its edges meet the box.
            Assert.Equal("0 0 0", Sign(control, Pdf(1, "/CropBox [100 100 400 500]"), cropped, Info("", Item(1, "1", 295, 395))));
            string xml = control.GetPDFSignInfo(cropped, "", 0, 0, 0);
            // positions are read relative to the crop box, which is 300 x 400
            Assert.Equal(300, double.Parse(All(xml, "posx")[0]) + double.Parse(All(xml, "posw")[0]), 2);
            Assert.Equal(400, double.Parse(All(xml, "posy")[0]) + double.Parse(All(xml, "posh")[0]), 2);

            // On a page with /Rotate 90 the shown width is 842, so x 820 plus half the seal passes
            // the edge.
            Assert.Equal("0 0 0", Sign(control, Pdf(1, "/Rotate 90"), rotated, Info("", Item(1, "1", 820, 500))));
            xml = control.GetPDFSignInfo(rotated, "", 0, 0, 0);
            // shown 842 wide: the seal's right edge at 842 is the top of the unrotated page
            Assert.Equal(842, double.Parse(All(xml, "posy")[0]) + double.Parse(All(xml, "posh")[0]), 2);
            Assert.Equal(new[] { "1" }, All(xml, "verify"));

            // a seal copied over cropped pages stands where the single seal stands, on every page
            string copies = PdfFiles.TempPath("cropcopies.pdf"), single = PdfFiles.TempPath("cropsingle.pdf"), crop = Pdf(3, "/CropBox [50 60 545 782]");
            Assert.Equal("0 0 0", Sign(control, crop, single, Info("", Item(1, "1", 300, 300))));
            Assert.Equal("0 0 0", Sign(control, crop, copies, Info("<isRealSign>1</isRealSign>", Item(2, "1-3", 300, 300))));
            // The reference position comes from a single seal on a page with the same crop box.
            string at = All(control.GetPDFSignInfo(single, "", 0, 0, 0), "posx")[0] + " " + All(control.GetPDFSignInfo(single, "", 0, 0, 0), "posy")[0];
            xml = control.GetPDFSignInfo(copies, "", 0, 0, 0);
            // Each copy's x and y must equal the single seal's exactly, compared as strings.
            Assert.Equal(new[] { at, at, at }, All(xml, "posx").Zip(All(xml, "posy"), (x, y) => x + " " + y).ToArray());
        }
    }
}
