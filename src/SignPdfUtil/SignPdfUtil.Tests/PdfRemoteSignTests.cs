/*
 * Runs PdfRemoteSign's one-call signing, the two-step getdigest, SignDataPdf and WrapSign path,
 * and key-container signing opened with a PIN. The static constructor starts an in-process TSA and
 * sets TsaUrl first. AssertSigned finds the last ByteRange, decodes the CMS from its gap and
 * checks the certificate, signature, digest and timestamp.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Tsp;
using Org.BouncyCastle.Utilities.Encoders;
using VnptItext.text.pdf;
using Xunit;

namespace SignPdfUtil.Tests
{
    public class PdfRemoteSignTests
    {
        private static readonly byte[] Pdf = File.ReadAllBytes("data/test.pdf");

        static PdfRemoteSignTests()
        {
            const string tsaUrl = "http://127.0.0.1:8319/tsa/";
            // Every test shares this fixed port; if it is taken, HttpListener.Start throws and the
            // type initializer fails.
            TsaServer.Start(tsaUrl);
            // Mono reads settings from the entry assembly's .config, which a test host has not: set it here.
            var settings = typeof(PdfRemoteSign).Assembly.GetType("SignPdfUtil.Properties.Settings").GetProperty("Default").GetValue(null);
            ((System.Configuration.SettingsBase)settings)["TsaUrl"] = tsaUrl;
        }

        private static X509Certificate2 Signer()
        {
            return new X509Certificate2("data/signer.p12", "1234", X509KeyStorageFlags.Exportable);
        }

        // The checks of a signed PDF that every signing test shares.
        private static void AssertSigned(byte[] signed, X509Certificate2 cert)
        {
            // Signing must keep the input as an untouched prefix and only add bytes after it.
            Assert.Equal(Pdf, signed.Take(Pdf.Length));
            // ISO-8859-1 maps each byte to one char, so string offsets equal byte offsets for the
            // Substring below.
            string text = Encoding.GetEncoding(28591).GetString(signed);
            // The last ByteRange belongs to the newest signature, and its four numbers are the
            // start and length of each covered part: for example, [0 100 300 50] covers bytes 0-99
            // and 300-349 of a 350-byte file.
            int[] range = Regex.Matches(text, @"/ByteRange\s*\[([\d\s]+)\]").Cast<Match>().Last().Groups[1].Value
                .Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToArray();
            Assert.Equal(signed.Length, range[2] + range[3]);
            byte[] covered = signed.Skip(range[0]).Take(range[1]).Concat(signed.Skip(range[2]).Take(range[3])).ToArray();
            // The uncovered gap is the hex Contents string with its angle brackets; starting one
            // past range[1] and taking two fewer chars drops both, giving offsets 101-298 for the
            // example above.
            var cms = new CmsSignedData(Hex.Decode(text.Substring(range[1] + 1, range[2] - range[1] - 2)));
            SignerInformation signer = cms.GetSignerInfos().GetSigners().Cast<SignerInformation>().Single();
            var carried = cms.GetCertificates("Collection").GetMatches(signer.SignerID).Cast<Org.BouncyCastle.X509.X509Certificate>().Single();
            Assert.Equal(cert.RawData, carried.GetEncoded());
            Assert.True(signer.Verify(carried));
            // The encapsulated content is the SHA-1 of the covered bytes, so the signature is over
            // that digest rather than over the PDF bytes.
            Assert.Equal(SHA1.Create().ComputeHash(covered), (byte[])cms.SignedContent.GetContent());
            var stamp = signer.UnsignedAttributes[PkcsObjectIdentifiers.IdAASignatureTimeStampToken].AttrValues[0];
            var token = new TimeStampToken(new CmsSignedData(stamp.GetEncoded()));
            // The timestamp must be over the SHA-1 of the signature value.
            Assert.Equal(SHA1.Create().ComputeHash(signer.GetSignature()), token.TimeStampInfo.GetMessageImprintDigest());
        }

        [Fact]
        public void SignServerSignsWithTheCertificatesKey()
        {
            X509Certificate2 cert = Signer();
            AssertSigned(PdfRemoteSign.SignServer(Pdf, cert, null), cert);
        }

        [Fact]
        public void RemoteSigningSignsTheDigestWhereTheKeyIs()
        {
            X509Certificate2 cert = Signer();
            PdfSignatureAppearance sap;
            byte[] hash = PdfRemoteSign.getdigest(Pdf, out sap);
            Assert.Equal(20, hash.Length);
            Assert.NotNull(sap);
            byte[] signature = PdfRemoteSign.SignDataPdf(hash, cert, null);
            // A second document prepared before the first is wrapped keeps its own output.
            PdfSignatureAppearance sap2;
            byte[] hash2 = PdfRemoteSign.getdigest(Pdf, out sap2);
            AssertSigned(PdfRemoteSign.WrapSign(hash, signature, cert, sap), cert);
            AssertSigned(PdfRemoteSign.WrapSign(hash2, PdfRemoteSign.SignDataPdf(hash2, cert, null), cert, sap2), cert);
        }

        [Fact]
        public void TokenSigningOpensTheKeyContainerWithThePin()
        {
            X509Certificate2 cert = Signer();
            // The token's stand-in: a persisted Mono key container that holds the certificate's key.
            var container = new RSACryptoServiceProvider(new CspParameters { KeyContainerName = "SignPdfUtil.Tests token" });
            try
            {
                container.ImportParameters(((RSA)cert.PrivateKey).ExportParameters(true));
                container.PersistKeyInCsp = true;
                X509Certificate2 onToken = Signer();
                // Reflection makes onToken's PrivateKey return the container; the field name is
                // the runtime's, and where it differs GetField gives null and SetValue throws.
                typeof(X509Certificate2).GetField("lazyPrivateKey", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(onToken, container);
                AssertSigned(PdfRemoteSign.SignServer(Pdf, onToken, "1234"), cert);
            }
            finally
            {
                container.PersistKeyInCsp = false;
                // Turning off persistence before Clear removes the key from the container store,
                // so runs leave no key behind.
                container.Clear();
            }
        }

        [Fact]
        public void BytesThatAreNotAPdfGiveNull()
        {
            PdfSignatureAppearance sap;
            byte[] notPdf = Encoding.ASCII.GetBytes("not a pdf");
            Assert.Null(PdfRemoteSign.getdigest(notPdf, out sap));
            Assert.Null(sap);
            Assert.Null(PdfRemoteSign.SignServer(notPdf, Signer(), null));
        }
    }
}
