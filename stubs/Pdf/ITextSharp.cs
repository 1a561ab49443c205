/* Stand-in for the iTextSharp 5 members that RALRAREX's PdfHelper.SignPdf calls (iTextSharp is not
   served). The signature is made for real by PdfSignEngine: PDFsharp places the visible field and
   BouncyCastle builds the detached CMS with the key from the PKCS#12 store. */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using PdfStandIn;

namespace iTextSharp.text
{
    /// <summary>Corners in PDF user units: lower-left (llx, lly) and upper-right (urx, ury).</summary>
    public class Rectangle
    {
        public Rectangle(float llx, float lly, float urx, float ury)
        {
            Left = Math.Min(llx, urx); Bottom = Math.Min(lly, ury);
            Right = Math.Max(llx, urx); Top = Math.Max(lly, ury);
        }
        public float Left { get; }
        public float Bottom { get; }
        public float Right { get; }
        public float Top { get; }
    }

    public class Image
    {
        internal byte[] Data { get; private set; }
        public static Image GetInstance(byte[] imgb) => new Image { Data = imgb };
    }
}

namespace iTextSharp.text.pdf
{
    using iTextSharp.text;

    public class PdfReader
    {
        internal readonly byte[] Bytes;
        public PdfReader(Stream isp)
        {
            var ms = new MemoryStream();
            isp.CopyTo(ms);
            Bytes = ms.ToArray();
        }

        /// <summary>Nothing to release: the source was copied into memory when the reader was made.</summary>
        public void Close() { }
    }

    public class PdfWriter
    {
        public bool CloseStream { get; set; } = true;
    }

    public class PdfStamper
    {
        internal PdfReader Reader;
        internal Stream Output;
        internal bool Written;
        public PdfWriter Writer { get; } = new PdfWriter();
        public PdfSignatureAppearance SignatureAppearance { get; private set; }

        /// <summary>Only what SignPdf passes is kept: the source, the output and the appearance.</summary>
        public static PdfStamper CreateSignature(PdfReader reader, Stream os, char pdfVersion, string tempFile, bool append)
        {
            var stamper = new PdfStamper { Reader = reader, Output = os };
            stamper.SignatureAppearance = new PdfSignatureAppearance(stamper);
            return stamper;
        }

        /// <summary>Writes the source unchanged when nothing was signed, then closes the output unless told not to.</summary>
        public void Close()
        {
            if (!Written)
            {
                Output.Write(Reader.Bytes, 0, Reader.Bytes.Length);
                Written = true;
            }
            if (Writer.CloseStream) Output.Dispose();
        }
    }

    public class PdfSignatureAppearance
    {
        public enum RenderingMode { DESCRIPTION, NAME_AND_DESCRIPTION, GRAPHIC_AND_DESCRIPTION, GRAPHIC }

        internal readonly PdfStamper Stamper;
        internal Rectangle Rect;
        internal int Page = 1;
        internal string FieldName;

        internal PdfSignatureAppearance(PdfStamper stamper) { Stamper = stamper; }

        public RenderingMode SignatureRenderingMode { get; set; } = RenderingMode.DESCRIPTION;
        public Image SignatureGraphic { get; set; }
        public bool Acro6Layers { get; set; }
        public string Layer4Text { get; set; }

        public void SetVisibleSignature(Rectangle pageRect, int page, string fieldName)
        {
            Rect = pageRect; Page = page; FieldName = fieldName;
        }
    }
}

namespace iTextSharp.text.pdf.security
{
    public interface IExternalSignature
    {
        string GetHashAlgorithm();
        string GetEncryptionAlgorithm();
        byte[] Sign(byte[] message);
    }

    public interface ICrlClient { }
    public interface IOcspClient { }
    public interface ITSAClient { }

    public enum CryptoStandard { CMS, CADES }

    public class PrivateKeySignature : IExternalSignature
    {
        private readonly ICipherParameters _pk;
        private readonly string _hashAlgorithm;
        public PrivateKeySignature(ICipherParameters pk, string hashAlgorithm)
        {
            _pk = pk;
            _hashAlgorithm = hashAlgorithm;
        }
        public string GetHashAlgorithm() => _hashAlgorithm;
        /// <summary>
        /// This stub always reports RSA, whatever the key. iTextSharp's PrivateKeySignature takes
        /// the algorithm from the key type and gives DSA or ECDSA for those keys, so the name Sign
        /// builds, such as SHA256withRSA, matches only RSA keys here.
        /// </summary>
        public string GetEncryptionAlgorithm() => "RSA";
        public byte[] Sign(byte[] message)
        {
            ISigner signer = SignerUtilities.GetSigner(_hashAlgorithm.Replace("-", "") + "with" + GetEncryptionAlgorithm());
            signer.Init(true, _pk);
            signer.BlockUpdate(message, 0, message.Length);
            return signer.GenerateSignature();
        }
    }

    public static class MakeSignature
    {
        /// <summary>Signs into the stamper's output; the graphic is shown only in GRAPHIC mode.</summary>
        public static void SignDetached(PdfSignatureAppearance sap, IExternalSignature externalSignature, ICollection<X509Certificate> chain,
            ICollection<ICrlClient> crlList, IOcspClient ocspClient, ITSAClient tsaClient, int estimatedSize, CryptoStandard sigtype)
        {
            // Here crlList, ocspClient and tsaClient are ignored, so no revocation data or
            // time-stamp goes into the signature. iTextSharp embeds what those clients return.
            var r = sap.Rect;
            var job = new SignJob
            {
                FieldName = sap.FieldName,
                PageNumber = sap.Page,
                X = r.Left, Y = r.Bottom, Width = r.Right - r.Left, Height = r.Top - r.Bottom,
                Image = sap.SignatureRenderingMode == PdfSignatureAppearance.RenderingMode.GRAPHIC ? sap.SignatureGraphic?.Data : null,
                Chain = chain.ToList(),
                SignatureAlgorithm = externalSignature.GetHashAlgorithm().Replace("-", "") + "with" + externalSignature.GetEncryptionAlgorithm(),
                SignData = externalSignature.Sign,
                Cades = sigtype == CryptoStandard.CADES
            };
            if (estimatedSize > 0) job.Reserve = estimatedSize;
            PdfSignEngine.Sign(sap.Stamper.Reader.Bytes, sap.Stamper.Output, job);
            sap.Stamper.Written = true;
        }
    }
}
