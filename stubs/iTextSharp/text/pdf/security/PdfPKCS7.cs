/*
 * Stand-in for iTextSharp 5 (not the real library): a PKCS#7 (CMS) signature, made from an outside
 * signer's value, or read from a signed PDF and verified, on BouncyCastle.
 */
using System;
using System.Collections.Generic;
using Org.BouncyCastle.X509;

namespace iTextSharp.text.pdf.security
{
    public partial class PdfPKCS7
    {
        public PdfPKCS7(Org.BouncyCastle.Crypto.ICipherParameters privKey, ICollection<X509Certificate> certChain, string hashAlgorithm, bool hasRSAdata) { throw new NotImplementedException(); }

        public byte[] getAuthenticatedAttributeBytes(byte[] secondDigest, DateTime signingTime, byte[] ocsp, ICollection<byte[]> crlBytes, CryptoStandard sigtype) { throw new NotImplementedException(); }
        public void SetExternalDigest(byte[] digest, byte[] rsaData, string digestEncryptionAlgorithm) { throw new NotImplementedException(); }
        public byte[] GetEncodedPKCS7(byte[] secondDigest, DateTime signingTime, ITSAClient tsaClient, byte[] ocsp, ICollection<byte[]> crlBytes, CryptoStandard sigtype) { throw new NotImplementedException(); }

        public X509Certificate SigningCertificate { get { throw new NotImplementedException(); } }
        public DateTime SignDate { get { throw new NotImplementedException(); } }
        public string Reason { get { throw new NotImplementedException(); } }
        public DateTime TimeStampDate { get { throw new NotImplementedException(); } }
        public Org.BouncyCastle.Tsp.TimeStampToken TimeStampToken { get { throw new NotImplementedException(); } }
        public bool Verify() { throw new NotImplementedException(); }
        public bool VerifyTimestampImprint() { throw new NotImplementedException(); }
        public string GetHashAlgorithm() { throw new NotImplementedException(); }
    }

    public enum CryptoStandard { CMS, CADES }

    public interface ITSAClient
    {
        int GetTokenSizeEstimate();
        Org.BouncyCastle.Crypto.IDigest GetMessageDigest();
        byte[] GetTimeStampToken(byte[] imprint);
    }

    public partial class TSAClientBouncyCastle : ITSAClient
    {
        public TSAClientBouncyCastle(string url, string username, string password, int tokSzEstimate, string digestAlgorithm) { throw new NotImplementedException(); }
        public int GetTokenSizeEstimate() { throw new NotImplementedException(); }
        public Org.BouncyCastle.Crypto.IDigest GetMessageDigest() { throw new NotImplementedException(); }
        public byte[] GetTimeStampToken(byte[] imprint) { throw new NotImplementedException(); }
    }

    public static partial class DigestAlgorithms
    {
        public static string GetDigest(string oid) { throw new NotImplementedException(); }
        public static byte[] Digest(System.IO.Stream data, string hashAlgorithm) { throw new NotImplementedException(); }
    }

    public static partial class EncryptionAlgorithms
    {
        public static string GetAlgorithm(string oid) { throw new NotImplementedException(); }
    }
}
