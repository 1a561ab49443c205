/*
 * Data passed between the locator, the signer and the token code: a keyword position, a signing
 * request whose offsets and extra sizes are in PDF user units, a result whose Success is derived
 * from ErrorMessage being null, and a token session bundle.
 */
using iText.Commons.Bouncycastle.Cert;
using iText.Kernel.Geom;
using iText.Signatures;

namespace Core.Models;

public class SignaturePosition
{
    public int Page { get; set; }
    public Rectangle Rect { get; set; } = null!;

    public string FoundText { get; set; } = string.Empty;
}

public class SignRequest
{
    public Stream InputPdf { get; set; }
    public Stream StampImage { get; set; }
    public IExternalSignature ExternalSignature;
    public IX509Certificate[] CertificateChain;

    /// <summary>
    /// Empty by default, which skips the keyword search and puts the field on page 1.
    /// </summary>
    public string[] SignUnder { get; set; } = [];
    public ITSAClient TSA { get; set; }

    public float OffsetX { get; set; } = 0;

    public float OffsetY { get; set; } = 0;

    public float ExtraWidth { get; set; } = 0;
    public float ExtraHeight { get; set; } = 0;
}

public class SignResult
{
    public MemoryStream SignedPdf { get; set; }
    public bool Success => ErrorMessage == null;
    public string? ErrorMessage { get; set; }

}

public class SignSession
{
    public required Net.Pkcs11Interop.HighLevelAPI.ISession Session { get; set; }
    public required Net.Pkcs11Interop.HighLevelAPI.IObjectHandle PrivateKey { get; set; }
    public required IX509Certificate[] Certificates { get; set; }
}
