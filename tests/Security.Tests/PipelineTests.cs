/* The token service, drivers and PE checks, the stamp caption, the stores, and one batch through
   JobManager, ProgressTracker and the three workers signing with the SoftHSM2 token. */
using Application.Common.Constants;
using Application.Common.Utilities;
using Application.Services;
using Application.Storages;
using Application.Workers;
using Core.Exceptions;
using Core.Interfaces;
using Core.Models;
using Core.Services;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging.Abstractions;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Xunit;

namespace Security.Tests;

/// <summary>
/// Shares the SoftHsmToken and ApiServerProcess fixtures with SignerTests.
/// </summary>
[Collection("token")]
public class PipelineTests
{
    private readonly SoftHsmToken _token;
    private readonly Signer _signer = new(NullLogger<Signer>.Instance);

    public PipelineTests(SoftHsmToken token, ApiServerProcess api)
    {
        _token = token;
    }

    /// <summary>
    /// An IPdfSigner whose Sign runs the given delegate, so a test can make signing throw or return
    /// a failed result.
    /// </summary>
    private class ThrowingSigner(Func<SignResult> sign) : IPdfSigner
    {
        public SignResult Sign(SignRequest request) => sign();
        public iText.Commons.Bouncycastle.Cert.IX509Certificate[] ConvertHandlesToChain(ISession session, List<IObjectHandle> certHandles) => null;
    }

    [Fact]
    public void Token_service_maps_token_errors_and_reports_missing_device_and_driver()
    {
        // A Pkcs11Exception carrying CKR_DEVICE_REMOVED must be translated into
        // InvalidTokenException with this exact message.
        var removed = new Pkcs11Service(NullLogger<Pkcs11Service>.Instance, new ThrowingSigner(() => throw new Pkcs11Exception("C_Sign", CKR.CKR_DEVICE_REMOVED)));
        var ex = Assert.Throws<InvalidTokenException>(() => removed.SignFile(new SignRequest()));
        Assert.Equal("Thiết bị ký số đã bị rút ra hoặc gặp sự cố. Vui lòng kiểm tra lại.", ex.Message);

        // A returned ErrorMessage must surface as InvalidOperationException carrying that text
        // unchanged.
        var failed = new Pkcs11Service(NullLogger<Pkcs11Service>.Instance, new ThrowingSigner(() => new SignResult { ErrorMessage = "hỏng" }));
        Assert.Equal("hỏng", Assert.Throws<InvalidOperationException>(() => failed.SignFile(new SignRequest())).Message);

        var service = new Pkcs11Service(NullLogger<Pkcs11Service>.Instance, _signer);
        // Assert.Throws requires exactly Exception, not a subclass. ToList forces enumeration in
        // case GetSlots is lazy.
        Assert.Equal("Không phát hiện thiết bị ký số USB nào. Vui lòng kết nối thiết bị để tiếp tục.",
            Assert.Throws<Exception>(() => service.GetSlots().ToList()).Message);
        string vendor = null;
        // A failed login is reported as a null result plus a non-empty message, not as an
        // exception.
        Assert.Null(service.Login(0, SoftHsmToken.Pin, ref vendor, out var message));
        Assert.False(string.IsNullOrEmpty(message));
    }

    [Fact]
    public void Vendor_detection_falls_back_to_bit4id_and_drivers_check_the_pe_machine()
    {
        var manager = new TokenDriverManager();
        // One vendor is matched from the first string and another from the second; empty strings
        // give Unknown, and GetDriver(Unknown) falls back to the vendor the model string matched.
        Assert.Equal(TokenVendor.SafeNet, manager.DetectVendor("Gemalto", null));
        Assert.Equal(TokenVendor.Bit4id, manager.DetectVendor(null, "Bit4id miniLector"));
        Assert.Equal(TokenVendor.Unknown, manager.DetectVendor("", ""));
        Assert.Equal(TokenVendor.Bit4id, manager.GetDriver(TokenVendor.Unknown).Vendor);

        string win64 = Path.Combine(AppContext.BaseDirectory, "Resources", "win64");
        // Both the helper and GetDriverPath(…, true) must resolve to the bundled 64-bit dll in
        // Resources/win64.
        Assert.Equal(Path.Combine(win64, "bit4xpki.dll"), Pkcs11Helper.ExtractBit4idDll());
        Assert.Equal(Path.Combine(win64, "bit4xpki.dll"), manager.GetDriverPath(TokenVendor.Bit4id, true));

        byte[] x86 = File.ReadAllBytes(Path.Combine(win64, "bit4xpki.dll"));
        // Patches two bytes of a copy of the bundled 64-bit dll; the copy, named x86, must be
        // rejected when it stands in the other vendor's driver slot.
        x86[0x84] = 0x4C; x86[0x85] = 0x01;
        File.WriteAllBytes(Path.Combine(win64, "eToken.dll"), x86);
        Assert.Throws<BadImageFormatException>(() => manager.GetDriverPath(TokenVendor.SafeNet, true));
        // A 0x90-byte file of zeros has no valid PE header and must be rejected too.
        File.WriteAllBytes(Path.Combine(win64, "eToken.dll"), new byte[0x90]);
        Assert.Throws<BadImageFormatException>(() => manager.GetDriverPath(TokenVendor.SafeNet, true));
        // Removes the written file so the folder returns to its bundled contents.
        File.Delete(Path.Combine(win64, "eToken.dll"));
    }

    [Fact]
    public void Stamp_caption_makes_a_transparent_square_with_the_text_below()
    {
        // A solid red 100×40 source, so pixels from the stamp can be told apart from the caption
        // and the transparent background.
        using var stamp = new Image<Rgba32>(100, 40, Color.Red);
        using var ms = new MemoryStream();
        stamp.SaveAsPng(ms);
        using var result = Image.Load<Rgba32>(ImageTextHelper.AddTextBelowImage(ms.ToArray(), "Nguyễn Văn An"));
        // The caption output is a 250×250 square even though the source is 100×40.
        Assert.Equal(250, result.Width);
        Assert.Equal(250, result.Height);
        // The stamp is expected to sit centred horizontally in the upper part; (2, 245) near the
        // bottom-left corner stays transparent.
        Assert.Equal(new Rgba32(255, 0, 0, 255), result[125, 50]);
        Assert.Equal(0, result[2, 245].A);
        bool inked = false;
        // Some non-transparent pixel in rows 100–249 shows the caption was drawn below the stamp.
        for (int y = 100; y < 250; y++) for (int x = 0; x < 250; x++) inked |= result[x, y].A > 0;
        Assert.True(inked);

        using var wide = Image.Load<Rgba32>(ImageTextHelper.AddTextBelowImage(ms.ToArray(), "CÔNG TY TNHH THƯƠNG MẠI HOÀNG LONG MINH"));
        // A caption too long for 250 pixels widens the image instead of being cut.
        Assert.True(wide.Width > 250);
    }

    [Fact]
    public async Task Pause_releases_every_waiter_on_resume()
    {
        var pause = new PauseCoordinator();
        pause.Pause();
        // Pausing twice and resuming once must still release all waiters, so pauses are not
        // counted.
        pause.Pause();
        var waiters = Enumerable.Range(0, 3).Select(_ => pause.WaitIfPausedAsync(CancellationToken.None)).ToArray();
        await Task.Delay(50);
        Assert.All(waiters, w => Assert.False(w.IsCompleted));
        pause.Resume();
        // The 5-second timeout fails the test instead of hanging if any waiter is not released.
        await Task.WhenAll(waiters).WaitAsync(TimeSpan.FromSeconds(5));
    }

    [Fact]
    public void Pin_storage_defaults_the_vendor_and_session_store_closes_on_clear()
    {
        var pins = new MemoryUsbPinStorage(new MemoryCache(new MemoryCacheOptions()));
        pins.SetPin(7, "1234");
        // With no vendor set, the storage returns the default vendor string and a null list.
        Assert.Equal((7UL, "1234", "Bit4id", (List<string>)null), pins.GetPinWithVendor());

        // A separate read-only session, so Clear closes it without touching the fixture's main
        // session.
        var session = _token.Slot.OpenSession(SessionType.ReadOnly);
        var store = new SignSessionStore();
        store.SetSession(new SignSession { Session = session, PrivateKey = _token.PrivateKey, Certificates = [] });
        store.Clear();
        Assert.Null(store.GetSession());
        // After Clear the session is closed, so querying it throws.
        Assert.Throws<Pkcs11Exception>(() => session.GetSessionInfo());
    }

    /// <summary>
    /// File ids drive behaviour: "missing" fails the download, "broken" yields non-PDF bytes,
    /// "rejected" fails the upload, and any other id yields a PDF containing the sign-under
    /// keyword.
    /// </summary>
    private class Files : IFileService
    {
        public readonly List<string> Uploaded = new();
        /// <summary>
        /// The "missing" throw happens when the method is called, not as a faulted Task.
        /// </summary>
        public Task<Stream> DownloadFileToSignAsync(string fileId) =>
            fileId == "missing" ? throw new HttpRequestException("404")
            : Task.FromResult<Stream>(new MemoryStream(fileId == "broken" ? "not a pdf"u8.ToArray() : TestPdf.Make("NGUOI KY " + fileId)));
        public Task UploadSignedFileAsync(Stream stream, string fileId)
        {
            if (fileId == "rejected") throw new HttpRequestException("500");
            // Parsing the signature fails the upload of any unsigned file. The cast expects the
            // worker to pass a MemoryStream.
            SignerTests.ReadSignature(((MemoryStream)stream).ToArray(), out _);
            // Locked because uploads may arrive from concurrent work.
            lock (Uploaded) Uploaded.Add(fileId);
            return Task.CompletedTask;
        }
    }

    private class Notifier : IProgressNotifier
    {
        public readonly List<(int, int)> Completions = new();
        public Task NotifyStepProgressAsync(string stepName, int current, int total) => Task.CompletedTask;
        public Task NotifyOverallProgressAsync(Dictionary<string, (int completed, int total)> progressMap) => Task.CompletedTask;
        public Task NotifyErrorAsync(string errorMessage) => Task.CompletedTask;
        public Task NotifyCompleteAsync(int successCount, int errorCount)
        {
            // Only completions are recorded, under a lock, so the test can check how many times
            // the batch finished.
            lock (Completions) Completions.Add((successCount, errorCount));
            return Task.CompletedTask;
        }
    }

    [Fact]
    public async Task Batch_counts_download_sign_and_upload_failures_and_completes_once()
    {
        var tracker = new ProgressTracker();
        var notifier = new Notifier();
        var jobs = new JobManager(tracker, notifier);
        var pause = new PauseCoordinator();
        var files = new Files();
        var sessions = new SignSessionStore();
        // SignWorker takes the token session from this store, so it must be set before any job
        // runs.
        sessions.SetSession(_token.NewSignSession(_signer));
        var builder = new SignRequestBuilder().WithSignUnder(["NGUOI KY"]);
        var pkcs11 = new Pkcs11Service(NullLogger<Pkcs11Service>.Instance, _signer);
        var workers = new WorkerBase[]
        {
            new DownloadFileWorker(files, NullLogger<DownloadFileWorker>.Instance, pause, jobs),
            new SignWorker(pkcs11, sessions, notifier, NullLogger<SignWorker>.Instance, pause, jobs, builder, null),
            new UploadWorker(files, NullLogger<UploadWorker>.Instance, pause, jobs)
        };
        using var cts = new CancellationTokenSource();
        foreach (var w in workers) await w.StartAsync(cts.Token);

        // "a" and "b" succeed, while "missing", "broken" and "rejected" fail at download, sign and
        // upload respectively, giving 2 successes and 3 failures.
        jobs.AddDownloadJob(["a", "missing", "rejected", "broken", "b"]);
        // Waits up to 150 × 100 ms = 15 s for the first completion.
        for (int i = 0; i < 150 && notifier.Completions.Count == 0; i++) await Task.Delay(100);
        // The extra wait lets a duplicate completion arrive, so the single-entry assertion below
        // can catch it.
        await Task.Delay(300);
        foreach (var w in workers) await w.StopAsync(CancellationToken.None);

        Assert.Equal([(2, 3)], notifier.Completions);
        Assert.Equal(["a", "b"], files.Uploaded.OrderBy(f => f));
        // The tracker's counts are back to zero after the batch completes.
        Assert.Equal((0, 0), tracker.GetSuccessAndFailureCount());
    }
}
