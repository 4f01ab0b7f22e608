/*
 * Stand-in for iTextSharp 5 (not the real library): a PKCS#7 (CMS) signature, made from an outside
 * signer's value, or read from a signed PDF and verified, on BouncyCastle. RSA, DSA, ECDSA and
 * SM2 (SM2 with the default user ID) keys.
 */
using System;
using System.Collections.Generic;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tsp;
using Org.BouncyCastle.Utilities;
using Org.BouncyCastle.X509;
using Attribute = Org.BouncyCastle.Asn1.Cms.Attribute;
using Time = Org.BouncyCastle.Asn1.Cms.Time;

namespace iTextSharp.text.pdf.security
{
    public partial class PdfPKCS7
    {
        private const string ID_DATA = "1.2.840.113549.1.7.1", ID_SIGNED_DATA = "1.2.840.113549.1.7.2",
            ID_CONTENT_TYPE = "1.2.840.113549.1.9.3", ID_MESSAGE_DIGEST = "1.2.840.113549.1.9.4",
            ID_SIGNING_TIME = "1.2.840.113549.1.9.5", ID_SIGNATURE_TIME_STAMP = "1.2.840.113549.1.9.16.2.14";

        private readonly List<X509Certificate> certs = new List<X509Certificate>();
        private X509Certificate signCert;
        private string digestName;          // digest of the signed byte ranges, "SHA-256", "SM3"...
        private string signDigestName;      // digest inside the signature algorithm (the same for CMS)
        private string keyAlgorithm;        // "RSA", "DSA", "ECDSA", "SM2"
        private byte[] signatureValue;

        // read from a signed PDF
        private PdfName filterSubtype;
        private byte[] signedBytes;         // what the signature value is over
        private byte[] expectedDigest;      // the ranges' digest as the signature states it
        private byte[] rangeDigest;         // the ranges' digest as computed
        private DateTime signDate = DateTime.MinValue;
        private string reason;
        private TimeStampToken timeStampToken;
        private bool? signatureChecked, digestMatches;
        private string verifyException;

        /// <summary>For signing with an outside signer: privKey is not used (null).</summary>
        public PdfPKCS7(ICipherParameters privKey, ICollection<X509Certificate> certChain, string hashAlgorithm, bool hasRSAdata)
        {
            // The hasRSAdata argument is ignored in this stub, while iTextSharp, given true, also
            // keeps a digest for the PKCS#1 RSAdata.
            certs.AddRange(certChain);
            signCert = certs[0];
            digestName = signDigestName = DigestAlgorithms.GetDigest(hashAlgorithm);
            if (DigestAlgorithms.GetAllowedDigest(digestName) == null)
                throw new ArgumentException("Unknown hash algorithm: " + hashAlgorithm);
            keyAlgorithm = KeyAlgorithmOf(signCert);
        }

        /// <summary>For verifying: the /Contents of a signature dictionary with its /SubFilter.</summary>
        internal PdfPKCS7(byte[] contents, PdfName filterSubtype)
        {
            this.filterSubtype = filterSubtype;
            bool handled = false;
            ReadOwnSignature(contents, ref handled);
            if (!handled) ReadCms(contents);
        }

        /// <summary>The project's own signature formats (other subfilters) set handled and the fields.</summary>
        partial void ReadOwnSignature(byte[] contents, ref bool handled);

        private static string KeyAlgorithmOf(X509Certificate cert)
        {
            AlgorithmIdentifier alg = cert.CertificateStructure.SubjectPublicKeyInfo.AlgorithmID;
            string name = EncryptionAlgorithms.GetAlgorithm(alg.Algorithm.Id);
            DerObjectIdentifier curve = alg.Parameters as DerObjectIdentifier;
            if (name == "ECDSA" && curve != null && EncryptionAlgorithms.GetAlgorithm(curve.Id) == "SM2") name = "SM2";
            return name;
        }

        private static bool IsKeyAlgorithm(string name)
        {
            return name == "RSA" || name == "DSA" || name == "ECDSA" || name == "SM2";
        }

        private DerSet AuthenticatedAttributes(byte[] digest, DateTime signingTime)
        {
            return new DerSet(
                new Attribute(new DerObjectIdentifier(ID_CONTENT_TYPE), new DerSet(new DerObjectIdentifier(ID_DATA))),
                new Attribute(new DerObjectIdentifier(ID_SIGNING_TIME), new DerSet(new Time(signingTime))),
                new Attribute(new DerObjectIdentifier(ID_MESSAGE_DIGEST), new DerSet(new DerOctetString(digest))));
        }

        /// <summary>The DER SET of signed attributes (content type, signing time, message digest):
        /// the bytes the outside signer signs.</summary>
        public byte[] getAuthenticatedAttributeBytes(byte[] secondDigest, DateTime signingTime, byte[] ocsp, ICollection<byte[]> crlBytes, CryptoStandard sigtype)
        {
            // The ocsp, crlBytes and sigtype arguments are ignored in this stub, while iTextSharp
            // puts given OCSP and CRL data into the signed attributes and, for CADES, adds a
            // signing certificate attribute.
            return AuthenticatedAttributes(secondDigest, signingTime).GetEncoded(Asn1Encodable.Der);
        }

        /// <summary>The outside signer's signature value; a digestEncryptionAlgorithm that names no key
        /// algorithm leaves the one of the certificate's key.</summary>
        public void SetExternalDigest(byte[] digest, byte[] rsaData, string digestEncryptionAlgorithm)
        {
            signatureValue = digest;
            // The rsaData argument is ignored, and a name other than "RSA", "DSA", "ECDSA" or
            // "SM2" is passed over quietly, where iTextSharp throws on an unknown key algorithm.
            if (IsKeyAlgorithm(digestEncryptionAlgorithm)) keyAlgorithm = digestEncryptionAlgorithm;
        }

        private AlgorithmIdentifier SignatureAlgorithm()
        {
            switch (keyAlgorithm)
            {
                case "RSA": return new AlgorithmIdentifier(new DerObjectIdentifier("1.2.840.113549.1.1.1"), DerNull.Instance);
                case "SM2": return new AlgorithmIdentifier(new DerObjectIdentifier("1.2.156.10197.1.301.1"));
                case "DSA": return new AlgorithmIdentifier(new DerObjectIdentifier("1.2.840.10040.4.1"));
                case "ECDSA":
                    string[] names = { "SHA-1", "SHA-224", "SHA-256", "SHA-384", "SHA-512" };
                    string[] oids = { "1.2.840.10045.4.1", "1.2.840.10045.4.3.1", "1.2.840.10045.4.3.2", "1.2.840.10045.4.3.3", "1.2.840.10045.4.3.4" };
                    int i = Array.IndexOf(names, digestName);
                    return new AlgorithmIdentifier(new DerObjectIdentifier(i < 0 ? "1.2.840.10045.2.1" : oids[i]));
            }
            throw new ArgumentException("Unknown key algorithm: " + keyAlgorithm);
        }

        /// <summary>The detached CMS SignedData with the certificates; with a TSA client the signature
        /// value is time stamped and the token added as the unsigned attribute signatureTimeStampToken.</summary>
        public byte[] GetEncodedPKCS7(byte[] secondDigest, DateTime signingTime, ITSAClient tsaClient, byte[] ocsp, ICollection<byte[]> crlBytes, CryptoStandard sigtype)
        {
            AlgorithmIdentifier digestAlg = new AlgorithmIdentifier(new DerObjectIdentifier(DigestAlgorithms.GetAllowedDigest(digestName)));
            Asn1Set unsigned = null;
            if (tsaClient != null)
            {
                byte[] imprint = DigestUtilities.DoFinal(tsaClient.GetMessageDigest(), signatureValue);
                byte[] token = tsaClient.GetTimeStampToken(imprint);
                unsigned = new DerSet(new Attribute(new DerObjectIdentifier(ID_SIGNATURE_TIME_STAMP), new DerSet(Asn1Object.FromByteArray(token))));
            }
            // The signed attributes here leave out OCSP and CRL data and the CADES signing
            // certificate attribute, as in getAuthenticatedAttributeBytes, so ocsp, crlBytes and
            // sigtype have no effect on the output.
            SignerInfo si = new SignerInfo(new SignerIdentifier(new IssuerAndSerialNumber(signCert.IssuerDN, signCert.SerialNumber)),
                digestAlg, AuthenticatedAttributes(secondDigest, signingTime), SignatureAlgorithm(), new DerOctetString(signatureValue), unsigned);
            Asn1EncodableVector certSet = new Asn1EncodableVector();
            foreach (X509Certificate c in certs) certSet.Add(X509CertificateStructure.GetInstance(Asn1Object.FromByteArray(c.GetEncoded())));
            SignedData sd = new SignedData(new DerSet(digestAlg), new ContentInfo(new DerObjectIdentifier(ID_DATA), null),
                new DerSet(certSet), null, new DerSet(si));
            return new ContentInfo(new DerObjectIdentifier(ID_SIGNED_DATA), sd).GetEncoded(Asn1Encodable.Der);
        }

        private void ReadCms(byte[] contents)
        {
            ContentInfo ci = ContentInfo.GetInstance(new Asn1InputStream(contents).ReadObject());
            SignedData sd = SignedData.GetInstance(ci.Content);
            X509CertificateParser parser = new X509CertificateParser();
            if (sd.Certificates != null)
                foreach (Asn1Encodable c in sd.Certificates) certs.Add(parser.ReadCertificate(c.GetEncoded()));
            SignerInfo si = SignerInfo.GetInstance(sd.SignerInfos[0]);
            IssuerAndSerialNumber isn = si.SignerID.ID as IssuerAndSerialNumber ?? (si.SignerID.ID is Asn1Sequence ? IssuerAndSerialNumber.GetInstance(si.SignerID.ID) : null);
            signCert = isn == null ? null : certs.Find(c => c.SerialNumber.Equals(isn.SerialNumber.Value) && c.IssuerDN.Equivalent(isn.Name));
            if (signCert == null && certs.Count > 0) signCert = certs[0];
            digestName = signDigestName = DigestAlgorithms.GetDigest(si.DigestAlgorithm.Algorithm.Id);
            keyAlgorithm = EncryptionAlgorithms.GetAlgorithm(si.DigestEncryptionAlgorithm.Algorithm.Id);
            if (!IsKeyAlgorithm(keyAlgorithm) && signCert != null) keyAlgorithm = KeyAlgorithmOf(signCert);
            signatureValue = si.EncryptedDigest.GetOctets();
            if (si.AuthenticatedAttributes != null)
            {
                signedBytes = si.AuthenticatedAttributes.GetEncoded(Asn1Encodable.Der);
                foreach (Asn1Encodable a in si.AuthenticatedAttributes)
                {
                    Attribute attr = Attribute.GetInstance(a);
                    if (attr.AttrType.Id == ID_MESSAGE_DIGEST) expectedDigest = Asn1OctetString.GetInstance(attr.AttrValues[0]).GetOctets();
                    else if (attr.AttrType.Id == ID_SIGNING_TIME) signDate = Time.GetInstance(attr.AttrValues[0]).Date.ToLocalTime();
                }
            }
            if (si.UnauthenticatedAttributes != null)
                foreach (Asn1Encodable a in si.UnauthenticatedAttributes)
                {
                    Attribute attr = Attribute.GetInstance(a);
                    if (attr.AttrType.Id == ID_SIGNATURE_TIME_STAMP)
                        timeStampToken = new TimeStampToken(ContentInfo.GetInstance(attr.AttrValues[0]));
                }
        }

        /// <summary>Digests the signed byte ranges (offset, length pairs) of the file.</summary>
        internal void UpdateRanges(byte[] file, long[] ranges)
        {
            try
            {
                IDigest d = DigestAlgorithms.GetMessageDigest(digestName);
                for (int i = 0; i + 1 < ranges.Length; i += 2)
                {
                    if (ranges[i] < 0 || ranges[i + 1] < 0 || ranges[i] + ranges[i + 1] > file.Length) throw new ArgumentException("byte range outside the file");
                    d.BlockUpdate(file, (int)ranges[i], (int)ranges[i + 1]);
                }
                rangeDigest = DigestUtilities.DoFinal(d);
            }
            catch (Exception e)
            {
                verifyException = e.Message;
            }
        }

        internal void SetSignatureDictionaryInfo(string reason, DateTime date)
        {
            this.reason = reason;
            if (signDate == DateTime.MinValue) signDate = date;
        }

        private bool CheckSignature()
        {
            if (signCert == null || signedBytes == null || signatureValue == null) return false;
            ISigner signer;
            byte[] sig = signatureValue;
            string digest = signDigestName.Replace("-", "");
            switch (keyAlgorithm)
            {
                case "SM2":
                    signer = new SM2Signer();
                    if (sig.Length == 64 && !(sig[0] == 0x30 && sig[1] == 62))
                        sig = new DerSequence(new DerInteger(new Org.BouncyCastle.Math.BigInteger(1, sig, 0, 32)),
                            new DerInteger(new Org.BouncyCastle.Math.BigInteger(1, sig, 32, 32))).GetEncoded();
                    break;
                case "RSA": case "DSA": case "ECDSA":
                    signer = SignerUtilities.GetSigner(digest + "with" + keyAlgorithm);
                    break;
                default:
                    throw new ArgumentException("Unknown key algorithm: " + keyAlgorithm);
            }
            signer.Init(false, signCert.GetPublicKey());
            signer.BlockUpdate(signedBytes, 0, signedBytes.Length);
            return signer.VerifySignature(sig);
        }

        /// <summary>True when the digest of the signed byte ranges is the one the signature states and
        /// the signature verifies with the signing certificate's key.</summary>
        public bool Verify()
        {
            if (signatureChecked.HasValue) return signatureChecked.Value && digestMatches.Value;
            digestMatches = rangeDigest != null && expectedDigest != null && Arrays.AreEqual(rangeDigest, expectedDigest);
            try
            {
                signatureChecked = CheckSignature();
            }
            catch (Exception e)
            {
                signatureChecked = false;
                verifyException = e.Message;
            }
            return signatureChecked.Value && digestMatches.Value;
        }

        /// <summary>True when the time stamp token's imprint is the digest of the signature value.</summary>
        public bool VerifyTimestampImprint()
        {
            if (timeStampToken == null) return false;
            TimeStampTokenInfo info = timeStampToken.TimeStampInfo;
            byte[] digest = DigestUtilities.DoFinal(DigestAlgorithms.GetMessageDigest(info.MessageImprintAlgOid), signatureValue);
            return Arrays.AreEqual(digest, info.GetMessageImprintDigest());
        }

        public X509Certificate SigningCertificate { get { return signCert; } }
        public DateTime SignDate { get { return signDate; } }
        public string Reason { get { return reason; } }
        public DateTime TimeStampDate { get { return timeStampToken == null ? DateTime.MinValue : timeStampToken.TimeStampInfo.GenTime.ToLocalTime(); } }
        public TimeStampToken TimeStampToken { get { return timeStampToken; } }
        /// <summary>
        /// Gives the dashed name such as "SHA-256" from this stub's DigestAlgorithms, where
        /// iTextSharp's GetHashAlgorithm gives "SHA256".
        /// </summary>
        public string GetHashAlgorithm() { return digestName; }
    }
}
