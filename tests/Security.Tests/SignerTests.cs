/* The PDF signer: keyword location, a signature made by the token through SignRequestBuilder and
   Pkcs11Signature (field placement, CMS verification, time-stamp), and the certificate chain order. */
using System.Text;
using System.Text.RegularExpressions;
using Application.Common.Utilities;
using Application.Services;
using Core.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tsp;
using Org.BouncyCastle.X509;
using UglyToad.PdfPig;
using Xunit;

namespace Security.Tests;

/// <summary>
/// Shares the SoftHsmToken and ApiServerProcess fixtures with PipelineTests.
/// </summary>
[Collection("token")]
public class SignerTests
{
    private readonly SoftHsmToken _token;
    private readonly ApiServerProcess _api;
    private readonly Signer _signer = new(NullLogger<Signer>.Instance);

    public SignerTests(SoftHsmToken token, ApiServerProcess api)
    {
        _token = token;
        _api = api;
    }

    [Fact]
    public void Locator_returns_the_last_page_holding_a_keyword_and_null_without_one()
    {
        var pdf = TestPdf.Make("NGUOI KY first", "middle", "Nguoi ky again", "nothing");
        // Pages 1 and 3 both match "NGUOI KY", page 3 in a different case, so matching ignores
        // case and the last matching page wins. FoundText is the keyword as given.
        var found = SignatureLocator.FindKeywordInPdf(new MemoryStream(pdf), new[] { "Chu ky so", "NGUOI KY" });
        Assert.Equal(3, found.Page);
        Assert.Equal("NGUOI KY", found.FoundText);
        // The rectangle starts where TestPdf draws its text, at (72, 700).
        Assert.Equal(72, found.Rect.GetX(), 1);
        Assert.Equal(700, found.Rect.GetY(), 1);
        Assert.True(found.Rect.GetWidth() > 40);

        // A missing keyword yields null rather than an exception.
        Assert.Null(SignatureLocator.FindKeywordInPdf(new MemoryStream(pdf), "KHONG CO"));
    }

    [Fact]
    public void Chain_from_token_handles_is_leaf_intermediate_root()
    {
        // The token stores root, leaf, intermediate in that order, yet the chain must come back
        // leaf first and root last.
        var chain = _signer.ConvertHandlesToChain(_token.Session, _token.CertificateHandles)
            .Select(c => new X509Certificate(c.GetEncoded()).SubjectDN.ToString()).ToList();
        Assert.Equal(new[] { "CN=Nguyen Van An,O=Security,C=VN", "CN=Test Sub CA", "CN=Test Root CA" }, chain);
    }

    [Fact]
    public void Token_signature_verifies_against_the_leaf_with_field_on_located_area_and_timestamp()
    {
        // Points the TSA client at the stub server's Tsa endpoint through configuration.
        var tsa = new TsaClient(new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string>
            { ["ApiSettings:TsaUrl"] = _api.BaseUrl + "Tsa" }).Build(), NullLogger<TsaClient>.Instance);
        var session = _token.NewSignSession(_signer);
        var request = new SignRequestBuilder()
            .WithInputPdf(new MemoryStream(TestPdf.Make("cover", "NGUOI KY")))
            .WithTokenContext(session.Session, session.PrivateKey, session.Certificates)
            .WithSignUnder(new[] { "NGUOI KY" })
            .WithPositioning(40, 20, -10, -50)
            .WithStampImageFromPath(() => Convert.FromBase64String(OnePixelPng), null)
            .WithTsa(tsa)
            .Build();

        var result = _signer.Sign(request);
        Assert.True(result.Success);
        byte[] signed = result.SignedPdf.ToArray();

        using (var doc = PdfDocument.Open(signed))
        {
            var widget = doc.GetPage(2).ExperimentalAccess.GetAnnotations().Single();
            // PdfPig renders the string token with its parentheses, hence the leading "(".
            Assert.StartsWith("(Signature_", widget.AnnotationDictionary.Data["T"].ToString());
            Assert.Equal(62, widget.Rectangle.Left, 1);
            Assert.Equal(650, widget.Rectangle.Bottom, 1);
            Assert.Equal(120, widget.Rectangle.Height, 1);
            // The field lands only on the keyword's page, page 2.
            Assert.Empty(doc.GetPage(1).ExperimentalAccess.GetAnnotations());
        }

        {
            // The stamp image is drawn inside the appearance's box, which starts at 0,0; outside it, it is clipped away.
            var pdf = PdfSharp.Pdf.IO.PdfReader.Open(new MemoryStream(signed), PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import);
            // Reads the normal appearance stream of the widget's /AP in PdfSharp's Import mode.
            var ap = pdf.Pages[1].Annotations[0].Elements.GetDictionary("/AP").Elements.GetDictionary("/N");
            var box = ap.Elements.GetArray("/BBox");
            // Captures the image's cm operands as scale x, scale y, translate x and translate y.
            var cm = Regex.Match(Encoding.Latin1.GetString(ap.Stream.UnfilteredValue), @"(\S+) 0 0 (\S+) (\S+) (\S+) cm /I0 Do").Groups
                .Values.Skip(1).Select(g => double.Parse(g.Value, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
            // The translation must keep the scaled image inside the /BBox, with 0.01 of slack for
            // rounding.
            Assert.InRange(cm[2], 0, box.Elements.GetReal(2) - cm[0] + 0.01);
            Assert.InRange(cm[3], 0, box.Elements.GetReal(3) - cm[1] + 0.01);
        }
        var signer = ReadSignature(signed, out var cms);
        // Verifies the CMS signature over the ByteRange bytes with the fixture's leaf certificate.
        Assert.True(signer.Verify(_token.Leaf));
        // All three chain certificates must be embedded.
        Assert.Equal(3, cms.GetCertificates().EnumerateMatches(null).Count());
        var tsAttr = signer.UnsignedAttributes[PkcsObjectIdentifiers.IdAASignatureTimeStampToken];
        var token = new TimeStampToken(new CmsSignedData(tsAttr.AttrValues[0].GetEncoded()));
        // The time-stamp's message imprint must be the SHA-256 of the signature value, binding it
        // to this signature.
        Assert.Equal(DigestUtilities.CalculateDigest("SHA-256", signer.GetSignature()), token.TimeStampInfo.GetMessageImprintDigest());

        // Without sign-under keywords the field goes to the default area.
        Assert.True(_signer.Sign(new SignRequestBuilder().WithInputPdf(new MemoryStream(TestPdf.Make("cover")))
            .WithTokenContext(session.Session, session.PrivateKey, session.Certificates).Build()).Success);
    }

    /// <summary>Reads /ByteRange and /Contents and returns the signer over the covered bytes.</summary>
    public static SignerInformation ReadSignature(byte[] pdf, out CmsSignedData cms)
    {
        string text = Encoding.Latin1.GetString(pdf);
        // Only the first /ByteRange is read, so a PDF with several signatures is checked on its
        // first.
        var range = Regex.Match(text, @"/ByteRange\s*\[\s*(\d+)\s+(\d+)\s+(\d+)\s+(\d+)\s*\]").Groups;
        int a = int.Parse(range[1].Value), b = int.Parse(range[2].Value), c = int.Parse(range[3].Value), d = int.Parse(range[4].Value);
        // For example, [0 100 200 50] covers bytes 0–99 and 200–249.
        var covered = pdf.Skip(a).Take(b).Concat(pdf.Skip(c).Take(d)).ToArray();
        // Latin1 maps each byte to one char, so string indices equal byte offsets. The example
        // skips '<' at 100 and '>' at 199, giving chars 101–198.
        string hex = text.Substring(a + b + 1, c - a - b - 2);
        // The reserved space after the DER object is zero padding: read the first object only.
        var content = Org.BouncyCastle.Asn1.Cms.ContentInfo.GetInstance(new Org.BouncyCastle.Asn1.Asn1InputStream(Convert.FromHexString(hex)).ReadObject());
        // A detached signature: the covered bytes are supplied as the signed content.
        cms = new CmsSignedData(new CmsProcessableByteArray(covered), content);
        // Single throws unless there is exactly one signer.
        return cms.GetSignerInfos().GetSigners().Single();
    }

    /// <summary>
    /// Base64 image bytes that the signing test passes as the stamp.
    /// </summary>
    public const string OnePixelPng = "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8BQDwAEhQGAhKmMIQAAAABJRU5ErkJggg==";
}
