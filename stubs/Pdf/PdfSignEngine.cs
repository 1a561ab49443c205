/* Stand-in support shared by the iText 7 and iTextSharp 5 stand-ins (neither is served): signs a PDF
   with PDFsharp's DigitalSignatureHandler (a visible signature field on the chosen page and rectangle,
   with an optional image stretched over it) and builds the detached CMS/CAdES SignedData around an
   external signature with BouncyCastle, adding an RFC 3161 time-stamp token when one is given. */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Ess;
using Org.BouncyCastle.Asn1.Nist;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Operators;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities.Collections;
using PdfSharp.Drawing;
using PdfSharp.Pdf.Annotations;
using PdfSharp.Pdf.IO;
using PdfSharp.Pdf.Signatures;
using BcCert = Org.BouncyCastle.X509.X509Certificate;
using CmsAttribute = Org.BouncyCastle.Asn1.Cms.Attribute;
using CmsAttributeTable = Org.BouncyCastle.Asn1.Cms.AttributeTable;

namespace PdfStandIn
{
    /// <summary>What one signature needs: where the field goes, what it shows, and how the CMS is made.</summary>
    internal sealed class SignJob
    {
        public string FieldName;
        public int PageNumber = 1;
        /// <summary>Lower-left corner, width and height in PDF user units.</summary>
        public double X, Y, Width = 100, Height = 100;
        public byte[] Image;
        public IList<BcCert> Chain;
        public string SignatureAlgorithm = "SHA256withRSA";
        public Func<byte[], byte[]> SignData;
        public bool Cades;
        /// <summary>Takes the signature value and returns a time-stamp token, or null for none.</summary>
        public Func<byte[], byte[]> TimeStamp;
        public int Reserve = 8192;
    }

    internal static class PdfSignEngine
    {
        public static void Sign(byte[] pdf, Stream dest, SignJob job)
        {
            var doc = PdfReader.Open(new MemoryStream(pdf), PdfDocumentOpenMode.Modify);
            var options = new DigitalSignatureOptions
            {
                PageIndex = job.PageNumber - 1,
                Rectangle = new XRect(job.X, job.Y, job.Width, job.Height),
                AppearanceHandler = new ImageAppearance(job.Image)
            };
            DigitalSignatureHandler.ForDocument(doc, new CmsSigner(job), options);
            var output = new FieldNamingStream(dest, job.FieldName);
            doc.Save(output, false);
        }

        public static byte[] BuildCms(Stream content, SignJob job)
        {
            var gen = new CmsSignedDataGenerator();
            var builder = new SignerInfoGeneratorBuilder();
            if (job.Cades)
            {
                // CAdES: the signed attributes name the signing certificate by its SHA-256 hash.
                var certId = new EssCertIDv2(DigestUtilities.CalculateDigest("SHA-256", job.Chain[0].GetEncoded()));
                var attr = new CmsAttribute(PkcsObjectIdentifiers.IdAASigningCertificateV2,
                    new DerSet(new SigningCertificateV2(new[] { certId })));
                builder.WithSignedAttributeGenerator(new DefaultSignedAttributeTableGenerator(new CmsAttributeTable(new Asn1EncodableVector(attr))));
            }
            gen.AddSignerInfoGenerator(builder.Build(new ExternalSignatureFactory(job.SignatureAlgorithm, job.SignData), job.Chain[0]));
            gen.AddCertificates(CollectionUtilities.CreateStore(job.Chain));
            CmsSignedData data = gen.Generate(new CmsProcessableInputStream(content), false);

            if (job.TimeStamp != null)
            {
                SignerInformation signer = data.GetSignerInfos().GetSigners().First();
                byte[] token = job.TimeStamp(signer.GetSignature());
                if (token != null)
                {
                    var tsAttr = new CmsAttribute(PkcsObjectIdentifiers.IdAASignatureTimeStampToken,
                        new DerSet(Asn1Object.FromByteArray(token)));
                    signer = SignerInformation.ReplaceUnsignedAttributes(signer, new CmsAttributeTable(new Asn1EncodableVector(tsAttr)));
                    data = CmsSignedData.ReplaceSigners(data, new SignerInformationStore(signer));
                }
            }
            return data.GetEncoded(Asn1Encodable.Der);
        }

        private sealed class CmsSigner : IDigitalSigner
        {
            private readonly SignJob _job;
            public CmsSigner(SignJob job) { _job = job; }
            public string CertificateName => _job.Chain[0].SubjectDN.ToString();
            public Task<int> GetSignatureSizeAsync() => Task.FromResult(_job.Reserve);
            public Task<byte[]> GetSignatureAsync(Stream stream)
            {
                stream.Position = 0;
                return Task.FromResult(BuildCms(stream, _job));
            }
        }

        /// <summary>Draws the image, when there is one, stretched over the whole field.</summary>
        private sealed class ImageAppearance : IAnnotationAppearanceHandler
        {
            private readonly byte[] _image;
            public ImageAppearance(byte[] image) { _image = image; }
            public void DrawAppearance(XGraphics gfx, XRect rect)
            {
                if (_image == null) return;
                using (var img = XImage.FromStream(new MemoryStream(_image)))
                    gfx.DrawImage(img, new XRect(0, 0, rect.Width, rect.Height));
            }
        }

        /// <summary>
        /// PDFsharp always names its field "Signature1": this stream writes the requested name in its
        /// place as the document is saved. Offsets follow the bytes really written, so the cross
        /// reference table and the signed byte range stay right.
        /// </summary>
        private sealed class FieldNamingStream : Stream
        {
            private static readonly byte[] DefaultName = Encoding.ASCII.GetBytes("(Signature1)");
            private readonly Stream _inner;
            private readonly byte[] _name;
            public FieldNamingStream(Stream inner, string name)
            {
                _inner = inner;
                _name = string.IsNullOrEmpty(name) ? null : Encoding.ASCII.GetBytes("(" + name + ")");
            }
            public override void Write(byte[] buffer, int offset, int count)
            {
                if (_name != null && count == DefaultName.Length && buffer.Skip(offset).Take(count).SequenceEqual(DefaultName))
                    _inner.Write(_name, 0, _name.Length);
                else
                    _inner.Write(buffer, offset, count);
            }
            public override bool CanRead => _inner.CanRead;
            public override bool CanSeek => _inner.CanSeek;
            public override bool CanWrite => true;
            public override long Length => _inner.Length;
            public override long Position { get => _inner.Position; set => _inner.Position = value; }
            public override void Flush() => _inner.Flush();
            public override int Read(byte[] buffer, int offset, int count) => _inner.Read(buffer, offset, count);
            public override long Seek(long offset, SeekOrigin origin) => _inner.Seek(offset, origin);
            public override void SetLength(long value) => _inner.SetLength(value);
        }

        /// <summary>Hands the DER signed attributes to the external signer instead of a local key.</summary>
        private sealed class ExternalSignatureFactory : ISignatureFactory
        {
            private readonly Func<byte[], byte[]> _sign;
            public ExternalSignatureFactory(string algorithm, Func<byte[], byte[]> sign)
            {
                _sign = sign;
                AlgorithmDetails = new DefaultSignatureAlgorithmIdentifierFinder().Find(algorithm);
            }
            public object AlgorithmDetails { get; }
            public IStreamCalculator<IBlockResult> CreateCalculator() => new Calculator(_sign);

            private sealed class Calculator : IStreamCalculator<IBlockResult>
            {
                private readonly MemoryStream _buffer = new MemoryStream();
                private readonly Func<byte[], byte[]> _sign;
                public Calculator(Func<byte[], byte[]> sign) { _sign = sign; }
                public Stream Stream => _buffer;
                public IBlockResult GetResult() => new SimpleBlockResult(_sign(_buffer.ToArray()));
            }
        }
    }
}
