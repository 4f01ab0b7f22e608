/*
 * Stand-in for iTextSharp 5 (not the real library): an RFC 3161 time stamp client, asking a time
 * stamp server over HTTP (POST application/timestamp-query, basic authentication when a user is
 * given), on BouncyCastle's TSP classes.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tsp;

namespace iTextSharp.text.pdf.security
{
    public interface ITSAClient
    {
        int GetTokenSizeEstimate();
        IDigest GetMessageDigest();
        byte[] GetTimeStampToken(byte[] imprint);
    }

    public partial class TSAClientBouncyCastle : ITSAClient
    {
        private readonly string url, username, password, digestAlgorithm;
        private int tokenSizeEstimate;

        public TSAClientBouncyCastle(string url, string username, string password, int tokSzEstimate, string digestAlgorithm)
        {
            this.url = url;
            this.username = username;
            this.password = password;
            this.tokenSizeEstimate = tokSzEstimate;
            this.digestAlgorithm = DigestAlgorithms.GetDigest(digestAlgorithm);
        }

        public int GetTokenSizeEstimate() { return tokenSizeEstimate; }

        public IDigest GetMessageDigest() { return DigestAlgorithms.GetMessageDigest(digestAlgorithm); }

        /// <summary>The DER time stamp token for the imprint; throws when the server cannot be
        /// reached or does not grant a token that matches the request.</summary>
        public byte[] GetTimeStampToken(byte[] imprint)
        {
            TimeStampRequestGenerator gen = new TimeStampRequestGenerator();
            gen.SetCertReq(true);
            BigInteger nonce = new BigInteger(64, new SecureRandom());
            TimeStampRequest request = gen.Generate(DigestAlgorithms.GetAllowedDigest(digestAlgorithm), imprint, nonce);
            TimeStampResponse response = new TimeStampResponse(Post(request.GetEncoded()));
            response.Validate(request);
            if (response.TimeStampToken == null)
                throw new IOException("Time stamp server refused: status " + response.Status + " " + response.GetStatusString());
            byte[] token = response.TimeStampToken.GetEncoded();
            tokenSizeEstimate = token.Length + 32;
            return token;
        }

        private byte[] Post(byte[] body)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "POST";
            request.ContentType = "application/timestamp-query";
            request.Timeout = 30000;
            if (!string.IsNullOrEmpty(username))
                request.Headers[HttpRequestHeader.Authorization] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(username + ":" + password));
            using (Stream s = request.GetRequestStream()) s.Write(body, 0, body.Length);
            // The reply body is taken as raw DER bytes, while iTextSharp also decodes a body sent
            // with Content-Transfer-Encoding base64.
            using (WebResponse response = request.GetResponse())
            using (Stream s = response.GetResponseStream())
            {
                MemoryStream ms = new MemoryStream();
                s.CopyTo(ms);
                return ms.ToArray();
            }
        }
    }
}
