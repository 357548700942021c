// Signs a PDF with SignPdfUtil, in one call or the remote (two-step) way.
// Usage: Example <in.pdf> <cert.pfx> <pfx password> <out.pdf> [remote]
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using SignPdfUtil;
using VnptItext.text.pdf;

public static class Example
{
    public static int Main(string[] args)
    {
        byte[] pdf = File.ReadAllBytes(args[0]);
        var cert = new X509Certificate2(args[1], args[2]);
        byte[] signed;
        // Any fifth argument other than "remote", or none, takes the one-call path.
        if (args.Length > 4 && args[4] == "remote")
        {
            PdfSignatureAppearance sap;
            byte[] hash = PdfRemoteSign.getdigest(pdf, out sap);
            // A null digest, as for bytes that are not a PDF, skips signing and leaves signed null
            // for the failure exit below.
            signed = hash == null ? null : PdfRemoteSign.WrapSign(hash, PdfRemoteSign.SignDataPdf(hash, cert, null), cert, sap);
        }
        else
        {
            signed = PdfRemoteSign.SignServer(pdf, cert, null);
        }
        if (signed == null)
        {
            Console.Error.WriteLine("Signing failed.");
            return 1;
        }
        File.WriteAllBytes(args[3], signed);
        Console.WriteLine("Signed PDF written to " + args[3]);
        return 0;
    }
}
