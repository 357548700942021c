using System.Security.Cryptography;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Cms;

namespace SignPdfUtil
{
    // Builds a PKCS#7 SignedData around a signature made where the key is (the certificate's key or a
    // token's CSP), so the key handed to AddSigner is not used. That signature covers the content
    // itself, which verifies only with no signed attributes (RFC 5652, 5.4): the SignerInfo gets none.
    public class CmsSignedDataGenWithRsaCsp : CmsSignedDataGenerator
    {
        private Org.BouncyCastle.X509.X509Certificate signerCert;
        private AlgorithmIdentifier encryptionAlg;
        private AlgorithmIdentifier digestAlg;

        /// <summary>
        /// Only the certificate and the two OIDs are kept: key and both attribute generators are
        /// ignored. A second call replaces the first signer, and Generate needs a call before it or
        /// signerCert is null.
        /// </summary>
        public void AddSigner(RSACryptoServiceProvider key, Org.BouncyCastle.X509.X509Certificate cert, string encryptionOid, string digestOid,
            CmsAttributeTableGenerator signedAttrGen, CmsAttributeTableGenerator unsignedAttrGen)
        {
            signerCert = cert;
            // Both algorithm identifiers carry an explicit NULL parameter.
            encryptionAlg = new AlgorithmIdentifier(new DerObjectIdentifier(encryptionOid), DerNull.Instance);
            digestAlg = new AlgorithmIdentifier(new DerObjectIdentifier(digestOid), DerNull.Instance);
        }

        public CmsSignedData Generate(CmsProcessable content, byte[] signature, bool encapsulate)
        {
            // the content and the added certificates, with no signer yet
            SignedData data = SignedData.GetInstance(Generate(content, encapsulate).ContentInfo.Content);
            // The signer is named by issuer and serial, which must match a certificate added to
            // the generator for verifiers to find it.
            SignerInfo signer = new SignerInfo(new SignerIdentifier(new IssuerAndSerialNumber(signerCert.IssuerDN, signerCert.SerialNumber)),
                digestAlg, (Asn1Set)null, encryptionAlg, new DerOctetString(signature), (Asn1Set)null);
            // The digest-algorithm and signer sets are rebuilt to hold just this signer;
            // certificates and CRLs come from the base generation.
            data = new SignedData(new DerSet(digestAlg), data.EncapContentInfo, data.Certificates, data.CRLs, new DerSet(signer));
            return new CmsSignedData(content, new ContentInfo(CmsObjectIdentifiers.SignedData, data));
        }
    }
}
