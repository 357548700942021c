using System.Security.Cryptography.X509Certificates;
using VnptItext.text.pdf;
using Xunit;

namespace SignPdfUtil.Tests
{
    // One class: PdfRemoteSign keeps its output in one static stream, so signing tests must not run in parallel.
    public class PdfRemoteSignTests
    {
        private static X509Certificate2 Signer()
        {
            return new X509Certificate2("data/signer.p12", "1234", X509KeyStorageFlags.Exportable);
        }

        [Fact]
        public void BytesThatAreNotAPdfGiveNull()
        {
            PdfSignatureAppearance sap;
            byte[] notPdf = System.Text.Encoding.ASCII.GetBytes("not a pdf");
            Assert.Null(PdfRemoteSign.getdigest(notPdf, out sap));
            Assert.Null(sap);
            Assert.Null(PdfRemoteSign.SignServer(notPdf, Signer(), null));
        }
    }
}
