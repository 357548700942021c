/*
 * Signs a PDF in two stages around an RSA key that may sit outside this process. getdigest opens
 * the PDF for an appended signature, reserves a fixed-size Contents placeholder, and returns the
 * SHA-1 hash of the signed byte ranges together with the PdfSignatureAppearance. The caller then
 * signs that hash. WrapSign wraps the hash and signature into a CMS structure that carries a
 * signing-certificate attribute and a timestamp from a timestamp authority, then writes it into
 * the placeholder. The outputs table links the two stages, so WrapSign must receive the same
 * appearance object that getdigest returned. SignServer runs both stages in one call with a key
 * from the certificate.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using VnptItext.text;
using VnptItext.text.pdf;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Store;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Security;
using SignPdfUtil.Properties;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Asn1.Ess;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Tsp;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.Nist;
using System.Security.Cryptography;
using AttributeTable = Org.BouncyCastle.Asn1.Cms.AttributeTable;

namespace SignPdfUtil
{
    public class PdfRemoteSign
    {

        /// <summary>
        /// Number of bytes reserved for the encoded CMS blob. PreClose reserves twice this plus two
        /// characters, because the bytes are written as hex between angle brackets: 15000 bytes
        /// become 30002 characters.
        /// </summary>
        private const int csize = 15000;

        // calculate the hash of data to be signed  
        public static byte[] getdigest(byte[] data, out PdfSignatureAppearance sap)
        {
            // Any exception here, including one from an unreadable PDF in the PdfReader
            // constructor, reaches the outer catch, which sets sap to null and returns null.
            try
            {
                PdfReader reader = new PdfReader(data);
                AcroFields fields = reader.AcroFields;

                PdfStamper stamper;
                try
                {
                    MemoryStream memory = new MemoryStream();
                    // The final true argument opens the stamper in append mode, so the signature
                    // is added as an incremental update after the unchanged original bytes.
                    stamper = PdfStamper.CreateSignature(reader,memory, '\0', null, true);
                    sap = stamper.SignatureAppearance;
                    // The stream is registered under sap so that the later WrapSign call can
                    // retrieve the finished PDF. Because the table is a ConditionalWeakTable, the
                    // entry does not keep sap alive.
                    outputs.Add(sap, memory);
                }
                catch (Exception)
                {
                    sap = null;
                    return null;
                }


                // The same timestamp is used for the appearance and for the dictionary's date, so
                // the two always agree.
                sap.SignDate = DateTime.Now;

                // add pkcs7 signature filter
                PdfSignature dic = new PdfSignature(PdfName.ADOBE_PPKMS, PdfName.ADBE_PKCS7_SHA1);
                dic.Date = new PdfDate(sap.SignDate);
                sap.CryptoDictionary = dic;

                // preclose
                Dictionary<PdfName, int> exc = new Dictionary<PdfName, int>();
                exc[PdfName.CONTENTS] = csize * 2 + 2;
                // After PreClose, the Contents value is a fixed-width gap, so the range stream
                // hashed below covers every byte of the output except that gap.
                sap.PreClose(exc);

                HashAlgorithm sha = new SHA1CryptoServiceProvider();
                Stream s = sap.RangeStream;
                int read = 0;
                byte[] buff = new byte[8192];
                while ((read = s.Read(buff, 0, buff.Length)) > 0)
                {
                    sha.TransformBlock(buff, 0, read, buff, 0);
                }
                // A zero-length final block finishes the hash after the loop has fed all the
                // bytes.
                sha.TransformFinalBlock(buff, 0, 0);
                byte[] hash = sha.Hash;
                s.Close();
                return hash;
            }
            catch (Exception)
            {
            }
            sap = null;
            return null;
        }

        // the output stream of each prepared signature, until its WrapSign
        private static ConditionalWeakTable<PdfSignatureAppearance, MemoryStream> outputs = new ConditionalWeakTable<PdfSignatureAppearance, MemoryStream>();
        //add pk7 to PDF

        public static byte[] WrapSign(byte[] hashdata, byte[] signeddata, X509Certificate2 cert, PdfSignatureAppearance sap)
        {
            // The CMS blob is built from the detached hash and the external signature, then placed
            // into the PDF.
            var pkcs7 = CreatePKCS7Data(hashdata, signeddata, cert);
            return WrapSign(pkcs7, sap);
        }

        private static byte[] WrapSign(byte[] pkcs7, PdfSignatureAppearance sap)
        {
            MemoryStream memory = null;
            try
            {
                // When sap was never registered, memory stays null and the later ToArray call
                // throws. The catch then returns null and the finally block does nothing.
                outputs.TryGetValue(sap, out memory);
                byte[] outc = new byte[csize];
                PdfDictionary dic2 = new PdfDictionary();
                // A pkcs7 longer than csize makes Array.Copy throw, which leads to a null result.
                // Shorter blobs leave zero padding after them inside the reserved space.
                Array.Copy(pkcs7, 0, outc, 0, pkcs7.Length);
                dic2.Put(PdfName.CONTENTS, new PdfString(outc).SetHexWriting(true));
                sap.Close(dic2);
                return memory.ToArray();
            }
            catch (Exception)
            {
            }
            finally
            {
                // The registration and the stream are released whether signing succeeded or
                // failed, so each appearance can be wrapped only once.
                if (memory != null)
                {
                    outputs.Remove(sap);
                    memory.Close();
                    memory.Dispose();
                }
            }
            return null;
        }

        public static byte[] SignDataPdf(byte[] hash, X509Certificate2 cert, string passToken)
        {
            // With no token password, the key is taken directly from the certificate. Note that
            // SignData hashes its input with SHA-1 before signing, so the result covers SHA-1 of
            // the given hash.
            if (passToken == null)
            {
                RSACryptoServiceProvider csp = (RSACryptoServiceProvider)cert.PrivateKey;
                return csp.SignData(hash, "SHA1");
            }
            else
            {
                return GetSignData(hash, cert, passToken);
            }
        }

        public static byte[] SignServer(byte[] data, X509Certificate2 card, string keypassword)
        {
            try
            {
                PdfSignatureAppearance sap = null;
                byte[] sh;
                // If getdigest fails, hashdata and sap are null, and the resulting exception is
                // absorbed by the catch, which returns null.
                byte[] hashdata = getdigest(data, out sap);
                RSACryptoServiceProvider csp;
                if (keypassword == null)
                {
                    csp = (RSACryptoServiceProvider)card.PrivateKey;
                    sh = csp.SignData(hashdata, "SHA1");
                }
                else
                {
                    sh = GetSignData(hashdata, card, keypassword);
                }
                return WrapSign(hashdata, sh, card, sap);
            }
            catch (Exception)
            {
            }
            return null;

        }

        #region CreatePKCS7Data

        static private byte[] CreatePKCS7Data(byte[] inbyte, byte[] signedbyte, X509Certificate2 signerCert)
        {
            #region thuc hien bam du lieu
            RSACryptoServiceProvider key = new RSACryptoServiceProvider();
            Org.BouncyCastle.X509.X509Certificate cert = DotNetUtilities.FromX509Certificate(signerCert);
            // Generate receives the signature that was already computed externally as signedbyte,
            // together with the hashed content.
            CmsSignedDataGenWithRsaCsp gen = new CmsSignedDataGenWithRsaCsp();
            // Adds a signed attribute that binds the SHA-256 of the signer certificate into the
            // signature.
            var signed = HashCertificato(signerCert);
            CmsAttributeTableGenerator attributeTable = new DefaultSignedAttributeTableGenerator(signed);
            gen.AddSigner(key, cert, CmsSignedDataGenerator.EncryptionRsa, CmsSignedDataGenerator.DigestSha1, attributeTable, null);
            ArrayList certList = new ArrayList();
            certList.Add(cert);
            X509CollectionStoreParameters collection = new X509CollectionStoreParameters(certList);
            IX509Store x509Certs = X509StoreFactory.Create("CERTIFICATE/COLLECTION", collection);
            gen.AddCertificates(x509Certs);
            CmsProcessableByteArray msg = new CmsProcessableByteArray(inbyte);
            CmsSignedData signedDataLocal = gen.Generate(msg, signedbyte, true);
            SignerInformationStore signerInfos = signedDataLocal.GetSignerInfos();
            SignerInformation signerInformation = null;
            // Only one signer is added, so after the loop signerInformation holds that signer. If
            // there were none, GetSignature would throw on null.
            foreach (SignerInformation signer in signerInfos.GetSigners())
            {
                signerInformation = signer;
            }
            byte[] mydata = signerInformation.GetSignature();
            #endregion

            // The timestamp covers the signer's signature value and is attached as an unsigned
            // attribute. Attaching it this way leaves the signed part unchanged.
            Asn1EncodableVector vector2 = GetTimestamp(mydata);
            signerInformation = SignerInformation.ReplaceUnsignedAttributes(signerInformation, new AttributeTable(vector2));
            System.Collections.IList signers2 = new System.Collections.ArrayList();
            signers2.Add(signerInformation);
            // Signer information objects are immutable, so the signed data is rebuilt with the
            // replacement signer.
            signedDataLocal = CmsSignedData.ReplaceSigners(signedDataLocal, new SignerInformationStore(signers2));
            return signedDataLocal.GetEncoded();
        }

        #endregion

        #region GetSignData

        static private byte[] GetSignData(byte[] inbyte, X509Certificate2 signerCert, string keypassword)
        {
            try
            {
                // Reopens the certificate's key container by provider, type, container name and
                // key number, so that a password can be supplied.
                CspKeyContainerInfo container = ((RSACryptoServiceProvider)signerCert.PrivateKey).CspKeyContainerInfo;
                CspParameters csp = new CspParameters();
                csp.ProviderName = container.ProviderName;
                csp.ProviderType = container.ProviderType;
                csp.KeyContainerName = container.KeyContainerName;
                csp.KeyNumber = (int)container.KeyNumber;
                // NoPrompt keeps the provider from showing a dialog. The password set below
                // replaces that interaction.
                csp.Flags = CspProviderFlags.NoPrompt;
                if (keypassword != null)
                {
                    var sspassword = new System.Security.SecureString();
                    foreach (var c in keypassword.ToCharArray())
                    {
                        sspassword.AppendChar(c);
                    }

                    csp.KeyPassword = sspassword;
                }
                RSACryptoServiceProvider myrsa = new RSACryptoServiceProvider(csp);
                return myrsa.SignData(inbyte, "SHA1");
            }
            catch (Exception ex)
            {
                // Any failure, such as a wrong password or a key that is not an RSA provider key,
                // produces null instead of an exception.
                return null;
            }
        }

        #endregion

        static AttributeTable HashCertificato(X509Certificate2 certificate)
        {
            #region Calculate allHash
            var sha256Hasher = new SHA256Managed();
            // Hashes the DER encoding of the certificate with SHA-256 and wraps it in a
            // SigningCertificateV2 attribute with a single ESSCertIDv2 entry.
            byte[] hashValue = sha256Hasher.ComputeHash(certificate.RawData);
            EssCertIDv2 essCertIDv2 = new EssCertIDv2(new Org.BouncyCastle.Asn1.X509.AlgorithmIdentifier(NistObjectIdentifiers.IdSha256), hashValue);
            SigningCertificateV2 signingv2 = new SigningCertificateV2(new EssCertIDv2[] { essCertIDv2 });

            Org.BouncyCastle.Asn1.Cms.Attribute hashCertificate =
                new Org.BouncyCastle.Asn1.Cms.Attribute(PkcsObjectIdentifiers.IdAASigningCertificateV2, new DerSet(signingv2));
            //Build the hash certificato attribute
            AttributeTable signedCertificato = new AttributeTable(new Asn1EncodableVector(hashCertificate));

            #endregion
            return signedCertificato;
        }


        #region read a stream into a byte Array
        private static byte[] ReadFully(Stream stream)
        {
            // The stream must be seekable because it is rewound and its Length is read. A
            // zero-length stream yields a zero-size buffer, so the first Read returns 0 and the
            // result is an empty array.
            stream.Seek(0, SeekOrigin.Begin);
            byte[] buffer = new byte[stream.Length];
            byte[] rt;
            using (MemoryStream ms = new MemoryStream())
            {
                while (true)
                {
                    int read = stream.Read(buffer, 0, buffer.Length);
                    if (read <= 0)
                    {
                        rt = ms.ToArray();
                        break;
                    }
                    ms.Write(buffer, 0, read);
                }
            }
            return rt;
        }
        #endregion

        #region GetCertificateBySerial
        private static X509Certificate2 GetCertificateBySerial(string serial)
        {
            // This constructor opens the personal store of the local machine.
            X509Store mystore = new X509Store(StoreLocation.LocalMachine);
            mystore.Open(OpenFlags.ReadOnly);
            foreach (X509Certificate2 me in mystore.Certificates)
            {
                // The comparison ignores case, so the serial must use the same hex digits as
                // GetSerialNumberString, with no separators. A null serial throws.
                if (me.GetSerialNumberString().ToUpper() == serial.ToUpper())
                {
                    return me;
                }
            }
            return null;
        }
        #endregion

        #region GetTimestamp

        static private Asn1EncodableVector GetTimestamp(byte[] signature)
        {
            #region Custom
            string tsaURL = Settings.Default.TsaUrl;
            // The TSA is sent the SHA-1 of the signature value, not of the document.
            var digest = VnptItext.text.pdf.PdfEncryption.DigestComputeHash("SHA1", signature);

            TSAClientBouncyCastle tsc = new TSAClientBouncyCastle(tsaURL, null, null);
            DerObjectIdentifier id = PkcsObjectIdentifiers.IdAASignatureTimeStampToken;
            // The token returned by the TSA is parsed as one ASN.1 sequence. A response that is
            // not a sequence makes the cast throw.
            Asn1InputStream ins = new Asn1InputStream(new MemoryStream(tsc.GetTimeStampToken(digest)));
            Asn1Sequence seq;
            Asn1EncodableVector attribute = new Asn1EncodableVector();
            attribute.Add(id);
            Asn1EncodableVector values = new Asn1EncodableVector();
            seq = (Asn1Sequence)ins.ReadObject();
            values.Add(seq);
            attribute.Add(new DerSet(values));
            Asn1EncodableVector unauthAtt = new Asn1EncodableVector();
            // The result holds a single attribute, the SEQUENCE of the signature-timestamp OID and
            // a SET containing the token, ready to be used as an AttributeTable.
            unauthAtt.Add(new DerSequence(attribute));
            return unauthAtt;
            #endregion

        }

        #endregion


    }
}
