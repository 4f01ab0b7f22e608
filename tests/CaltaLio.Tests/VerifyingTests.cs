/*
 * Tests how TGPDFSign reads, checks and deletes PDF signatures, and how TGVerify checks SES
 * signature blobs. The Signed field builds one unsigned three-page document and two signed
 * revisions of it the first time it is read, and every fact reuses those files. If that setup
 * fails, each test that reads Signed.Value throws. Results are read by pulling element values out
 * of the returned XML with All, whole files are compared byte for byte, and tampered copies are
 * written through PdfFiles helpers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using iTextSharp.text.pdf;
using Xunit;
using static CaltaLio.Tests.TestSigner;
using CheckType = iTextSharp.text.pdf.AcroFields.SignatureCovertCheckType;

namespace CaltaLio.Tests
{
    public class VerifyingTests
    {
        /// <summary>Three pages; a first signature with a seal on page 1 and a cross-page seal (two signList
        /// items), then a second signature on page 2.</summary>
        private static readonly Lazy<string[]> Signed = new Lazy<string[]>(() =>
        {
            TGPDFSign c = new TGPDFSign();
            string doc = Pdf(3), first = PdfFiles.TempPath("v1.pdf"), second = PdfFiles.TempPath("v2.pdf");
            // The codes from both Sign calls are joined, and any non-zero code stops the setup
            // with those codes as the exception message. The second call signs the first output,
            // so the files form a chain: unsigned, one signature, two signatures.
            string codes = Sign(c, doc, first, Info("", Item(1, "1", 150, 150), Item(3, "0", 0, 420))) + " " + Sign(c, first, second, Info("", Item(1, "2", 300, 300)));
            if (codes != "0 0 0 0 0 0") throw new InvalidOperationException(codes);
            return new[] { doc, first, second };
        });

        [Fact]
        public void GetPDFSignInfoGivesEachSignatureWithItsSealsAndSeesLaterChanges()
        {
            TGPDFSign control = new TGPDFSign();
            string second = Signed.Value[2];
            string xml = control.GetPDFSignInfo(second, "", 0, 0, 0);
            // The cross-page seal gives three fields, _R_QF_1 to _R_QF_3, one for each page. The
            // seal on page 1 and Signature2 stay single fields.
            Assert.Equal("Signature1_RMUL_0 Signature1_RMUL_1_R_QF_1 Signature1_RMUL_1_R_QF_2 Signature1_RMUL_1_R_QF_3 Signature2",
                string.Join(" ", All(xml, "name")));
            Assert.Equal("0 1 1 1 0", string.Join(" ", All(xml, "isMultiSeal")));
            // Only the three cross-page parts carry a realSignName, and each one points back to
            // the base field of the first signature.
            Assert.Equal(new[] { "Signature1_RMUL_0", "Signature1_RMUL_0", "Signature1_RMUL_0" }, All(xml, "realSignName").Where(n => n != "").ToArray());
            // verify, certcn and the other certificate fields appear once for each real signature,
            // not once for each seal field.
            Assert.Equal(new[] { "1", "1" }, All(xml, "verify"));
            Assert.Equal(new[] { "张三", "张三" }, All(xml, "certcn"));
            Assert.Equal(BitConverter.ToString(RsaCert.SerialNumber.ToByteArrayUnsigned()).Replace("-", ""), All(xml, "certsn")[0]);
            Assert.Equal("测试专用章", All(xml, "sealName")[0]);
            Assert.Equal("1 3 3 3 1", string.Join(" ", All(xml, "signType")));

            // When -1 is passed as the third argument, the XML carries the seal picture as base64.
            // The test decodes it to check its width.
            string picture = All(control.GetPDFSignInfo(second, "", -1, 0, 0), "sealDataB64")[0];
            using (var image = System.Drawing.Image.FromStream(new MemoryStream(Convert.FromBase64String(picture))))
                Assert.Equal(120, image.Width);

            string xref = All(xml, "xrefId")[4];
            // Passing the fifth entry's xrefId as the third argument narrows the result to that
            // signature alone.
            Assert.Equal(new[] { "Signature2" }, All(control.GetPDFSignInfo(second, "", int.Parse(xref), 0, 0), "name"));
            // The unsigned document gives error 33003 instead of entries.
            Assert.Equal(new[] { "33003" }, All(control.GetPDFSignInfo(Signed.Value[0], "", 0, 0, 0), "errorCode"));

            byte[] bytes = File.ReadAllBytes(second);
            string appended = PdfFiles.Save(bytes.Concat(PdfFiles.Latin1.GetBytes("% later\n")).ToArray(), "appended.pdf");
            // Appending only a comment after the last revision is enough to turn both verify flags
            // to 0. So verification takes in bytes that lie outside the signed ranges, not only
            // the digest.
            Assert.Equal(new[] { "0", "0" }, All(control.GetPDFSignInfo(appended, "", 0, 0, 0), "verify"));
            int at = PdfFiles.Latin1.GetString(bytes).IndexOf("(Page 2)");
            // at points at "(", so at + 6 is the '2' in "(Page 2)". Changing it to '9' alters page
            // content that both signatures cover.
            bytes[at + 6] = (byte)'9';
            Assert.Equal(new[] { "0", "0" }, All(control.GetPDFSignInfo(PdfFiles.Save(bytes, "altered.pdf"), "", 0, 0, 0), "verify"));
        }

        [Fact]
        public void GetPDFLastSignatureGivesTheLastCertificateAndAllItsSeals()
        {
            TGPDFSign control = new TGPDFSign();
            string xml = control.GetPDFLastSignature(Signed.Value[1], "");
            Assert.Equal(new[] { "0" }, All(xml, "errorCode"));
            Assert.Equal(new[] { "张三" }, All(xml, "certcn"));
            // Here the cross-page parts come out in reverse, QF_3 to QF_1, which is the opposite
            // of the GetPDFSignInfo order.
            Assert.Equal("Signature1_RMUL_0 Signature1_RMUL_1_R_QF_3 Signature1_RMUL_1_R_QF_2 Signature1_RMUL_1_R_QF_1", string.Join(" ", All(xml, "name")));
            Assert.Equal(new[] { "Signature2" }, All(control.GetPDFLastSignature(Signed.Value[2], ""), "name"));
            Assert.Equal(new[] { "33003" }, All(control.GetPDFLastSignature(Signed.Value[0], ""), "errorCode"));
        }

        [Fact]
        public void DeleteSignatureGivesBackTheDocumentBeforeTheLastSignature()
        {
            TGPDFSign control = new TGPDFSign();
            string second = Signed.Value[2];
            string[] xrefs = All(control.GetPDFSignInfo(second, "", 0, 0, 0), "xrefId");
            int firstSig = int.Parse(xrefs[0]), lastSig = int.Parse(xrefs[4]);
            string output = PdfFiles.TempPath("deleted.pdf");
            // Every level from 0 to 2 refuses to delete a signature that is not the last one.
            // Level 3 further down does delete it.
            foreach (int level in new[] { 0, 1, 2 }) Assert.Equal(33024, control.DeleteSignature(second, "", firstSig, output, level));
            Assert.Equal(10001, control.DeleteSignature(second, "", lastSig, output, 5));
            Assert.Equal(33026, control.DeleteSignature(second, "", lastSig, output, 0));
            foreach (int level in new[] { 1, 2, 3 })
            {
                Assert.Equal(0, control.DeleteSignature(second, "", lastSig, output, level));
                // A successful delete writes the previous revision back exactly, so the output
                // matches the one-signature file byte for byte.
                Assert.Equal(File.ReadAllBytes(Signed.Value[1]), File.ReadAllBytes(output));
            }
            Assert.Equal(new[] { "1" }, All(control.GetPDFSignInfo(output, "", 0, 0, 0), "verify"));
            // Deleting the first signature at level 3 takes away the later signature as well, and
            // gives back the unsigned source.
            Assert.Equal(0, control.DeleteSignature(second, "", firstSig, output, 3));
            Assert.Equal(File.ReadAllBytes(Signed.Value[0]), File.ReadAllBytes(output));
        }

        [Fact]
        public void GetRealSignNameFindsTheSignatureOfASealField()
        {
            string v = " /V << /Type /Sig /Contents <00> /ByteRange [0 1 2 3] >>";
            List<string> objs = PdfFiles.Pages("");
            string[] names = { "A", "A_QF_2", "K", "K_RMUL_1_QF_3", "C", "C_R_QF_3", "B_RMUL_0", "B_RMUL_1_R_QF_2", "D", "D_RMUL_2" };
            // The field references start at 5, on the expectation that objects added after the
            // Pages list are numbered from there.
            objs[0] = "<< /Type /Catalog /Pages 2 0 R /AcroForm << /Fields [" + string.Join(" ", names.Select((n, i) => (5 + i) + " 0 R")) + "] >> >>";
            foreach (string n in names) objs.Add("<< /FT /Sig /T (" + n + ")" + v + " >>");
            AcroFields af = new PdfReader(PdfFiles.Build(objs)).AcroFields;
            MethodInfo m = typeof(TGPDFSign).GetMethod("GetRealSignName", BindingFlags.NonPublic | BindingFlags.Instance);
            Func<string, bool, string> real = (name, all) =>
            {
                // The third argument is passed by reference. The count that GetRealSignName writes
                // there is read back from args[2] after Invoke.
                object[] args = { af, name, 0, all };
                return m.Invoke(new TGPDFSign(), args) + " " + args[2];
            };
            Assert.Equal("A 1", real("A_QF_2", false));
            Assert.Equal("K 2", real("K_RMUL_1_QF_3", false));
            // A bare _R_ part gives an empty name unless the last argument is true. The count is
            // still reported either way.
            Assert.Equal(" 2", real("C_R_QF_3", false));
            Assert.Equal("C 2", real("C_R_QF_3", true));
            // With an RMUL base field present, the name found is B_RMUL_0 itself, not the stripped
            // B.
            Assert.Equal("B_RMUL_0 1", real("B_RMUL_1_R_QF_2", true));
            Assert.Equal("D 0", real("D_RMUL_2", true));
        }

        [Fact]
        public void SignatureCoversWholeDocumentExPerCheckType()
        {
            Func<string, string, string> covers = (path, name) =>
            {
                AcroFields af = new PdfReader(path).AcroFields;
                return string.Join(" ", new[] { CheckType.NoCheckCover, CheckType.CheckCoveredEntire, CheckType.CheckCoveredRevision }
                    .Select(t => af.SignatureCoversWholeDocumentEx(name, t) ? 1 : 0));
            };
            string second = Signed.Value[2];
            // The first signature covers only its own revision, because Signature2 was appended
            // after it.
            Assert.Equal("0 0 1", covers(second, "Signature1_RMUL_0"));
            Assert.Equal("1 1 1", covers(second, "Signature2"));
            string appended = PdfFiles.Save(File.ReadAllBytes(second).Concat(PdfFiles.Latin1.GetBytes("%\n")).ToArray(), "appended.pdf");
            Assert.Equal("0 0 0", covers(appended, "Signature1_RMUL_0"));
            // Any trailing bytes make every check fail, except NoCheckCover for the last
            // signature.
            Assert.Equal("1 0 0", covers(appended, "Signature2"));

            // an unsigned update between the two signatures
            byte[] first = File.ReadAllBytes(Signed.Value[1]);
            // The first signed file gets an unsigned incremental update that rewrites object 2.
            // The update is numbered from the file's existing xref size.
            string updated = PdfFiles.Save(PdfFiles.AppendUpdate(first, new Dictionary<int, string> { { 2, "<< /Type /Pages /Kids [3 0 R 5 0 R 7 0 R] /Count 3 /MediaBox [0 0 600 842] >>" } },
                new PdfReader(first).XrefSize), "updated.pdf");
            string signedAgain = PdfFiles.TempPath("again.pdf");
            Assert.Equal("0 0 0", Sign(new TGPDFSign(), updated, signedAgain, Info("", Item(1, "2", 300, 300))));
            // Once an unsigned update sits between the two revisions, the first signature fails
            // all three checks.
            Assert.Equal("0 0 0", covers(signedAgain, "Signature1_RMUL_0"));
            Assert.Equal("1 1 1", covers(signedAgain, "Signature2"));
        }

        [Fact]
        public void VerifySesSignatureReadsBothLayoutsAndChecksTheDigest()
        {
            byte[] digest = new byte[32];
            // The fixed seed makes the digest the same on every run.
            new Random(5).NextBytes(digest);
            Func<byte[], byte[], string> verify = (d, ses) =>
            {
                string xml = "";
                int res = TGVerify.VerifySES_Signature(d, ses, 0, ref xml);
                return res + " " + All(xml, "Version").FirstOrDefault() + " " + All(xml, "SignMethod").FirstOrDefault();
            };
            Assert.Equal("0 4 SM3WithSM2", verify(digest, SesSignature(digest, true, false)));
            Assert.Equal("0 4 SM3WithSM2", verify(digest, SesSignature(digest, true, true)));
            Assert.Equal("0 1 SM3WithSM2", verify(digest, SesSignature(digest, false, false)));
            // A wrong digest still parses the structure, so Version and SignMethod are reported,
            // but the result becomes 2.
            Assert.Equal("2 4 SM3WithSM2", verify(new byte[32], SesSignature(digest, true, false)));
            // Malformed DER gives the error code with no fields. Because FirstOrDefault returns
            // null, the string ends with two spaces.
            Assert.Equal(TGErrorMsg.TG_GM_SES_SIGNATURE_VERIFY.errorCode + "  ", verify(digest, new byte[] { 0x30, 0x03, 0x02, 0x01, 0x01 }));
        }
    }
}
