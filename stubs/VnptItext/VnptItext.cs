// Stand-in for VnptItext, VNPT's build of iText, which no package registry serves: only the members
// that PdfRemoteSign calls, each handed on to iTextSharp.LGPLv2.Core (the PDF work, the TSA client)
// or to BouncyCastle (the digest).
using System;
using System.Collections.Generic;
using System.IO;
using Org.BouncyCastle.Security;
using I = iTextSharp.text.pdf;

namespace VnptItext.text.pdf
{
    public class PdfObject
    {
        internal I.PdfObject Obj;
    }

    public class PdfName : PdfObject
    {
        public static readonly PdfName ADOBE_PPKMS = new PdfName { Obj = I.PdfName.AdobePpkms };
        public static readonly PdfName ADBE_PKCS7_SHA1 = new PdfName { Obj = I.PdfName.AdbePkcs7Sha1 };
        public static readonly PdfName CONTENTS = new PdfName { Obj = I.PdfName.Contents };
    }

    public class PdfDictionary : PdfObject
    {
        public PdfDictionary()
        {
            Obj = new I.PdfDictionary();
        }

        public void Put(PdfName key, PdfObject value)
        {
            ((I.PdfDictionary)Obj).Put((I.PdfName)key.Obj, value.Obj);
        }
    }

    public class PdfSignature : PdfDictionary
    {
        public PdfSignature(PdfName filter, PdfName subFilter)
        {
            Obj = new I.PdfSignature((I.PdfName)filter.Obj, (I.PdfName)subFilter.Obj);
        }

        public PdfDate Date
        {
            set { ((I.PdfSignature)Obj).Date = (I.PdfDate)value.Obj; }
        }
    }

    public class PdfDate : PdfObject
    {
        public PdfDate(DateTime date)
        {
            Obj = new I.PdfDate(date);
        }
    }

    public class PdfString : PdfObject
    {
        public PdfString(byte[] bytes)
        {
            Obj = new I.PdfString(bytes);
        }

        public PdfString SetHexWriting(bool hexWriting)
        {
            ((I.PdfString)Obj).SetHexWriting(hexWriting);
            return this;
        }
    }

    public class AcroFields
    {
        internal I.AcroFields Fields;
    }

    public class PdfReader
    {
        internal I.PdfReader Reader;

        public PdfReader(byte[] pdfIn)
        {
            Reader = new I.PdfReader(pdfIn);
        }

        public AcroFields AcroFields
        {
            get { return new AcroFields { Fields = Reader.AcroFields }; }
        }
    }

    public class PdfStamper
    {
        public PdfSignatureAppearance SignatureAppearance { get; private set; }

        public static PdfStamper CreateSignature(PdfReader reader, Stream os, char pdfVersion, string tempFile, bool append)
        {
            var stamper = I.PdfStamper.CreateSignature(reader.Reader, os, pdfVersion, tempFile, append);
            // The wrapper keeps only the appearance and drops the iTextSharp stamper, so unlike
            // iText's PdfStamper it has no Close or other members; signing is finished through the
            // appearance's Close.
            return new PdfStamper { SignatureAppearance = new PdfSignatureAppearance { Sap = stamper.SignatureAppearance } };
        }
    }

    public class PdfSignatureAppearance
    {
        internal I.PdfSignatureAppearance Sap;

        public DateTime SignDate
        {
            get { return Sap.SignDate; }
            set { Sap.SignDate = value; }
        }

        public PdfDictionary CryptoDictionary
        {
            set { Sap.CryptoDictionary = (I.PdfDictionary)value.Obj; }
        }

        public Stream RangeStream
        {
            get { return Sap.RangeStream; }
        }

        public void PreClose(Dictionary<PdfName, int> exclusionSizes)
        {
            var sizes = new System.util.NullValueDictionary<I.PdfName, int>();
            foreach (var size in exclusionSizes)
            {
                sizes[(I.PdfName)size.Key.Obj] = size.Value;
            }
            Sap.PreClose(sizes);
        }

        public void Close(PdfDictionary update)
        {
            Sap.Close((I.PdfDictionary)update.Obj);
        }
    }

    public class PdfEncryption
    {
        public static byte[] DigestComputeHash(string algorithm, byte[] data)
        {
            return DigestUtilities.CalculateDigest(algorithm, data);
        }
    }

    public class TSAClientBouncyCastle
    {
        private readonly I.TsaClientBouncyCastle client;

        public TSAClientBouncyCastle(string url, string username, string password)
        {
            client = new I.TsaClientBouncyCastle(url, username, password);
        }

        // Asks the TSA at url for a token over a SHA-1 imprint, checks the answer against the request
        // and returns the encoded token.
        public byte[] GetTimeStampToken(byte[] imprint)
        {
            return client.GetTimeStampToken(null, imprint);
        }
    }
}
