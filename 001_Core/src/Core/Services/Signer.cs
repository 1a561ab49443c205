/*
 * Produces a signed PDF from a SignRequest. FindSignatureArea searches the input for the SignUnder
 * keywords and derives a box and page number. Sign then builds a uniquely named field, with the
 * stamp image as an optional background, and has iText write a detached CAdES signature using the
 * request's external signature, chain and timestamp client. ConvertHandlesToChain turns token
 * certificate handles into the user, intermediate, root chain such a request carries. The input is
 * read twice, so it must support seeking.
 */
using Application.Common.Utilities;
using Core.Interfaces;
using Core.Models;
using iText.Bouncycastle.X509;
using iText.Commons.Bouncycastle.Cert;
using iText.Forms.Form.Element;
using iText.IO.Image;
using iText.Kernel.Font;
using iText.Kernel.Geom;
using iText.Kernel.Pdf;
using iText.Kernel.Pdf.Xobject;
using iText.Layout.Properties;
using iText.Signatures;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Net.Pkcs11Interop.HighLevelAPI;
using Newtonsoft.Json;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.X509;
using System;

namespace Core.Services;

public class Signer : IPdfSigner
{
    private readonly ILogger<Signer> _logger;
    public Signer(ILogger<Signer> logger)
    {
        _logger = logger;
    }

    public SignResult Sign(SignRequest request)
    {
        // This default box at the page origin is what the field gets when no stamp image is
        // supplied. The located rectangle is used only in the image branch below, while the
        // located page number applies in both cases.
        var rect = new Rectangle(0, 0, 100, 100);
        var (signatureRectangle, pageNumber) = FindSignatureArea(request.InputPdf, request.SignUnder, request.ExtraHeight, request.ExtraWidth, request.OffsetX, request.OffsetY);
        // Field name duy nhất
        var fieldName = $"Signature_{Guid.NewGuid()}";
        var signerProperties = new SignerProperties()
                .SetFieldName(fieldName)
                .SetPageNumber(pageNumber);
        using var output = new MemoryStream();
        using var reader = new PdfReader(request.InputPdf);
        reader.SetUnethicalReading(true);
        // Append mode writes the signature as an incremental update, leaving the original bytes
        // and any earlier signatures unchanged.
        var pdfSigner = new PdfSigner(
            reader,
            output,
            new StampingProperties().UseAppendMode()
        );
        SignatureFieldAppearance appearance = new SignatureFieldAppearance(fieldName)
            .SetFont(PdfFontFactory.CreateFont("Helvetica"));


        // Only a MemoryStream stamp is used; a stream of any other type is ignored, and the field
        // keeps the default box.
        if (request.StampImage is MemoryStream msStampImage)
        {
            rect = signatureRectangle;
            var image = new PdfImageXObject(ImageDataFactory.Create(msStampImage.ToArray()));
            var size = new BackgroundSize();
            // Setting both axes to 100% stretches the image to fill the field, so its proportions
            // follow the rectangle.
            size.SetBackgroundSizeToValues(UnitValue.CreatePercentValue(100), UnitValue.CreatePercentValue(100));
            var backgroundImage = new BackgroundImage.Builder().SetImage(image)
                .SetBackgroundSize(size)
                .Build();
            appearance.SetBackgroundImage(backgroundImage);
        }
        signerProperties.SetSignatureAppearance(appearance);

        pdfSigner.SetSignerProperties(signerProperties);
        signerProperties.SetPageRect(rect);

        // The two nulls mean no CRL or OCSP client, so no revocation data is embedded. An
        // estimated size of 0 lets iText work out the space to reserve, including the timestamp
        // token.
        pdfSigner.SignDetached(
            request.ExternalSignature,
            request.CertificateChain,
            null,
            null,
            request.TSA,
            0,
            PdfSigner.CryptoStandard.CADES
        );

        // The result wraps a copy of the output bytes in a read-only stream, so it outlives
        // output, which is disposed on return. ErrorMessage stays null, so Success reads true.
        return new SignResult
        {
            SignedPdf = new MemoryStream(output.ToArray(), false)
        };
    }

    /// <summary>
    /// Copies the input from its start into a buffer, then copies every page into a new document on
    /// a separate stream. That stream stays open and is rewound, and the caller must dispose it.
    /// </summary>
    private static MemoryStream ConvertPdfAToNormal(Stream inputPdf)
    {
        // 1. Đọc toàn bộ PDF/A vào MemoryStream
        inputPdf.Position = 0; // reset về đầu
        var pdfABytes = new MemoryStream();
        inputPdf.CopyTo(pdfABytes);
        pdfABytes.Position = 0;

        // 2. Tạo output MemoryStream
        var output = new MemoryStream();

        var reader = new PdfReader(pdfABytes);
        reader.SetUnethicalReading(true); // Cho phép đọc PDF/A bị giới hạn
        var writer = new PdfWriter(output);
        writer.SetCloseStream(false); // Giữ stream mở

        // 3. Copy toàn bộ trang sang PDF bình thường
        using (var normalPdf = new PdfDocument(reader))
        using (var targetPdf = new PdfDocument(writer))
        {
            normalPdf.CopyPagesTo(1, normalPdf.GetNumberOfPages(), targetPdf);
            targetPdf.Close();

            output.Position = 0; // reset về đầu để có thể sign
            return output;
        }
    }

    /// <summary>
    /// Starts from a 100 by 100 box on page 1. When a keyword is found, it takes the keyword's
    /// rectangle and page and grows the box 100 units upward from the baseline, then applies the
    /// extra size and offsets. Example: strip (100, 500, 80, 0) becomes (100, 500, 80, 100);
    /// extraHeight 20, extraWidth 40, offsetX −10 and offsetY −150 then give (90, 350, 120, 120).
    /// </summary>
    private static (Rectangle rect, int pageNumber) FindSignatureArea(Stream data, string[] signUnder, float extraHeight, float extraWidth, float offsetX, float offsetY)
    {
        var rect = new Rectangle(0, 0, 100, 100);
        var pageNumber = 1;
        if (signUnder.Length > 0)
        {
            var locator = SignatureLocator.FindKeywordInPdf(data, signUnder);
            data.Seek(0, SeekOrigin.Begin);
            if (locator != null)
            {
                rect = locator.Rect;
                rect.IncreaseHeight(100);
                pageNumber = locator.Page;
            }
        }

        rect.IncreaseHeight(extraHeight);
        rect.IncreaseWidth(extraWidth);
        rect.SetX(rect.GetX() + offsetX);
        rect.SetY(rect.GetY() + offsetY);
        return (rect, pageNumber);
    }
    /// <summary>
    /// Reads each handle's CKA_VALUE as DER bytes and sorts the parsed certificates by role: a
    /// self-signed CA is the root, any other CA is the intermediate, and anything else is the user
    /// certificate. When several fall into one role, the last in handle order is kept. Example:
    /// leaf, sub-CA and root handles return [leaf, sub-CA, root].
    /// </summary>
    public IX509Certificate[] ConvertHandlesToChain(ISession session, List<IObjectHandle> certHandles)
    {
        var certParser = new Org.BouncyCastle.X509.X509CertificateParser();
        var bcCertChain = new List<Org.BouncyCastle.X509.X509Certificate>();

        // 🔹 Bước 1: Chuyển CKO_CERTIFICATE handle thành X509Certificate
        foreach (var certHandle in certHandles)
        {
            var attr = session.GetAttributeValue(certHandle, new List<Net.Pkcs11Interop.Common.CKA> { Net.Pkcs11Interop.Common.CKA.CKA_VALUE });
            var certBytes = attr[0].GetValueAsByteArray();
            bcCertChain.Add(certParser.ReadCertificate(certBytes));
        }
        _logger.LogInformation($"Tổng số chứng chỉ tìm thấy: {bcCertChain.Count}. Subject:  { JsonConvert.SerializeObject(bcCertChain.Select(r => new { SubjectDN = r.SubjectDN.ToString(), IssuerDN = r.IssuerDN.ToString()}))}");
        // 🔹 Bước 2: Sắp xếp theo quan hệ Issuer <-> Subject
        // Tạo list để đảm bảo order từ user → intermediate → root
        Org.BouncyCastle.X509.X509Certificate rootCertificate = null;
        Org.BouncyCastle.X509.X509Certificate intermediateCertificate = null;
        Org.BouncyCastle.X509.X509Certificate userCertificate = null;

        foreach (var cert in bcCertChain)
        {
            bool isSelfSigned = cert.SubjectDN.Equivalent(cert.IssuerDN) && VerifySelfSigned(cert);
            // BouncyCastle returns -1 when the certificate has no CA basic constraint, so only CA
            // certificates pass this test.
            bool isCACertificate = cert.GetBasicConstraints() != -1;

            if (isSelfSigned && isCACertificate)
            {
                rootCertificate = cert;
            }
            else if (isCACertificate)
            {
                intermediateCertificate = cert;
            }
            else
            {
                userCertificate = cert;
            }
        }

        _logger.LogInformation("userCertificate: " + Convert.ToString(userCertificate?.SubjectDN));
        _logger.LogInformation("intermediateCertificate: " + Convert.ToString(intermediateCertificate?.SubjectDN));
        _logger.LogInformation("rootCertificate: " + Convert.ToString(rootCertificate?.SubjectDN));
        if (userCertificate == null)
            throw new Exception("Không tìm thấy chứng chỉ người dùng (End-Entity)");

        // iText dùng IX509Certificate
        var chainIText = new List<IX509Certificate>
        {
            new X509CertificateBC(userCertificate)
        };

        if (intermediateCertificate != null)
            chainIText.Add(new X509CertificateBC(intermediateCertificate));
        if (rootCertificate != null)
            chainIText.Add(new X509CertificateBC(rootCertificate));
        return chainIText.ToArray();
    }

    /// <summary>
    /// Any failure while checking the signature against the certificate's own public key returns
    /// false, so that certificate is not taken as a root.
    /// </summary>
    private bool VerifySelfSigned(Org.BouncyCastle.X509.X509Certificate cert)
    {
        try
        {
            cert.Verify(cert.GetPublicKey());
            return true;
        }
        catch
        {
            return false;
        }
    }
}
