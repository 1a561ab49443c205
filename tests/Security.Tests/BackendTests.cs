/* The backend through its real start and DI (WebApplicationFactory over Program) against the
   stubs/ApiServer process: launcher calls, sign-in, the files page, the token section, a token login
   and a signed batch with live completion through the hub, and an API error reaching the page. */
using System.Net;
using System.Net.Http.Json;
using Application.Services;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Xunit;

namespace Security.Tests;

/// <summary>
/// Starts the real Program in memory with the API base URL pointed at the API process and the TSA
/// URL at base plus "Tsa".
/// </summary>
public class Backend(string apiBaseUrl) : WebApplicationFactory<Program>
{
    protected override void ConfigureWebHost(Microsoft.AspNetCore.Hosting.IWebHostBuilder builder)
    {
        builder.UseSetting("ApiSettings:BaseUrl", apiBaseUrl);
        builder.UseSetting("ApiSettings:TsaUrl", apiBaseUrl + "Tsa");
    }

    /// <summary>
    /// AllowAutoRedirect is off so tests see each 302 and its Location; the factory client keeps
    /// cookies between calls, which is how sign-in persists.
    /// </summary>
    public HttpClient Browser() => CreateClient(new WebApplicationFactoryClientOptions
        { BaseAddress = new Uri("https://localhost"), AllowAutoRedirect = false });

    /// <summary>
    /// A redirect is the sign of a good login; a wrong password returns the page with a message
    /// instead.
    /// </summary>
    public async Task<HttpClient> SignedIn()
    {
        var client = Browser();
        var reply = await client.PostAsync("/Account/Login", new FormUrlEncodedContent(new Dictionary<string, string>
            { ["username"] = "admin", ["password"] = "Admin@123" }));
        Assert.Equal(HttpStatusCode.Redirect, reply.StatusCode);
        return client;
    }
}

/// <summary>
/// Tests in the "token" collection run one at a time and share the token and API process fixtures.
/// </summary>
[Collection("token")]
public class BackendTests : IDisposable
{
    /// <summary>
    /// Id of the file whose number HS-2024-003 moves to the signed list after the batch.
    /// </summary>
    private const string ThirdFile = "1a000000-0000-4000-8000-000000000003";
    private readonly SoftHsmToken _token;
    private readonly ApiServerProcess _api;
    private readonly Backend _backend;

    /// <summary>
    /// Each test gets its own Backend over the shared API process, and Dispose releases it.
    /// </summary>
    public BackendTests(SoftHsmToken token, ApiServerProcess api)
    {
        _token = token;
        _api = api;
        _backend = new Backend(api.BaseUrl);
    }

    public void Dispose() => _backend.Dispose();

    [Fact]
    public async Task Launcher_calls_ready_and_stop_with_its_token_only()
    {
        // A separate factory is used because this test asks the host to stop.
        using var backend = new Backend(_api.BaseUrl);
        var client = backend.Browser();
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/Account/Ready")).StatusCode);
        var lifetime = backend.Services.GetRequiredService<IHostApplicationLifetime>();
        // A wrong access token gets 401 and does not request a stop; only the right token does.
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("/Account/Stop?access_token=wrong")).StatusCode);
        Assert.False(lifetime.ApplicationStopping.IsCancellationRequested);
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/Account/Stop?access_token=YOUR_ACCESS_TOKEN")).StatusCode);
        Assert.True(lifetime.ApplicationStopping.IsCancellationRequested);
    }

    [Fact]
    public async Task Sign_in_keeps_the_token_cookie_and_a_wrong_password_is_shown()
    {
        var client = _backend.Browser();
        var bad = await client.PostAsync("/Account/Login", new FormUrlEncodedContent(new Dictionary<string, string>
            { ["username"] = "admin", ["password"] = "sai" }));
        Assert.Contains("Sai tên đăng nhập hoặc mật khẩu", await bad.Content.ReadAsStringAsync());
        // Without a session, "/" redirects to /Account/Login.
        Assert.Equal("/Account/Login", (await client.GetAsync("/")).Headers.Location.OriginalString);

        client = await _backend.SignedIn();
        var home = await client.GetAsync("/");
        Assert.Equal(HttpStatusCode.OK, home.StatusCode);
        Assert.Contains("Xin chào Nguyễn Văn An", await home.Content.ReadAsStringAsync());

        await client.GetAsync("/Account/Logout");
        Assert.Equal(HttpStatusCode.Redirect, (await client.GetAsync("/")).StatusCode);
    }

    [Fact]
    public async Task Files_page_lists_by_status_and_date_and_shows_the_no_token_message()
    {
        var client = await _backend.SignedIn();
        // Status 0 lists 001 and 002 but not 004 or 005, Status 1 lists 004, and inputData narrows
        // the list by text.
        string unsigned = await client.GetStringAsync("/Home/Index?Status=0");
        Assert.Contains("HS-2024-001", unsigned);
        Assert.Contains("HS-2024-002", unsigned);
        Assert.DoesNotContain("HS-2024-004", unsigned);
        Assert.DoesNotContain("HS-2024-005", unsigned);
        Assert.Contains("<option value=\"1\">Đã ký</option>", unsigned);
        // No token driver is found at this point, so the page shows the no-device message.
        Assert.Contains("Không phát hiện thiết bị ký số USB nào", unsigned);

        Assert.Contains("HS-2024-004", await client.GetStringAsync("/Home/Index?Status=1"));
        string searched = await client.GetStringAsync("/Home/Index?Status=0&inputData=Dung");
        Assert.Contains("HS-2024-002", searched);
        Assert.DoesNotContain("HS-2024-001", searched);
    }

    [Fact]
    public async Task Token_login_keeps_its_session_and_a_batch_is_signed_uploaded_and_reported_and_a_repeat_start_is_refused()
    {
        var client = await _backend.SignedIn();
        // Once the token service has passed its driver check, SoftHSM2 goes in the driver's place.
        _backend.Services.GetRequiredService<IPkcs11Service>();
        // The driver path becomes a symbolic link to the SoftHSM2 library, so token calls reach
        // SoftHSM2.
        string driver = Path.Combine(AppContext.BaseDirectory, "Resources", "win64", "bit4xpki.dll");
        File.Delete(driver);
        File.CreateSymbolicLink(driver, "/usr/lib/softhsm/libsofthsm2.so");
        try
        {
            await SignThroughTokenLogin(client);
        }
        finally
        {
            // Puts the original driver file back from the repository copy and opens the shared
            // token again for later tests in the collection.
            File.Delete(driver);
            File.Copy(Path.Combine(Repo.Root, "stubs", "Resources", "win64", "bit4xpki.dll"), driver);
            _token.Open();
        }
    }

    private async Task SignThroughTokenLogin(HttpClient client)
    {
        string slot = _token.Slot.SlotId.ToString();
        // A wrong PIN first, whose error must show on the page, then the right PIN.
        await client.PostAsync("/Home/TokenLogin", new FormUrlEncodedContent(new Dictionary<string, string> { ["slotId"] = slot, ["pin"] = "000000" }));
        Assert.Contains("PIN không đúng", await client.GetStringAsync("/Home/Index"));
        await client.PostAsync("/Home/TokenLogin", new FormUrlEncodedContent(new Dictionary<string, string> { ["slotId"] = slot, ["pin"] = SoftHsmToken.Pin }));
        string page = await client.GetStringAsync("/Home/Index");
        Assert.Contains("Đăng nhập token thành công: Nguyen Van An", page);
        Assert.Contains("Người ký:", page);
        Assert.DoesNotContain("slot-message", page);

        var done = new TaskCompletionSource<(int, int)>();
        // The hub runs through the test server's in-memory handler, which carries plain HTTP
        // requests, so long polling is chosen.
        var hub = new HubConnectionBuilder().WithUrl(new Uri(_backend.Server.BaseAddress, "progressHub"), o =>
        {
            o.HttpMessageHandlerFactory = _ => _backend.Server.CreateHandler();
            o.Transports = HttpTransportType.LongPolling;
        }).Build();
        hub.On<int, int>("Complete", (ok, failed) => done.TrySetResult((ok, failed)));
        // The hub is connected before StartSign so the Complete message cannot arrive before
        // anyone is listening.
        await hub.StartAsync();

        var start = new MultipartFormDataContent { { new StringContent(ThirdFile), "ids" } };
        Assert.Equal(HttpStatusCode.Redirect, (await client.PostAsync("/Home/StartSign", start)).StatusCode);
        // One file signed and none failed must be reported within 30 seconds.
        Assert.Equal((1, 0), await done.Task.WaitAsync(TimeSpan.FromSeconds(30)));

        var repeat = new MultipartFormDataContent { { new StringContent(ThirdFile), "ids" } };
        // Starting the same id again must be refused with the in-progress message.
        await client.PostAsync("/Home/StartSign", repeat);
        Assert.Contains("đang được xử lý", await client.GetStringAsync("/Home/Index"));

        Assert.Contains("HS-2024-003", await client.GetStringAsync("/Home/Index?Status=1"));
        // The signed PDF is fetched from the API and its signature checked against the token's
        // leaf certificate.
        var pdf = await _api.Http.PostAsync("File/Download", JsonContent.Create(new { id = ThirdFile }));
        Assert.True(SignerTests.ReadSignature(await pdf.Content.ReadAsByteArrayAsync(), out _).Verify(_token.Leaf));
        await hub.DisposeAsync();
    }

    [Fact]
    public async Task Error_logs_are_posted_to_the_api()
    {
        // A unique marker makes the match come only from this run; the error must reach the API's
        // log file, while the warning must not.
        string marker = Guid.NewGuid().ToString("N");
        _backend.Services.GetRequiredService<Microsoft.Extensions.Logging.ILogger<BackendTests>>().LogError("Lỗi thử {Marker}", marker);
        _backend.Services.GetRequiredService<Microsoft.Extensions.Logging.ILogger<BackendTests>>().LogWarning("Cảnh báo {Marker}", marker + "w");
        string logs = Path.Combine(Repo.Root, "stubs", "ApiServer", "bin", "Debug", "net10.0", "data", "runtime", "logs.jsonl");
        // The entry arrives after LogError returns, so the file is polled up to 50 times, 100 ms
        // apart (about 5 s).
        for (int i = 0; i < 50 && !(File.Exists(logs) && File.ReadAllText(logs).Contains(marker)); i++) await Task.Delay(100);
        Assert.Contains(marker, File.ReadAllText(logs));
        Assert.DoesNotContain(marker + "w", File.ReadAllText(logs));
    }

    [Fact]
    public async Task An_api_error_sends_the_user_back_to_sign_in()
    {
        var client = _backend.Browser();
        // An expired AccessToken cookie makes the API call fail, and the backend must answer with
        // a redirect to sign-in.
        client.DefaultRequestHeaders.Add("Cookie", "AccessToken=expired");
        var reply = await client.GetAsync("/Home/Index");
        Assert.Equal(HttpStatusCode.Redirect, reply.StatusCode);
        Assert.Equal("/Account/Login", reply.Headers.Location.OriginalString);

        // A success whose payload does not fit the caller's type is an error, not an empty answer.
        var api = new ALVOVIA.Services.ApiClient(new HttpClient { BaseAddress = new Uri(_api.BaseUrl) }, null);
        // useBearer false sends the call without a token; the Health reply does not fit User, so a
        // JsonException must be thrown.
        await Assert.ThrowsAnyAsync<Newtonsoft.Json.JsonException>(() => api.GetAsync<Core.Models.User>("Common/Health", useBearer: false));
    }
}
