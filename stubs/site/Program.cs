// Stand-in for the How's My Day website, which can't be had here: only what the desktop shell
// calls. Pages are plain HTML whose title names the path; the signed-in API serves what the data
// file says (the site's astrology is not rebuilt); updates come from the newest HowsMyDay*.exe in
// --updates. Run: dotnet run --project stubs/site -- --urls http://127.0.0.1:5080 [--data FILE] [--updates DIR]
using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

var app = WebApplication.Create(args);
var dataFile = app.Configuration["data"] ?? Path.Combine(AppContext.BaseDirectory, "data.json");
var updates = app.Configuration["updates"];

// The data file is read at each request, so a run can edit it.
JsonNode Data() => JsonNode.Parse(File.ReadAllText(dataFile))!;

JsonNode? User(HttpRequest req)
{
    var auth = req.Headers.Authorization.ToString();
    if (!auth.StartsWith("Bearer ")) return null;
    return Data()["users"]!.AsArray().FirstOrDefault(u => (string?)u!["token"] == auth[7..]);
}

// A reminder's "at" is an ISO time, or a time of day such as "09:30": its next coming.
DateTimeOffset At(string at)
{
    if (!TimeSpan.TryParse(at, out var time)) return DateTimeOffset.Parse(at);
    var t = new DateTimeOffset(DateTime.Today + time);
    return t < DateTimeOffset.Now ? t.AddDays(1) : t;
}

(string File, FileVersionInfo Info)? Newest() =>
    updates == null || !Directory.Exists(updates) ? null :
    Directory.GetFiles(updates, "HowsMyDay*.exe").Select(f => (f, FileVersionInfo.GetVersionInfo(f)))
        .Where(x => Version.TryParse(x.Item2.FileVersion, out _))
        .OrderByDescending(x => Version.Parse(x.Item2.FileVersion!)).Select(x => ((string, FileVersionInfo)?)x).FirstOrDefault();

app.MapGet("/api/desktop/latest", () =>
{
    if (Newest() is not var (file, info)) return Results.Json(new { available = false });
    var notes = Path.Combine(Path.GetDirectoryName(file)!, "notes.txt");
    return Results.Json(new
    {
        available = true, version = info.FileVersion, label = info.ProductVersion?.Split('+')[0],
        size = new FileInfo(file).Length, sha256 = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(file))),
        url = "/download/windows", notes = File.Exists(notes) ? File.ReadAllText(notes).Trim() : null,
    });
});

app.MapGet("/download/windows", () => Newest() is var (file, _)
    ? Results.File(file, "application/octet-stream", Path.GetFileName(file)) : Results.NotFound());

app.MapGet("/api/reminders/upcoming", (HttpRequest req, int hours) =>
{
    if (User(req) is not { } user) return Results.Unauthorized();
    var now = DateTimeOffset.Now;
    return Results.Json(user["reminders"]!.AsArray()
        .Select(r => (r, at: At((string)r!["at"]!)))
        .Where(x => x.at >= now && x.at <= now.AddHours(hours))
        .Select(x => new { id = (string?)x.r!["id"], title = (string?)x.r["title"], body = (string?)x.r["body"], at = x.at, link = (string?)x.r["link"], sound = (string?)x.r["sound"] }));
});

app.MapGet("/api/profiles", (HttpRequest req) => User(req) is { } user
    ? Results.Json(user["profiles"]!.AsArray().Select(p => new { id = (string?)p!["id"], name = (string?)p["name"], isPrimary = (bool?)p["isPrimary"] ?? false }))
    : Results.Unauthorized());

app.MapGet("/api/profiles/{id}/today", (HttpRequest req, string id) =>
{
    if (User(req) is not { } user) return Results.Unauthorized();
    var p = user["profiles"]!.AsArray().FirstOrDefault(p => (string?)p!["id"] == id);
    return p?["today"] is { } report ? Results.Json(new { report }) : Results.NotFound();
});

// Any other page: plain HTML whose title names the path.
app.MapFallback((HttpRequest req) =>
{
    var path = WebUtility.HtmlEncode(req.Path.Value);
    return Results.Content($"<!doctype html><html><head><title>How's My Day - {path}</title></head>" +
        $"<body style=\"background:#03040a;color:#c9c9d4;font:15px sans-serif\"><h1>{path}</h1><p>A page of the site stand-in.</p></body></html>", "text/html");
});

app.Run();
