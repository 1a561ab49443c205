/* Stand-in for the iText 7/8 members that Core and Application call (iText is not served). Reading
   hands on to PdfPig (pages, and every glyph with its baseline for SignatureLocator); page copies and
   signing hand on to PDFsharp; the CMS/CAdES SignedData and the RFC 3161 client use BouncyCastle. */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tsp;
using PdfStandIn;
using Pig = UglyToad.PdfPig;

namespace iText.Commons.Bouncycastle.Cert
{
    public interface IX509Certificate
    {
        byte[] GetEncoded();
    }
}

namespace iText.Bouncycastle.X509
{
    public class X509CertificateBC : iText.Commons.Bouncycastle.Cert.IX509Certificate
    {
        private readonly Org.BouncyCastle.X509.X509Certificate _certificate;
        public X509CertificateBC(Org.BouncyCastle.X509.X509Certificate certificate) { _certificate = certificate; }
        public Org.BouncyCastle.X509.X509Certificate GetCertificate() => _certificate;
        public byte[] GetEncoded() => _certificate.GetEncoded();
    }
}

namespace iText.Commons.Digest
{
    public interface IMessageDigest
    {
        byte[] Digest(byte[] input);
        string GetAlgorithmName();
    }
}

namespace iText.Kernel.Geom
{
    /// <summary>Lower-left corner, width and height in PDF user units.</summary>
    public class Rectangle
    {
        private float _x, _y, _width, _height;
        public Rectangle(float x, float y, float width, float height) { _x = x; _y = y; _width = width; _height = height; }
        public float GetX() => _x;
        public float GetY() => _y;
        public float GetWidth() => _width;
        public float GetHeight() => _height;
        public Rectangle SetX(float x) { _x = x; return this; }
        public Rectangle SetY(float y) { _y = y; return this; }
        public Rectangle IncreaseHeight(float extra) { _height += extra; return this; }
        public Rectangle IncreaseWidth(float extra) { _width += extra; return this; }
    }

    public class LineSegment
    {
        private readonly float _x1, _y1, _x2, _y2;
        public LineSegment(float x1, float y1, float x2, float y2) { _x1 = x1; _y1 = y1; _x2 = x2; _y2 = y2; }
        public Rectangle GetBoundingRectangle() =>
            new Rectangle(Math.Min(_x1, _x2), Math.Min(_y1, _y2), Math.Abs(_x2 - _x1), Math.Abs(_y2 - _y1));
    }
}

namespace iText.Kernel.Pdf
{
    public class PdfReader : IDisposable
    {
        internal readonly byte[] Bytes;
        private readonly Stream _source;
        private bool _closeStream = true;
        public PdfReader(Stream stream)
        {
            var ms = new MemoryStream();
            stream.CopyTo(ms);
            Bytes = ms.ToArray();
            _source = stream;
        }
        /// <summary>PdfPig and PDFsharp apply no owner-password restrictions, so this changes nothing.</summary>
        public PdfReader SetUnethicalReading(bool unethicalReading) => this;
        /// <summary>Whether disposing the reader also closes the stream it was made from (it does by default).</summary>
        public void SetCloseStream(bool closeStream) { _closeStream = closeStream; }
        public void Dispose() { if (_closeStream) _source.Dispose(); }
    }

    public class PdfWriter
    {
        internal readonly Stream Stream;
        internal bool CloseStream = true;
        public PdfWriter(Stream stream) { Stream = stream; }
        public PdfWriter SetCloseStream(bool closeStream) { CloseStream = closeStream; return this; }
    }

    public class StampingProperties
    {
        /// <summary>
        /// Records nothing and returns the same object, so append mode is never set; in iText it
        /// makes the signer keep the original bytes and add an incremental update.
        /// </summary>
        public StampingProperties UseAppendMode() => this;
    }

    public class PdfPage
    {
        internal readonly Pig.Content.Page Page;
        internal PdfPage(Pig.Content.Page page) { Page = page; }
    }

    /// <summary>Read from a PdfReader (through PdfPig), or written to a PdfWriter (through PDFsharp).</summary>
    public class PdfDocument : IDisposable
    {
        private readonly PdfReader _reader;
        private readonly Pig.PdfDocument _read;
        private readonly PdfWriter _writer;
        private PdfSharp.Pdf.PdfDocument _written;

        public PdfDocument(PdfReader reader)
        {
            _reader = reader;
            _read = Pig.PdfDocument.Open(reader.Bytes);
        }

        public PdfDocument(PdfWriter writer)
        {
            _writer = writer;
            _written = new PdfSharp.Pdf.PdfDocument();
        }

        /// <summary>
        /// The page calls read only through PdfPig, so on a document made from a PdfWriter, where
        /// _read is null, they throw, while iText counts the pages added.
        /// </summary>
        public int GetNumberOfPages() => _read.NumberOfPages;
        public PdfPage GetPage(int pageNum) => new PdfPage(_read.GetPage(pageNum));

        public void CopyPagesTo(int pageFrom, int pageTo, PdfDocument toDocument)
        {
            var source = PdfSharp.Pdf.IO.PdfReader.Open(new MemoryStream(_reader.Bytes), PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import);
            for (int i = pageFrom; i <= pageTo; i++)
                toDocument._written.AddPage(source.Pages[i - 1]);
        }

        /// <summary>
        /// Closing a read document leaves the PdfReader and its stream open until the reader itself
        /// is disposed, whereas iText's Close also closes the reader.
        /// </summary>
        public void Close()
        {
            if (_written != null)
            {
                _written.Save(_writer.Stream, _writer.CloseStream);
                _written = null;
            }
        }

        public void Dispose()
        {
            Close();
            _read?.Dispose();
        }
    }
}

namespace iText.Kernel.Pdf.Canvas.Parser
{
    using iText.Kernel.Pdf;
    using iText.Kernel.Pdf.Canvas.Parser.Data;
    using iText.Kernel.Pdf.Canvas.Parser.Listener;

    public class PdfCanvasProcessor
    {
        private readonly IEventListener _listener;
        public PdfCanvasProcessor(IEventListener listener) { _listener = listener; }

        /// <summary>One RENDER_TEXT event per glyph, in content order, with its baseline.</summary>
        public void ProcessPageContent(PdfPage page)
        {
            // Only text is reported, one event per PdfPig letter, and only if the listener lists
            // RENDER_TEXT; iText also sends BEGIN_TEXT, END_TEXT, image and path events, and takes
            // a null list as all events, which throws here.
            if (!_listener.GetSupportedEvents().Contains(EventType.RENDER_TEXT)) return;
            foreach (var letter in page.Page.Letters)
                _listener.EventOccurred(new TextRenderInfo(letter), EventType.RENDER_TEXT);
        }
    }
}

namespace iText.Kernel.Pdf.Canvas.Parser.Listener
{
    using iText.Kernel.Pdf.Canvas.Parser.Data;

    public interface IEventListener
    {
        void EventOccurred(IEventData data, EventType type);
        ICollection<EventType> GetSupportedEvents();
    }
}

namespace iText.Kernel.Pdf.Canvas.Parser
{
    public enum EventType { BEGIN_TEXT, RENDER_TEXT, END_TEXT, RENDER_IMAGE, RENDER_PATH, CLIP_PATH_CHANGED }
}

namespace iText.Kernel.Pdf.Canvas.Parser.Data
{
    using iText.Kernel.Geom;

    public interface IEventData { }

    public class TextRenderInfo : IEventData
    {
        private readonly Pig.Content.Letter _letter;
        internal TextRenderInfo(Pig.Content.Letter letter) { _letter = letter; }
        public string GetText() => _letter.Value;
        /// <summary>
        /// Each event is one glyph, so this lists only the event itself, where iText splits a chunk
        /// into one entry per character.
        /// </summary>
        public IList<TextRenderInfo> GetCharacterRenderInfos() => new List<TextRenderInfo> { this };
        public LineSegment GetBaseline() => new LineSegment((float)_letter.StartBaseLine.X, (float)_letter.StartBaseLine.Y,
            (float)_letter.EndBaseLine.X, (float)_letter.EndBaseLine.Y);
    }
}

namespace iText.IO.Image
{
    public class ImageData
    {
        internal readonly byte[] Bytes;
        internal ImageData(byte[] bytes) { Bytes = bytes; }
    }

    public static class ImageDataFactory
    {
        /// <summary>
        /// Keeps the bytes unparsed, so a damaged or unsupported image is not rejected here as
        /// iText's factory rejects it.
        /// </summary>
        public static ImageData Create(byte[] bytes) => new ImageData(bytes);
    }
}

namespace iText.Kernel.Pdf.Xobject
{
    public class PdfImageXObject
    {
        internal readonly iText.IO.Image.ImageData Image;
        public PdfImageXObject(iText.IO.Image.ImageData image) { Image = image; }
    }
}

namespace iText.Kernel.Font
{
    public class PdfFont
    {
        internal readonly string Name;
        internal PdfFont(string name) { Name = name; }
    }

    public static class PdfFontFactory
    {
        /// <summary>
        /// Only keeps the name: iText loads the font program here and throws when it cannot, and
        /// SignDetached passes no font on, so it never reaches the appearance.
        /// </summary>
        public static PdfFont CreateFont(string fontProgram) => new PdfFont(fontProgram);
    }
}

namespace iText.Layout.Properties
{
    using iText.Kernel.Pdf.Xobject;

    public class UnitValue
    {
        internal readonly float Percent;
        private UnitValue(float percent) { Percent = percent; }
        public static UnitValue CreatePercentValue(float value) => new UnitValue(value);
    }

    public class BackgroundSize
    {
        internal UnitValue Width, Height;
        public void SetBackgroundSizeToValues(UnitValue width, UnitValue height) { Width = width; Height = height; }
    }

    public class BackgroundImage
    {
        internal PdfImageXObject Image;
        internal BackgroundSize Size;

        public class Builder
        {
            private readonly BackgroundImage _image = new BackgroundImage();
            public Builder SetImage(PdfImageXObject image) { _image.Image = image; return this; }
            public Builder SetBackgroundSize(BackgroundSize size) { _image.Size = size; return this; }
            public BackgroundImage Build() => _image;
        }
    }
}

namespace iText.Forms.Form.Element
{
    using iText.Kernel.Font;
    using iText.Layout.Properties;

    public class SignatureFieldAppearance
    {
        internal readonly string Id;
        internal PdfFont Font;
        internal BackgroundImage Background;
        public SignatureFieldAppearance(string id) { Id = id; }
        public SignatureFieldAppearance SetFont(PdfFont font) { Font = font; return this; }
        /// <summary>The stand-in draws the image stretched over the whole field (100% by 100%).</summary>
        public SignatureFieldAppearance SetBackgroundImage(BackgroundImage image) { Background = image; return this; }
    }
}

namespace iText.Signatures
{
    using iText.Bouncycastle.X509;
    using iText.Commons.Bouncycastle.Cert;
    using iText.Commons.Digest;
    using iText.Forms.Form.Element;
    using iText.Kernel.Geom;
    using iText.Kernel.Pdf;

    public interface ISignatureMechanismParams { }

    public interface IExternalSignature
    {
        string GetDigestAlgorithmName();
        string GetSignatureAlgorithmName();
        ISignatureMechanismParams GetSignatureMechanismParameters();
        byte[] Sign(byte[] message);
    }

    public interface ICrlClient { }
    public interface IOcspClient { }

    public interface ITSAClient
    {
        int GetTokenSizeEstimate();
        byte[] GetTimeStampToken(byte[] imprint);
        IMessageDigest GetMessageDigest();
    }

    public class SignerProperties
    {
        internal string FieldName;
        internal int PageNumber = 1;
        internal Rectangle PageRect = new Rectangle(0, 0, 0, 0);
        private SignatureFieldAppearance _appearance;

        public SignerProperties SetFieldName(string fieldName) { FieldName = fieldName; return this; }
        public SignerProperties SetPageNumber(int pageNumber) { PageNumber = pageNumber; return this; }
        public SignerProperties SetPageRect(Rectangle pageRect) { PageRect = pageRect; return this; }
        public SignerProperties SetSignatureAppearance(SignatureFieldAppearance appearance) { _appearance = appearance; return this; }
        public SignatureFieldAppearance GetSignatureAppearance() => _appearance;
    }

    public class PdfSigner
    {
        public enum CryptoStandard { CMS, CADES }

        private readonly PdfReader _reader;
        private readonly Stream _output;
        private SignerProperties _properties = new SignerProperties();

        public PdfSigner(PdfReader reader, Stream outputStream, StampingProperties properties)
        {
            _reader = reader;
            _output = outputStream;
        }

        public void SetSignerProperties(SignerProperties properties) { _properties = properties; }

        /// <summary>
        /// Writes the visible field and a detached signature whose value the external signature
        /// computes; the time-stamp token, when the client returns one, becomes an unsigned attribute.
        /// </summary>
        public void SignDetached(IExternalSignature externalSignature, IX509Certificate[] chain, ICollection<ICrlClient> crlList,
            IOcspClient ocspClient, ITSAClient tsaClient, int estimatedSize, CryptoStandard sigtype)
        {
            // The CRL list, the OCSP client and the signature mechanism parameters go unused, so
            // no revocation data is embedded and no PSS parameters reach the signature, unlike
            // iText.
            var r = _properties.PageRect;
            var job = new SignJob
            {
                FieldName = _properties.FieldName,
                PageNumber = _properties.PageNumber,
                X = r.GetX(), Y = r.GetY(), Width = r.GetWidth(), Height = r.GetHeight(),
                Image = _properties.GetSignatureAppearance()?.Background?.Image?.Image?.Bytes,
                Chain = chain.Select(c => c is X509CertificateBC bc ? bc.GetCertificate()
                    : new Org.BouncyCastle.X509.X509Certificate(c.GetEncoded())).ToList(),
                SignatureAlgorithm = externalSignature.GetSignatureAlgorithmName(),
                SignData = externalSignature.Sign,
                Cades = sigtype == CryptoStandard.CADES
            };
            if (tsaClient != null)
            {
                job.TimeStamp = signature => tsaClient.GetTimeStampToken(tsaClient.GetMessageDigest().Digest(signature));
                job.Reserve += tsaClient.GetTokenSizeEstimate();
            }
            if (estimatedSize > 0) job.Reserve = estimatedSize;
            PdfSignEngine.Sign(_reader.Bytes, _output, job);
        }
    }

    /// <summary>RFC 3161 client: posts a SHA-256 time-stamp request to the URL and returns the token.</summary>
    public class TSAClientBouncyCastle : ITSAClient
    {
        private static readonly HttpClient Http = new HttpClient();
        private readonly string _url;
        public TSAClientBouncyCastle(string url) { _url = url; }

        public int GetTokenSizeEstimate() => 4096;

        public IMessageDigest GetMessageDigest() => new Sha256Digest();

        public byte[] GetTimeStampToken(byte[] imprint)
        {
            var generator = new TimeStampRequestGenerator();
            generator.SetCertReq(true);
            var request = generator.Generate(TspAlgorithms.Sha256, imprint, BigInteger.ValueOf(DateTime.UtcNow.Ticks));
            var content = new ByteArrayContent(request.GetEncoded());
            content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/timestamp-query");
            using (var reply = Http.PostAsync(_url, content).GetAwaiter().GetResult())
            {
                reply.EnsureSuccessStatusCode();
                var response = new TimeStampResponse(reply.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult());
                response.Validate(request);
                if (response.TimeStampToken == null)
                    throw new InvalidOperationException("TSA refused the request: " + response.GetStatusString());
                return response.TimeStampToken.GetEncoded();
            }
        }

        private sealed class Sha256Digest : IMessageDigest
        {
            public byte[] Digest(byte[] input) => DigestUtilities.CalculateDigest("SHA-256", input);
            public string GetAlgorithmName() => "SHA-256";
        }
    }
}
