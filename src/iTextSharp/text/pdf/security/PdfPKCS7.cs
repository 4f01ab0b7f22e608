/*
 * Adds reading and reporting of SES_Signature seals to PdfPKCS7. ReadOwnSignature acts only for
 * the TG.GB.detached and GM.sm2seal subfilters. For those it sets handled and copies the DER
 * SES_Signature out of /Contents. From it, it fills the class's signedBytes, signatureValue,
 * expectedDigest, signCert, keyAlgorithm and digest names, using DerLength and DerHeaderLength to
 * cut exact byte spans. GetTGVerifyResult then runs Verify and packs the outcome, the SES bytes
 * and the range digest into a TG_VerfiyResult.
 */
using System;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.X509;

namespace iTextSharp.text.pdf.security
{
    public partial class PdfPKCS7
    {
        /// <summary>
        /// 验签结果，供TGVerify.GetXMLString输出；国密签章时保存原文摘要与SES_Signature
        /// </summary>
        public struct TG_VerfiyResult
        {
            public string filterSubtype;
            public bool verifyResult;
            public bool absentEncContDigestCompare;
            public bool verifyRSAdata;
            public bool encContDigestCompare;
            public bool isSES_Signature;
            public byte[] srcDigest;
            public byte[] signedValue;
            public string tgsVerifyEx;
        }

        private bool isSES_Signature;
        private byte[] sesSignature;

        /// <summary>
        /// 国密子过滤器（TG.GB.detached、GM.sm2seal）：/Contents 为 SES_Signature（GB/T 38540 或 GM/T 0031），
        /// 签名证书、签名算法、原文摘要(dataHash)与签名值都取自其中
        /// </summary>
        partial void ReadOwnSignature(byte[] contents, ref bool handled)
        {
            if (!PdfName.TG_GB_DETACHED.Equals(filterSubtype) && !PdfName.GM_SM2SEAL.Equals(filterSubtype))
            {
                return;
            }
            handled = true;
            isSES_Signature = true;
            // /Contents can hold bytes after the DER value; bounding the copy by the outer TLV's
            // header plus length keeps only the SES_Signature itself.
            sesSignature = new byte[DerLength(contents, 0)];
            Array.Copy(contents, sesSignature, sesSignature.Length);
            Asn1Sequence ses = (Asn1Sequence)Asn1Object.FromByteArray(sesSignature);
            Asn1Sequence tbs = (Asn1Sequence)ses[0];
            // With four or more outer elements, the certificate, algorithm OID and signature are
            // ses[1], ses[2] and ses[3]; otherwise the certificate and OID are tbs[5] and tbs[6]
            // and the signature is ses[1].
            bool isV5 = 4 <= ses.Count;
            // The first inner element starts right after the outer header; copying its whole TLV
            // keeps the exact encoded to-be-signed bytes instead of a re-encoding.
            int tbsStart = DerHeaderLength(sesSignature, 0);
            signedBytes = new byte[DerLength(sesSignature, tbsStart)];
            Array.Copy(sesSignature, tbsStart, signedBytes, 0, signedBytes.Length);
            byte[] certBytes = ((Asn1OctetString)(isV5 ? ses[1] : tbs[5])).GetOctets();
            string algOid = ((DerObjectIdentifier)(isV5 ? ses[2] : tbs[6])).Id;
            signatureValue = ((DerBitString)(isV5 ? ses[3] : ses[1])).GetBytes();
            expectedDigest = ((DerBitString)tbs[3]).GetBytes();
            signCert = new X509CertificateParser().ReadCertificate(certBytes);
            certs.Add(signCert);
            keyAlgorithm = EncryptionAlgorithms.GetAlgorithm(algOid);
            signDigestName = DigestAlgorithms.GetDigest(algOid);
            // 原文摘要算法由dataHash长度决定，32字节时SM2为SM3
            switch (expectedDigest.Length)
            {
                case 16: digestName = "MD5"; break;
                case 20: digestName = "SHA-1"; break;
                case 48: digestName = "SHA-384"; break;
                case 64: digestName = "SHA-512"; break;
                // Catches 32 bytes and every unlisted length: a 32-byte hash with SM2 gives SM3,
                // and with another key algorithm SHA-256.
                default: digestName = "SM2" == keyAlgorithm ? "SM3" : "SHA-256"; break;
            }
        }

        private static int DerHeaderLength(byte[] der, int offset)
        {
            // A length byte of 0x45 is short form, so the header is 2; 0x82 means two length bytes
            // follow, so the header is 4.
            int first = der[offset + 1];
            return 2 + (first < 0x80 ? 0 : first & 0x7F);
        }

        private static int DerLength(byte[] der, int offset)
        {
            int first = der[offset + 1];
            int len = first;
            if (first >= 0x80)
            {
                len = 0;
                for (int i = 0; i < (first & 0x7F); i++)
                {
                    // Long form is big-endian: 30 82 01 F4 gives len 0x01F4 = 500, and a total of
                    // 504 with the 4-byte header.
                    len = (len << 8) | der[offset + 2 + i];
                }
            }
            return DerHeaderLength(der, offset) + len;
        }

        /// <summary>
        /// 验签结果：签名值验证、原文摘要比较；国密签章时给出原文摘要与SES_Signature
        /// </summary>
        public TG_VerfiyResult GetTGVerifyResult()
        {
            // signatureChecked and digestMatches are read with .Value below, which throws when
            // they are unset, so Verify runs first.
            Verify();
            TG_VerfiyResult res = new TG_VerfiyResult();
            res.filterSubtype = null == filterSubtype ? "" : filterSubtype.Value;
            res.verifyResult = signatureChecked.Value;
            res.encContDigestCompare = digestMatches.Value;
            // True only for a non-SES signature without an expected digest; verifyRSAdata is fixed
            // at true, and signedValue stays null outside SES.
            res.absentEncContDigestCompare = !isSES_Signature && null == expectedDigest;
            res.verifyRSAdata = true;
            res.isSES_Signature = isSES_Signature;
            res.srcDigest = rangeDigest;
            res.signedValue = sesSignature;
            res.tgsVerifyEx = verifyException;
            return res;
        }
    }
}
