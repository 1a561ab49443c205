/*
 * Stand-in for the remote API (ApiSettings:BaseUrl) and its time-stamp server (ApiSettings:TsaUrl),
 * which are not on these machines. A small ASP.NET Core app on loopback that does their work for
 * real from the files under data/: users (sign-in with a random token), system keys, and files to
 * sign (their PDFs in data/pdf, carrying the backend's signing keywords), listed with filters and paging, downloaded, and replaced by
 * their signed upload (status becomes signed). Logs posted with the ApiKey header are kept in a
 * file, and /api/Tsa answers RFC 3161 requests with a certificate made at start. Every reply is
 * the envelope the backend's ApiClient reads; errors carry isError and their text in Object.
 */
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Core.Models;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tsp;
using Org.BouncyCastle.X509;
using RandomNumberGenerator = System.Security.Cryptography.RandomNumberGenerator;

// Serves the backend's API routes and an RFC 3161 time-stamp endpoint on loopback, working from
// data files read once at start. Handlers share the in-memory sign-in tokens and files, so changes
// to the data files take effect only after a restart, and signed uploads go to data/runtime, not
// data/pdf.
var builder = WebApplication.CreateBuilder(args);
builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = null);
var app = builder.Build();

var config = app.Configuration;
string dataDir = Path.Combine(AppContext.BaseDirectory, config["DataFolder"] ?? "data");
string runtimeDir = Directory.CreateDirectory(Path.Combine(dataDir, "runtime")).FullName;
var json = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
T Load<T>(string name) => JsonSerializer.Deserialize<T>(File.ReadAllText(Path.Combine(dataDir, name)), json);

var users = Load<List<JsonObject>>("users.json");
var systemKeys = Load<List<SystemKey>>("systemkeys.json");
var files = new ConcurrentDictionary<Guid, StoredFile>();
foreach (var f in Load<List<JsonObject>>("files.json"))
{
    var file = f.Deserialize<StoredFile>(json);
    file.CreateDate = DateTime.Today.AddDays(-(int)f["DaysAgo"]);
    file.Pdf = File.ReadAllBytes(Path.Combine(dataDir, "pdf", file.Id + ".pdf"));
    files[file.Id] = file;
}
var tokens = new ConcurrentDictionary<string, (JsonObject User, DateTime Expires)>();
var tsa = TimeStamper.Create();

IResult Ok(object value) => Results.Json(new { Status = 1, StatusCode = 200, Object = value, isError = false, isOk = true });
IResult Error(int statusCode, string message) =>
    Results.Json(new { Status = -1, StatusCode = statusCode, Object = "[MessageForUser] " + message, isError = true, isOk = false });
JsonObject CurrentUser(HttpRequest request)
{
    string auth = request.Headers.Authorization.ToString();
    string token = auth.StartsWith("Bearer ") ? auth[7..] : "";
    return tokens.TryGetValue(token, out var t) && t.Expires > DateTime.Now ? t.User : null;
}
IResult Unauthorized() => Error(401, "Phiên đăng nhập đã hết hạn, vui lòng đăng nhập lại");

var api = app.MapGroup("/api");

api.MapGet("/Common/Health", () => Ok("OK"));

api.MapGet("/Common/GetSystemKey", (string key, HttpRequest request) =>
    CurrentUser(request) == null ? Unauthorized()
        : Ok(systemKeys.Where(k => k.CodeKey == key && !k.IsDelete).OrderBy(k => k.SortOrder).ToList()));

api.MapPost("/Account/Login", (LoginRequest login) =>
{
    var user = users.FirstOrDefault(u => string.Equals((string)u["Username"], login.UserName, StringComparison.OrdinalIgnoreCase)
                                         && (string)u["Password"] == login.Password);
    if (user == null) return Error(400, "Sai tên đăng nhập hoặc mật khẩu");
    string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
    var expires = DateTime.Now.AddHours(config.GetValue("TokenHours", 12));
    tokens[token] = (user, expires);
    var reply = user.Deserialize<UserToken>(json);
    reply.ID = Guid.NewGuid();
    reply.Token = token;
    reply.CreateDate = DateTime.Now;
    reply.ExpiredDate = expires;
    return Ok(reply);
});

api.MapGet("/Account/GetCurrentUser", (HttpRequest request) =>
{
    var user = CurrentUser(request);
    if (user == null) return Unauthorized();
    var reply = user.Deserialize<User>(json);
    reply.UserName = (string)user["Username"];
    return Ok(reply);
});

api.MapPost("/File/GetFilesToSign", (FilesRequest r, HttpRequest request) =>
{
    if (CurrentUser(request) == null) return Unauthorized();
    var matches = files.Values
        .Where(f => f.Status == r.Status)
        .Where(f => string.IsNullOrWhiteSpace(r.inputData)
                    || f.DossierCode.Contains(r.inputData.Trim(), StringComparison.OrdinalIgnoreCase)
                    || f.Fullname.Contains(r.inputData.Trim(), StringComparison.OrdinalIgnoreCase))
        .Where(f => f.CreateDate >= r.fromDate.Date && f.CreateDate <= r.endDate.Date.AddDays(1).AddTicks(-1))
        .OrderByDescending(f => f.CreateDate).ToList();
    int pageSize = r.PageSize > 0 ? r.PageSize : 50, page = Math.Max(1, r.CurrentPage);
    return Ok(new { Total = matches.Count, data = matches.Skip((page - 1) * pageSize).Take(pageSize) });
});

api.MapPost("/File/Download", (IdRequest r) =>
    files.TryGetValue(r.id, out var f) ? Results.File(f.Pdf, "application/pdf", f.DossierCode + ".pdf") : Results.NotFound());

api.MapPost("/File/Upload", async (HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    if (!Guid.TryParse(form["id"], out var id) || !files.TryGetValue(id, out var f) || form.Files.Count == 0)
        return Error(404, "Không tìm thấy file cần ký");
    using var ms = new MemoryStream();
    await form.Files[0].CopyToAsync(ms);
    if (!Encoding.ASCII.GetString(ms.ToArray(), 0, Math.Min(5, (int)ms.Length)).StartsWith("%PDF"))
        return Error(400, "File tải lên không phải PDF");
    f.Pdf = ms.ToArray();
    f.Status = 1;
    f.IsSuccess = true;
    await File.WriteAllBytesAsync(Path.Combine(runtimeDir, f.Id + ".pdf"), f.Pdf);
    return Ok(f.Id);
});

api.MapPost("/Log/WriteLog", async (HttpRequest request) =>
{
    if (request.Headers["ApiKey"] != config["LogApiKey"]) return Error(401, "Sai ApiKey");
    using var reader = new StreamReader(request.Body);
    var logs = JsonNode.Parse(await reader.ReadToEndAsync()).AsArray();
    await File.AppendAllLinesAsync(Path.Combine(runtimeDir, "logs.jsonl"), logs.Select(l => l.ToJsonString()));
    return Ok(logs.Count);
});

api.MapPost("/Tsa", async (HttpRequest request) =>
{
    using var ms = new MemoryStream();
    await request.Body.CopyToAsync(ms);
    return Results.Bytes(tsa.Respond(ms.ToArray()), "application/timestamp-reply");
});

app.Run();

record LoginRequest(string UserName, string Password);
record IdRequest(Guid id);

class FilesRequest
{
    public int Status { get; set; }
    public string inputData { get; set; }
    public DateTime fromDate { get; set; } = DateTime.Now.AddMonths(-1);
    public DateTime endDate { get; set; } = DateTime.Now;
    public int PageSize { get; set; } = 50;
    public int CurrentPage { get; set; } = 1;
}

class StoredFile
{
    public Guid Id { get; set; }
    public string DossierCode { get; set; }
    public string Fullname { get; set; }
    public string Email { get; set; }
    public int Status { get; set; }
    public bool IsSuccess { get; set; }
    public DateTime CreateDate { get; set; }
    [System.Text.Json.Serialization.JsonIgnore]
    public byte[] Pdf { get; set; }
}

/// <summary>RFC 3161 responder with a time-stamping certificate made at start.</summary>
class TimeStamper
{
    private readonly TimeStampResponseGenerator _generator;
    private long _serial;

    private TimeStamper(TimeStampResponseGenerator generator) { _generator = generator; }

    /// <summary>
    /// A public time-stamp authority signs with a certificate that chains to a trusted authority;
    /// this one signs with a self-signed key pair made anew at each start, so its tokens chain to
    /// nothing a verifier trusts by default.
    /// </summary>
    public static TimeStamper Create()
    {
        var keyGen = new RsaKeyPairGenerator();
        keyGen.Init(new KeyGenerationParameters(new SecureRandom(), 2048));
        AsymmetricCipherKeyPair keys = keyGen.GenerateKeyPair();
        var name = new X509Name("CN=Stand-in TSA, O=Security, C=VN");
        var certGen = new X509V3CertificateGenerator();
        certGen.SetSerialNumber(BigInteger.One);
        certGen.SetIssuerDN(name);
        certGen.SetSubjectDN(name);
        certGen.SetNotBefore(DateTime.UtcNow.AddDays(-1));
        certGen.SetNotAfter(DateTime.UtcNow.AddYears(5));
        certGen.SetPublicKey(keys.Public);
        certGen.AddExtension(X509Extensions.ExtendedKeyUsage, true, new ExtendedKeyUsage(KeyPurposeID.id_kp_timeStamping));
        X509Certificate cert = certGen.Generate(new Asn1SignatureFactory("SHA256WithRSA", keys.Private));
        var tokenGen = new TimeStampTokenGenerator(keys.Private, cert, TspAlgorithms.Sha256, "1.2.3.4.1");
        return new TimeStamper(new TimeStampResponseGenerator(tokenGen, TspAlgorithms.Allowed));
    }

    public byte[] Respond(byte[] requestBytes)
    {
        var request = new TimeStampRequest(requestBytes);
        // The serial number counts up from 1 again after each restart, and the time is the local
        // machine's clock.
        return _generator.Generate(request, BigInteger.ValueOf(Interlocked.Increment(ref _serial)), DateTime.UtcNow).GetEncoded();
    }
}
