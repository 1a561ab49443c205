/* Shared test fixtures: a SoftHSM2 token (the USB token's stand-in) holding an RSA-2048 key with a
   leaf/intermediate/root chain, the stubs/ApiServer process on a free loopback port, and small PDFs. */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Xunit;

namespace Security.Tests;

/// <summary>
/// Creates a file-backed SoftHSM2 token in a new temp directory, stores an RSA key and a
/// three-certificate chain on it, and keeps a logged-in read-write session on it. As an xUnit
/// collection fixture it is built once and shared by every test in the "token" collection.
/// </summary>
public sealed class SoftHsmToken : IDisposable
{
    /// <summary>
    /// The same value is given to softhsm2-util as the user PIN and is later used for the CKU_USER
    /// login in Open, so the two must stay equal.
    /// </summary>
    public const string Pin = "123456";
    public IPkcs11Library Library { get; private set; }
    public ISlot Slot { get; private set; }
    public ISession Session { get; private set; }
    /// <summary>
    /// Open assigns this with SingleOrDefault, so it is null on the empty token and throws if more
    /// than one private key is found.
    /// </summary>
    public IObjectHandle PrivateKey { get; private set; }
    /// <summary>
    /// Open replaces this list with the FindAllObjects result. On the first Open it is empty, and
    /// the constructor then appends to it.
    /// </summary>
    public List<IObjectHandle> CertificateHandles { get; private set; }
    public X509Certificate Leaf { get; }

    public SoftHsmToken()
    {
        // A fresh directory per fixture, so token files from earlier runs are never picked up.
        string dir = Directory.CreateTempSubdirectory("softhsm").FullName;
        Directory.CreateDirectory(Path.Combine(dir, "tokens"));
        string conf = Path.Combine(dir, "softhsm2.conf");
        // The forward slash in the token path matches the POSIX-only setup around it: the Linux
        // .so path and the libc setenv.
        File.WriteAllText(conf, $"directories.tokendir = {dir}/tokens\nobjectstore.backend = file\n");
        // The native library reads the variable with getenv, which the managed setter does not reach.
        Environment.SetEnvironmentVariable("SOFTHSM2_CONF", conf);
        // overwrite = 1 replaces any SOFTHSM2_CONF already set in the process.
        setenv("SOFTHSM2_CONF", conf, 1);
        // --free initialises the first free slot, and the label given here is what Open searches
        // for.
        var init = Process.Start(new ProcessStartInfo("softhsm2-util", $"--init-token --free --label Security --pin {Pin} --so-pin 12345678")
            { RedirectStandardOutput = true, RedirectStandardError = true });
        init.WaitForExit();
        // A failed init fails the fixture, which fails every test in the collection.
        Assert.Equal(0, init.ExitCode);

        // Must run before Issue's objects are stored, because Attributes needs Session.Factories.
        // On the still-empty token it finds no key and no certificates.
        Open();

        // A null issuer makes Issue self-sign the root. The intermediate is then signed with the
        // root's key and the leaf with the intermediate's key. Only the leaf is not a CA.
        var (rootKeys, root) = Issue("CN=Test Root CA", null, null, true);
        var (subKeys, sub) = Issue("CN=Test Sub CA", rootKeys, root, true);
        var (leafKeys, leaf) = Issue("CN=Nguyen Van An, O=Security, C=VN", subKeys, sub, false);
        Leaf = leaf;
        // The cast holds because RsaKeyPairGenerator yields CRT parameters, and all eight CRT
        // components are imported so the token can sign with this key.
        var key = (RsaPrivateCrtKeyParameters)leafKeys.Private;
        // The key and the leaf certificate share CKA_ID 1. The CA certificates get 2 and 3.
        byte[] id = { 1 };
        // CKA_PRIVATE true hides the key from sessions that are not logged in, which is why Open
        // logs in before searching.
        PrivateKey = Session.CreateObject(Attributes(
            (CKA.CKA_CLASS, CKO.CKO_PRIVATE_KEY), (CKA.CKA_KEY_TYPE, CKK.CKK_RSA), (CKA.CKA_TOKEN, true), (CKA.CKA_PRIVATE, true),
            (CKA.CKA_SIGN, true), (CKA.CKA_ID, id), (CKA.CKA_LABEL, "signing key"),
            (CKA.CKA_MODULUS, key.Modulus.ToByteArrayUnsigned()), (CKA.CKA_PUBLIC_EXPONENT, key.PublicExponent.ToByteArrayUnsigned()),
            (CKA.CKA_PRIVATE_EXPONENT, key.Exponent.ToByteArrayUnsigned()), (CKA.CKA_PRIME_1, key.P.ToByteArrayUnsigned()),
            (CKA.CKA_PRIME_2, key.Q.ToByteArrayUnsigned()), (CKA.CKA_EXPONENT_1, key.DP.ToByteArrayUnsigned()),
            (CKA.CKA_EXPONENT_2, key.DQ.ToByteArrayUnsigned()), (CKA.CKA_COEFFICIENT, key.QInv.ToByteArrayUnsigned())));
        // Root first, so the chain has to be sorted rather than read in order.
        foreach (var (cert, certId) in new[] { (root, new byte[] { 3 }), (leaf, id), (sub, new byte[] { 2 }) })
            CertificateHandles.Add(Session.CreateObject(Attributes(
                (CKA.CKA_CLASS, CKO.CKO_CERTIFICATE), (CKA.CKA_CERTIFICATE_TYPE, CKC.CKC_X_509), (CKA.CKA_TOKEN, true),
                (CKA.CKA_ID, certId), (CKA.CKA_SUBJECT, cert.SubjectDN.GetEncoded()), (CKA.CKA_VALUE, cert.GetEncoded()))));
    }

    /// <summary>
    /// Loads the module and logs a session in, finding the key and certificates already stored. A
    /// driver disposed elsewhere in this process (the backend's) finalizes the module and ends this
    /// session, so a test that lets the backend reach the token opens it again after; this ends the
    /// backend's logged-in session in turn.
    /// </summary>
    public void Open()
    {
        // Null on the first call. On a reopen the old module is released before loading again. The
        // previous Session object is not disposed separately.
        Library?.Dispose();
        var factories = new Pkcs11InteropFactories();
        Library = factories.Pkcs11LibraryFactory.LoadPkcs11Library(factories, "/usr/lib/softhsm/libsofthsm2.so", AppType.MultiThreaded);
        // Token labels are blank-padded fixed-width fields in PKCS#11, hence Trim. First throws
        // InvalidOperationException when no token carries the label.
        Slot = Library.GetSlotList(SlotsType.WithTokenPresent).First(s => s.GetTokenInfo().Label.Trim() == "Security");
        Session = Slot.OpenSession(SessionType.ReadWrite);
        Session.Login(CKU.CKU_USER, Pin);
        // Handles from a session opened before a reopen are not reused; both lookups are redone on
        // the new session.
        PrivateKey = Session.FindAllObjects(Attributes((CKA.CKA_CLASS, CKO.CKO_PRIVATE_KEY))).SingleOrDefault();
        CertificateHandles = Session.FindAllObjects(Attributes((CKA.CKA_CLASS, CKO.CKO_CERTIFICATE)));
    }

    /// <summary>
    /// A POSIX libc call, so this fixture only runs where libc and the SoftHSM2 .so exist.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("libc")]
    private static extern int setenv(string name, string value, int overwrite);

    /// <summary>
    /// Uses whatever Session and handles are current, so call it after any Open. Chain ordering is
    /// left to Signer.ConvertHandlesToChain.
    /// </summary>
    public Core.Models.SignSession NewSignSession(Core.Services.Signer signer) => new()
    {
        Session = Session, PrivateKey = PrivateKey, Certificates = signer.ConvertHandlesToChain(Session, CertificateHandles)
    };

    /// <summary>
    /// Picks the factory overload from each value's runtime type; for example, (CKA_SIGN, true)
    /// goes to the bool overload. Any other type throws ArgumentException naming the attribute.
    /// </summary>
    private List<IObjectAttribute> Attributes(params (CKA Type, object Value)[] values)
    {
        var f = Session.Factories.ObjectAttributeFactory;
        return values.Select(v => v.Value switch
        {
            CKO o => f.Create(v.Type, o), CKK k => f.Create(v.Type, k), CKC c => f.Create(v.Type, c),
            bool b => f.Create(v.Type, b), byte[] a => f.Create(v.Type, a), string s => f.Create(v.Type, s),
            _ => throw new ArgumentException(v.Type.ToString())
        }).ToList();
    }

    private static (AsymmetricCipherKeyPair, X509Certificate) Issue(string subject, AsymmetricCipherKeyPair issuerKeys, X509Certificate issuer, bool ca)
    {
        var gen = new RsaKeyPairGenerator();
        gen.Init(new KeyGenerationParameters(new SecureRandom(), 2048));
        var keys = gen.GenerateKeyPair();
        var cert = new X509V3CertificateGenerator();
        // A random serial in [1, long.MaxValue), so it is always positive.
        cert.SetSerialNumber(BigInteger.ValueOf(Random.Shared.NextInt64(1, long.MaxValue)));
        cert.SetSubjectDN(new X509Name(subject));
        // With no issuer, the issuer DN equals the subject, giving a self-signed certificate.
        cert.SetIssuerDN(issuer?.SubjectDN ?? new X509Name(subject));
        // Backdated one day so the certificate is already valid when the tests run.
        cert.SetNotBefore(DateTime.UtcNow.AddDays(-1));
        cert.SetNotAfter(DateTime.UtcNow.AddYears(1));
        cert.SetPublicKey(keys.Public);
        // Both extensions are marked critical. CA certificates get BasicConstraints with path
        // length 0, and the leaf gets cA false.
        cert.AddExtension(X509Extensions.BasicConstraints, true, ca ? new BasicConstraints(0) : new BasicConstraints(false));
        cert.AddExtension(X509Extensions.KeyUsage, true, new KeyUsage(ca ? KeyUsage.KeyCertSign : KeyUsage.DigitalSignature | KeyUsage.NonRepudiation));
        // The root is signed with its own key (issuerKeys is null); every other certificate is
        // signed with its issuer's key.
        return (keys, cert.Generate(new Asn1SignatureFactory("SHA256WithRSA", (issuerKeys ?? keys).Private)));
    }

    public void Dispose()
    {
        // The session is closed before the library that owns it is unloaded.
        Session.Dispose();
        Library.Dispose();
    }
}

/// <summary>Runs the built stubs/ApiServer on a free loopback port for the whole test run.</summary>
public sealed class ApiServerProcess : IDisposable
{
    private readonly Process _process;
    public string BaseUrl { get; }
    public HttpClient Http { get; }

    /// <summary>
    /// Chooses a free loopback port, starts the built server on it, and blocks until the health
    /// endpoint answers.
    /// </summary>
    public ApiServerProcess()
    {
        // Port 0 makes the OS assign a free port; the listener is stopped only to release it for
        // the server.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        // Expects a Debug build of the stub for net10.0 under the repository root.
        string dll = Path.Combine(Repo.Root, "stubs", "ApiServer", "bin", "Debug", "net10.0", "ApiServer.dll");
        _process = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" --urls http://127.0.0.1:{port}")
            { WorkingDirectory = Path.GetDirectoryName(dll), RedirectStandardOutput = true, RedirectStandardError = true });
        // Reading stdout asynchronously keeps the pipe drained while the server runs; the lines
        // are discarded.
        _process.OutputDataReceived += (_, _) => { };
        _process.BeginOutputReadLine();
        // The trailing slash matters: "Common/Health" then resolves to /api/Common/Health instead
        // of replacing the "api" segment.
        BaseUrl = $"http://127.0.0.1:{port}/api/";
        Http = new HttpClient { BaseAddress = new Uri(BaseUrl) };
        // Up to 100 tries 200 ms apart, about 20 seconds in total.
        for (int i = 0; i < 100; i++)
        {
            // Blocking on .Result wraps a refused connection in AggregateException. A non-success
            // status code also just retries.
            try { if (Http.GetAsync("Common/Health").Result.IsSuccessStatusCode) return; }
            catch (AggregateException) { }
            Thread.Sleep(200);
        }
        throw new InvalidOperationException("stubs/ApiServer did not start");
    }

    public void Dispose()
    {
        // true kills the whole process tree, not only the dotnet host.
        _process.Kill(true);
        _process.Dispose();
    }
}

/// <summary>
/// Both fixtures are created once for the collection and shared, and tests in one collection do not
/// run in parallel.
/// </summary>
[CollectionDefinition("token")]
public class TokenCollection : ICollectionFixture<SoftHsmToken>, ICollectionFixture<ApiServerProcess>
{
}

public static class Repo
{
    public static string Root
    {
        get
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "Security.sln"))) dir = dir.Parent;
            return dir.FullName;
        }
    }
}

/// <summary>One page a text, in Helvetica at (72, 700).</summary>
public static class TestPdf
{
    /// <summary>
    /// Builds a minimal PDF 1.4: object 1 is the catalog, 2 the page tree and 3 the font, and each
    /// page adds a content stream and a page object. Make("x", "y") gives objects 4 to 7 and Kids
    /// [5 0 R 7 0 R].
    /// </summary>
    public static byte[] Make(params string[] pages)
    {
        // Index 1 (object 2) is a placeholder until the kids are known.
        var objects = new List<string> { "<< /Type /Catalog /Pages 2 0 R >>", null, "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>" };
        var kids = new List<string>();
        foreach (var text in pages)
        {
            // Draws the text at (72, 700) in 12-point F1. The text goes into the literal string
            // unescaped.
            string content = $"BT /F1 12 Tf 72 700 Td ({text}) Tj ET";
            // /Length counts chars, which equals bytes because the output is ASCII-encoded;
            // non-ASCII characters become '?'.
            objects.Add($"<< /Length {content.Length} >>\nstream\n{content}\nendstream");
            // List index i holds object i + 1, so Count right after adding the stream is the
            // stream's own object number.
            objects.Add($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 3 0 R >> >> /Contents {objects.Count} 0 R >>");
            kids.Add($"{objects.Count} 0 R");
        }
        objects[1] = $"<< /Type /Pages /Kids [{string.Join(" ", kids)}] /Count {kids.Count} >>";
        var sb = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        for (int i = 0; i < objects.Count; i++)
        {
            // Offsets are taken before each header; they are byte offsets because every char is
            // one ASCII byte.
            offsets.Add(sb.Length);
            sb.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
        }
        int xref = sb.Length;
        // Entry 0 is the free-list head, and each entry is exactly 20 bytes, as the xref format
        // requires.
        sb.Append($"xref\n0 {objects.Count + 1}\n0000000000 65535 f \n");
        foreach (int o in offsets) sb.Append($"{o:D10} 00000 n \n");
        // startxref points at the "xref" keyword recorded just before.
        sb.Append($"trailer\n<< /Size {objects.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return Encoding.ASCII.GetBytes(sb.ToString());
    }
}
