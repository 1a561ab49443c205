/*
 * Stand-in for SeaweedFS, the outside file store (not on these machines), master and volume server
 * in one small app: GET /dir/assign hands out a new file id with this server's address, POST /{fid}
 * stores the uploaded file for real in a folder, and GET /{fid} returns it. Start it with --urls.
 */
using System.Text.Json;

var app = WebApplication.CreateBuilder(args).Build();
string store = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "seaweedfs-standin")).FullName;
long next = DateTime.UtcNow.Ticks;
var names = new JsonSerializerOptions { PropertyNamingPolicy = null };

app.MapGet("/dir/assign", (HttpRequest request, int? count, string collection) =>
{
    string host = request.Host.Value;
    string fid = $"{(string.IsNullOrEmpty(collection) ? 1 : 2)},{Interlocked.Increment(ref next):x}";
    return Results.Json(new { fid, url = host, publicUrl = host, count = count ?? 1 }, names);
});

app.MapPost("/{volume},{key}", async (string volume, string key, HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    if (form.Files.Count == 0) return Results.Json(new { error = "no file" }, names, statusCode: 400);
    var file = form.Files[0];
    string path = Path.Combine(store, volume + "_" + key);
    using (var fs = File.Create(path)) await file.CopyToAsync(fs);
    return Results.Json(new { name = file.FileName, size = file.Length }, names, statusCode: 201);
});

app.MapGet("/{volume},{key}", (string volume, string key) =>
{
    string path = Path.Combine(store, volume + "_" + key);
    return File.Exists(path) ? Results.File(path, "application/octet-stream") : Results.NotFound();
});

app.Run();
