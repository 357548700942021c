// Stand-in for the RFC 3161 time-stamping server (TSA) that PdfRemoteSign asks for timestamps.
// It answers time-stamp requests on the HTTP prefix given on its command line with real tokens
// over each request's imprint, signed with a self-signed TSA certificate that it makes at start.
using System;
using System.Net;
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
    public static void Main(string[] args)
    {
        Start(args[0]);
        Console.WriteLine("TSA listening on " + args[0]);
        Thread.Sleep(Timeout.Infinite);
    }

    // Starts answering on prefix (such as http://127.0.0.1:8318/tsa/) and returns.
    public static void Start(string prefix)
    {
        // Each start makes a fresh RSA key and a self-signed certificate that chains to no CA, so
        // a token verifies only against the certificate it carries.
        var keys = new RsaKeyPairGenerator();
        keys.Init(new KeyGenerationParameters(new SecureRandom(), 2048));
        AsymmetricCipherKeyPair key = keys.GenerateKeyPair();
        var name = new X509Name("CN=SignPdfUtil test TSA");
        var certGen = new X509V3CertificateGenerator();
        certGen.SetSerialNumber(BigInteger.One);
        certGen.SetIssuerDN(name);
        certGen.SetSubjectDN(name);
        certGen.SetNotBefore(DateTime.UtcNow.AddDays(-1));
        certGen.SetNotAfter(DateTime.UtcNow.AddYears(1));
        certGen.SetPublicKey(key.Public);
        certGen.AddExtension(X509Extensions.ExtendedKeyUsage, true, new ExtendedKeyUsage(KeyPurposeID.IdKPTimeStamping));
        X509Certificate cert = certGen.Generate(new Asn1SignatureFactory("SHA256WithRSA", key.Private));

        var tokens = new TimeStampTokenGenerator(key.Private, cert, TspAlgorithms.Sha256, "1.2.3.4");
        tokens.SetCertificates(X509StoreFactory.Create("Certificate/Collection",
            new X509CollectionStoreParameters(new[] { cert })));
        var responses = new TimeStampResponseGenerator(tokens, TspAlgorithms.Allowed);

        var listener = new HttpListener();
        listener.Prefixes.Add(prefix);
        listener.Start();
        long serial = 0;
        new Thread(() =>
        {
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                try
                {
                    var request = new TimeStampRequest(context.Request.InputStream);
                    byte[] reply = responses.Generate(request, BigInteger.ValueOf(++serial), DateTime.UtcNow).GetEncoded();
                    context.Response.ContentType = "application/timestamp-reply";
                    context.Response.OutputStream.Write(reply, 0, reply.Length);
                }
                catch (Exception)
                {
                    context.Response.StatusCode = 400;
                }
                context.Response.Close();
            }
        }) { IsBackground = true }.Start();
    }
}
