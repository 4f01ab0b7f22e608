/*
 * Provides the signing side of the tests: an RSA key and an SM2 key with self-signed certificates,
 * an XML seal and GM ASN.1 seals around a drawn PNG, and SES_Signature structures. It also has
 * helpers that build signatureInfo XML and run the control's signing calls. Static fields are
 * initialised in textual order, so Random must come before the keys, each key before its
 * certificate, and RsaCert before SealXml, which embeds it. Sign hands the control's content hash
 * to a signer callback, RsaSign unless one is given, and passes its base64 result back through
 * AddSignData.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using System.Xml;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.GM;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace CaltaLio.Tests
{
    /// <summary>The outside signer of the tests: RSA and SM2 keys and certificates, seals (XML and GM
    /// ASN.1), SES_Signature values, and the signing calls of the control.</summary>
    internal static class TestSigner
    {
        /// <summary>
        /// Used both as the certificate signature algorithm and as the algorithm OID inside GM
        /// seals and SES_Signature values.
        /// </summary>
        public const string SM2_SM3 = "1.2.156.10197.1.501";
        private static readonly SecureRandom Random = new SecureRandom();
        public static readonly AsymmetricCipherKeyPair RsaKey = NewRsa();
        public static readonly X509Certificate RsaCert = Cert(RsaKey, "SHA256WITHRSA", "CN=张三,O=测试");
        public static readonly AsymmetricCipherKeyPair Sm2Key = NewSm2();
        public static readonly X509Certificate Sm2Cert = Cert(Sm2Key, SM2_SM3, "CN=李四");
        public static readonly string SealXml = SealXmlB64("测试专用章");

        private static AsymmetricCipherKeyPair NewRsa()
        {
            RsaKeyPairGenerator g = new RsaKeyPairGenerator();
            // A 1024-bit key, made once per run through the static field.
            g.Init(new KeyGenerationParameters(Random, 1024));
            return g.GenerateKeyPair();
        }

        private static AsymmetricCipherKeyPair NewSm2()
        {
            ECKeyPairGenerator g = new ECKeyPairGenerator();
            g.Init(new ECKeyGenerationParameters(GMObjectIdentifiers.sm2p256v1, Random));
            return g.GenerateKeyPair();
        }

        /// <summary>
        /// Issuer and subject are the same name, so the certificate is self-signed by the given key
        /// and algorithm; it is valid from a day back to a year ahead, with a random serial from 1
        /// to int.MaxValue - 1.
        /// </summary>
        private static X509Certificate Cert(AsymmetricCipherKeyPair key, string alg, string dn)
        {
            X509V3CertificateGenerator gen = new X509V3CertificateGenerator();
            gen.SetSerialNumber(BigInteger.ValueOf(Random.Next(1, int.MaxValue)));
            gen.SetIssuerDN(new X509Name(dn));
            gen.SetSubjectDN(new X509Name(dn));
            gen.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            gen.SetNotAfter(DateTime.UtcNow.AddYears(1));
            gen.SetPublicKey(key.Public);
            return gen.Generate(new Asn1SignatureFactory(alg, key.Private));
        }

        public static string B64(X509Certificate cert) { return Convert.ToBase64String(cert.GetEncoded()); }

        /// <summary>
        /// A 120 by 120 image with a red ring 8 wide; every seal in the tests shows this picture.
        /// </summary>
        public static byte[] SealPng()
        {
            using (Bitmap bmp = new Bitmap(120, 120, PixelFormat.Format32bppArgb))
            using (MemoryStream ms = new MemoryStream())
            {
                using (Graphics g = Graphics.FromImage(bmp))
                using (Pen pen = new Pen(Color.Red, 8))
                    g.DrawEllipse(pen, 6, 6, 108, 108);
                bmp.Save(ms, ImageFormat.Png);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// The XML seal carries a fixed validity window, whose end SigningTests reads back from the
        /// signed file, the PNG with its 120 by 120 size, and the RSA certificate.
        /// </summary>
        public static string SealXmlB64(string name)
        {
            string xml = "<Seal><Header><ID>ES</ID><version>4</version><Vid>TG</Vid></Header><SealInfo><esID>1</esID><PropertyInfo><type>1</type><name>"
                + name + "</name><validStart>2024-01-01 00:00:00</validStart><validEnd>2034-01-01 00:00:00</validEnd></PropertyInfo><PictrueInfo><type>png</type><data>" + Convert.ToBase64String(SealPng())
                + "</data><width>120</width><height>120</height></PictrueInfo></SealInfo><SignInfo><cert>" + B64(RsaCert)
                + "</cert><signatureAlgorithm>SHA256WithRSA</signatureAlgorithm><signData>AA==</signData></SignInfo></Seal>";
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(xml));
        }

        private static DerBitString Bits(byte[] b) { return new DerBitString(b); }

        /// <summary>A GB/T 38540 SESeal made by the SM2 key, as base64.</summary>
        public static string GmSealB64(string name)
        {
            // Seal content: a header (ES, 4, TG), the type string "2", property info with the SM2
            // certificate and three generalized times, and picture info that gives the PNG a 40 by
            // 40 size.
            DerSequence info = new DerSequence(new DerSequence(new DerIA5String("ES"), new DerInteger(4), new DerIA5String("TG")), new DerIA5String("2"),
                new DerSequence(new DerInteger(1), new DerUtf8String(name), new DerInteger(1), new DerSequence(new DerOctetString(Sm2Cert.GetEncoded())),
                    new DerGeneralizedTime("20240101000000Z"), new DerGeneralizedTime("20240101000000Z"), new DerGeneralizedTime("20340101000000Z")),
                new DerSequence(new DerIA5String("png"), new DerOctetString(SealPng()), new DerInteger(40), new DerInteger(40)));
            // The seal is the info followed by the certificate, the algorithm OID and a DER SM2
            // signature over the info's encoding.
            return Convert.ToBase64String(new DerSequence(info, new DerOctetString(Sm2Cert.GetEncoded()), new DerObjectIdentifier(SM2_SM3),
                Bits(Sm2Sign(info.GetEncoded(), false))).GetEncoded());
        }

        /// <summary>An SES_Signature over the digest: the newer layout (GB/T 38540) or the older one (GM/T 0031).</summary>
        public static byte[] SesSignature(byte[] digest, bool newer, bool raw)
        {
            // Each call builds a fresh seal and decodes it back to ASN.1, so it nests as a
            // structure and not as an octet string.
            Asn1Encodable seal = Asn1Object.FromByteArray(Convert.FromBase64String(GmSealB64("国密章")));
            if (newer)
            {
                // Newer layout: version 4, seal, time, digest as a bit string and file name are
                // signed together, with certificate, OID and signature outside the signed part.
                DerSequence tbs = new DerSequence(new DerInteger(4), seal, new DerGeneralizedTime(DateTime.UtcNow), Bits(digest), new DerIA5String("doc.pdf"));
                return new DerSequence(tbs, new DerOctetString(Sm2Cert.GetEncoded()), new DerObjectIdentifier(SM2_SM3), Bits(Sm2Sign(tbs.GetEncoded(), raw))).GetEncoded();
            }
            // Older layout: version 1, the time as ASCII yyMMddHHmmssZ in a bit string, and the
            // certificate and OID inside the signed part, so only the signature follows it.
            DerSequence old = new DerSequence(new DerInteger(1), seal, Bits(Encoding.ASCII.GetBytes(DateTime.UtcNow.ToString("yyMMddHHmmss") + "Z")), Bits(digest),
                new DerIA5String("doc.pdf"), new DerOctetString(Sm2Cert.GetEncoded()), new DerObjectIdentifier(SM2_SM3));
            return new DerSequence(old, Bits(Sm2Sign(old.GetEncoded(), raw))).GetEncoded();
        }

        /// <summary>
        /// Signs with SM3withSM2. With raw false it returns the DER SEQUENCE of r and s; with raw
        /// true it returns the fixed 64-byte r||s form.
        /// </summary>
        public static byte[] Sm2Sign(byte[] data, bool raw)
        {
            ISigner s = SignerUtilities.GetSigner("SM3withSM2");
            s.Init(true, Sm2Key.Private);
            s.BlockUpdate(data, 0, data.Length);
            byte[] der = s.GenerateSignature();
            if (!raw) return der;
            Asn1Sequence seq = (Asn1Sequence)Asn1Object.FromByteArray(der);
            byte[] rs = new byte[64];
            for (int i = 0; i < 2; i++)
            {
                // ToByteArrayUnsigned drops any leading sign byte, so each value is right-aligned
                // in its 32-byte half: a 31-byte r lands at offset 1 and a 31-byte s at offset 33,
                // with zeros in front.
                byte[] v = ((DerInteger)seq[i]).Value.ToByteArrayUnsigned();
                Array.Copy(v, 0, rs, 32 * i + 32 - v.Length, v.Length);
            }
            return rs;
        }

        /// <summary>
        /// The default signer for Sign: it decodes the base64 hash from the control and returns a
        /// base64 SHA256withRSA signature over those bytes with the test RSA key.
        /// </summary>
        public static string RsaSign(string b64)
        {
            ISigner s = SignerUtilities.GetSigner("SHA256withRSA");
            s.Init(true, RsaKey.Private);
            byte[] data = Convert.FromBase64String(b64);
            s.BlockUpdate(data, 0, data.Length);
            return Convert.ToBase64String(s.GenerateSignature());
        }

        /// <summary>A signatureInfo: the certificate, the seal, extra elements, one signList per item.</summary>
        public static string Info(string extra, params string[] items)
        {
            return InfoWith(B64(RsaCert), SealXml, extra, items);
        }

        /// <summary>
        /// Builds the Signature root: certificate, sid, sealData, then the extra elements verbatim
        /// and each item wrapped in signList. Nothing is escaped, so extra and items must already
        /// be well-formed XML fragments.
        /// </summary>
        public static string InfoWith(string certB64, string seal, string extra, params string[] items)
        {
            StringBuilder sb = new StringBuilder("<Signature><certB64>" + certB64 + "</certB64><sid>签章甲</sid><sealData>" + seal + "</sealData>" + extra);
            foreach (string item in items) sb.Append("<signList>" + item + "</signList>");
            return sb.Append("</Signature>").ToString();
        }

        /// <summary>One signList item: signType, posPage, posX, posY and more elements.</summary>
        public static string Item(int type, string page, float x, float y, string more = "")
        {
            // x and y go through float's ToString, which follows the current culture's decimal
            // separator.
            return "<signType>" + type + "</signType><posPage>" + page + "</posPage><posX>" + x + "</posX><posY>" + y + "</posY>" + more;
        }

        /// <summary>LoadPDF, SetSignatureInfo, GetFileContentHash, AddSignData, SavePDFFile, ClosePDFFile; the codes.</summary>
        public static string Sign(TGPDFSign c, string src, string dst, string info, Func<string, string> signer = null, string hashOid = "")
        {
            // The source is always opened with an empty password, and the return values of
            // GetFileContentHash and ClosePDFFile aren't reported.
            int key = c.LoadPDF(src, "");
            int set = c.SetSignatureInfo(key, info);
            string hash = c.GetFileContentHash(key, hashOid);
            int add = c.AddSignData(key, (signer ?? RsaSign)(hash));
            int save = c.SavePDFFile(key, dst);
            c.ClosePDFFile(key);
            // The three codes joined by spaces, "0 0 0" when every reported step succeeds.
            return set + " " + add + " " + save;
        }

        public static string Pdf(int pages, string pageExtra = "")
        {
            string[] contents = new string[pages];
            // Page i shows the text "Page i" at 72, 720; the keyword case in SigningTests searches
            // for this text.
            for (int i = 0; i < pages; i++) contents[i] = "BT /F1 24 Tf 72 720 Td (Page " + (i + 1) + ") Tj ET";
            var objs = PdfFiles.Pages(contents);
            // objs[k] is object k+1 and the page dictionaries are objects 3, 5, 7 and so on, so
            // index 2 + 2i is page i+1; pageExtra is inserted before its /Contents key.
            for (int i = 0; i < pages; i++) objs[2 + 2 * i] = objs[2 + 2 * i].Replace("/Contents", pageExtra + " /Contents");
            return PdfFiles.Save(PdfFiles.Build(objs), "doc.pdf");
        }

        public static XmlDocument Xml(string xml)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            return doc;
        }

        /// <summary>The text of each element with that name.</summary>
        public static string[] All(string xml, string name)
        {
            // GetElementsByTagName walks the whole document in order, so the array follows field
            // order and is empty when the name is absent.
            XmlNodeList list = Xml(xml).GetElementsByTagName(name);
            string[] r = new string[list.Count];
            for (int i = 0; i < r.Length; i++) r[i] = list[i].InnerText;
            return r;
        }
    }
}
