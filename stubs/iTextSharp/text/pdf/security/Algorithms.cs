/*
 * Stand-in for iTextSharp 5 (not the real library): the digest and key algorithm names behind
 * their OIDs, and digesting a stream, on BouncyCastle.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Security;

namespace iTextSharp.text.pdf.security
{
    public enum CryptoStandard { CMS, CADES }

    public static partial class DigestAlgorithms
    {
        private static readonly Dictionary<string, string> names = new Dictionary<string, string>();
        private static readonly Dictionary<string, string> digestOids = new Dictionary<string, string>();

        static DigestAlgorithms()
        {
            Add("1.2.840.113549.2.5", "MD5", true);
            Add("1.3.14.3.2.26", "SHA-1", true);
            Add("2.16.840.1.101.3.4.2.4", "SHA-224", true);
            Add("2.16.840.1.101.3.4.2.1", "SHA-256", true);
            Add("2.16.840.1.101.3.4.2.2", "SHA-384", true);
            Add("2.16.840.1.101.3.4.2.3", "SHA-512", true);
            // signature algorithms name their digest too
            Add("1.2.840.113549.1.1.4", "MD5");
            Add("1.2.840.113549.1.1.5", "SHA-1");
            Add("1.2.840.113549.1.1.14", "SHA-224");
            Add("1.2.840.113549.1.1.11", "SHA-256");
            Add("1.2.840.113549.1.1.12", "SHA-384");
            Add("1.2.840.113549.1.1.13", "SHA-512");
            Add("1.2.840.10040.4.3", "SHA-1");
            Add("2.16.840.1.101.3.4.3.1", "SHA-224");
            Add("2.16.840.1.101.3.4.3.2", "SHA-256");
            Add("1.2.840.10045.4.1", "SHA-1");
            Add("1.2.840.10045.4.3.1", "SHA-224");
            Add("1.2.840.10045.4.3.2", "SHA-256");
            Add("1.2.840.10045.4.3.3", "SHA-384");
            Add("1.2.840.10045.4.3.4", "SHA-512");
            AddOwnDigests();
        }

        static partial void AddOwnDigests();

        private static void Add(string oid, string name, bool isDigestOid = false)
        {
            names[oid] = name;
            if (isDigestOid) digestOids[name] = oid;
        }

        private static string Canonical(string s)
        {
            return s.Replace("-", "").ToUpperInvariant();
        }

        /// <summary>The digest name ("SHA-256") for a digest or signature algorithm OID, or for a
        /// name written in any case, with or without dash; anything else comes back unchanged.</summary>
        public static string GetDigest(string oid)
        {
            if (oid == null) return null;
            string name;
            if (names.TryGetValue(oid.Trim(), out name)) return name;
            foreach (string known in digestOids.Keys)
                if (Canonical(known) == Canonical(oid.Trim())) return known;
            return oid;
        }

        /// <summary>The digest algorithm's own OID for a name or OID, or null when unknown.</summary>
        public static string GetAllowedDigest(string name)
        {
            string oid;
            return name != null && digestOids.TryGetValue(GetDigest(name), out oid) ? oid : null;
        }

        public static IDigest GetMessageDigest(string hashAlgorithm)
        {
            return DigestUtilities.GetDigest(GetDigest(hashAlgorithm));
        }

        public static byte[] Digest(Stream data, string hashAlgorithm)
        {
            IDigest d = GetMessageDigest(hashAlgorithm);
            byte[] buf = new byte[8192];
            int n;
            while ((n = data.Read(buf, 0, buf.Length)) > 0) d.BlockUpdate(buf, 0, n);
            return DigestUtilities.DoFinal(d);
        }
    }

    public static partial class EncryptionAlgorithms
    {
        private static readonly Dictionary<string, string> algorithms = new Dictionary<string, string>();

        static EncryptionAlgorithms()
        {
            foreach (string oid in new[] { "1.2.840.113549.1.1.1", "1.2.840.113549.1.1.2", "1.2.840.113549.1.1.3", "1.2.840.113549.1.1.4",
                "1.2.840.113549.1.1.5", "1.2.840.113549.1.1.11", "1.2.840.113549.1.1.12", "1.2.840.113549.1.1.13", "1.2.840.113549.1.1.14" })
                algorithms[oid] = "RSA";
            foreach (string oid in new[] { "1.2.840.10040.4.1", "1.2.840.10040.4.3", "2.16.840.1.101.3.4.3.1", "2.16.840.1.101.3.4.3.2" })
                algorithms[oid] = "DSA";
            foreach (string oid in new[] { "1.2.840.10045.2.1", "1.2.840.10045.4.1", "1.2.840.10045.4.3.1", "1.2.840.10045.4.3.2",
                "1.2.840.10045.4.3.3", "1.2.840.10045.4.3.4" })
                algorithms[oid] = "ECDSA";
            AddOwnAlgorithms();
        }

        static partial void AddOwnAlgorithms();

        /// <summary>"RSA", "DSA", "ECDSA" (or a project's own name) for a key or signature algorithm
        /// OID; an unknown OID comes back as itself.</summary>
        public static string GetAlgorithm(string oid)
        {
            string name;
            return oid != null && algorithms.TryGetValue(oid.Trim(), out name) ? name : oid;
        }
    }
}
