/*
 * Stand-in for a time stamp authority (not a real TSA service): a small RFC 3161 time stamp server
 * for SetTimeStamp (TSAClientBouncyCastle). `mono TsaServer.exe <port> [user password]` listens on
 * http://127.0.0.1:<port>/ with HttpListener. At start it makes its own RSA key and a self-signed
 * certificate for time stamping; it answers each POSTed application/timestamp-query with an
 * application/timestamp-reply made by BouncyCastle's TimeStampResponseGenerator: granted, with
 * its certificate, for SHA-1 and SHA-256 imprints, rejected for other digests. Given a user and
 * password it answers 401 to requests without that basic authentication.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tsp;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Store;

public static class TsaServer
{
    /// <summary>Starts serving on a background thread; stop it with the listener's Stop.</summary>
    public static HttpListener Start(int port, string user = null, string password = null)
    {
        RsaKeyPairGenerator kpg = new RsaKeyPairGenerator();
        kpg.Init(new KeyGenerationParameters(new SecureRandom(), 2048));
        AsymmetricCipherKeyPair kp = kpg.GenerateKeyPair();
        X509V3CertificateGenerator cg = new X509V3CertificateGenerator();
        X509Name name = new X509Name("CN=Local Test TSA");
        cg.SetSerialNumber(BigInteger.ValueOf(DateTime.UtcNow.Ticks));
        cg.SetIssuerDN(name);
        cg.SetSubjectDN(name);
        cg.SetNotBefore(DateTime.UtcNow.AddDays(-1));
        cg.SetNotAfter(DateTime.UtcNow.AddYears(5));
        cg.SetPublicKey(kp.Public);
        cg.AddExtension(X509Extensions.ExtendedKeyUsage, true, new ExtendedKeyUsage(KeyPurposeID.IdKPTimeStamping));
        X509Certificate cert = cg.Generate(new Asn1SignatureFactory("SHA256WITHRSA", kp.Private));

        TimeStampTokenGenerator tokens = new TimeStampTokenGenerator(kp.Private, cert, TspAlgorithms.Sha256, "1.3.6.1.4.1.99999.1");
        tokens.SetCertificates(X509StoreFactory.Create("Certificate/Collection", new X509CollectionStoreParameters(new[] { cert })));
        TimeStampResponseGenerator responses = new TimeStampResponseGenerator(tokens, new[] { TspAlgorithms.Sha1, TspAlgorithms.Sha256 });
        string auth = user == null ? null : "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + password));

        HttpListener listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        listener.Start();
        new Thread(() => Serve(listener, responses, auth)) { IsBackground = true }.Start();
        return listener;
    }

    private static void Serve(HttpListener listener, TimeStampResponseGenerator responses, string auth)
    {
        long serial = 1;
        while (listener.IsListening)
        {
            HttpListenerContext ctx;
            try
            {
                ctx = listener.GetContext();
            }
            catch (Exception)
            {
                return;
            }
            try
            {
                if (auth != null && ctx.Request.Headers["Authorization"] != auth)
                {
                    ctx.Response.StatusCode = 401;
                    ctx.Response.AddHeader("WWW-Authenticate", "Basic realm=\"tsa\"");
                    continue;
                }
                MemoryStream body = new MemoryStream();
                ctx.Request.InputStream.CopyTo(body);
                TimeStampRequest request = new TimeStampRequest(body.ToArray());
                byte[] reply = responses.Generate(request, BigInteger.ValueOf(serial++), DateTime.UtcNow).GetEncoded();
                ctx.Response.ContentType = "application/timestamp-reply";
                ctx.Response.OutputStream.Write(reply, 0, reply.Length);
            }
            catch (Exception e)
            {
                ctx.Response.StatusCode = 400;
                Console.Error.WriteLine(e.Message);
            }
            finally
            {
                ctx.Response.Close();
            }
        }
    }

    public static int Main(string[] args)
    {
        if (args.Length < 1)
        {
            Console.Error.WriteLine("usage: mono TsaServer.exe <port> [user password]");
            return 2;
        }
        int port = int.Parse(args[0]);
        Start(port, args.Length > 2 ? args[1] : null, args.Length > 2 ? args[2] : null);
        Console.WriteLine("RFC 3161 time stamp server on http://127.0.0.1:" + port + "/");
        Thread.Sleep(Timeout.Infinite);
        return 0;
    }
}
