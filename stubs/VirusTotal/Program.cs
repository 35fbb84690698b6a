// Stand-in for the VirusTotal API v3, for local runs and tests; it is not the real service.
// It answers the two calls CookieGuard makes: POST /api/v3/files keeps the uploaded bytes under a
// new analysis ID, and GET /api/v3/analyses/{id} reports one engine whose verdict is that of the
// first signature below whose text marker stands in those bytes, or null when none does. With
// --QueueSeconds N an analysis stays queued, with no results, for N seconds after its upload.
using System.Collections.Concurrent;
using System.Text;

var signatures = new (string Marker, string Verdict)[]
{
    ("REDLINE-STEALER-SAMPLE", "Trojan.RedLine.Gen"),
    (@"X5O!P%@AP[4\PZX54(P^)7CC)7}$EICAR-STANDARD-ANTIVIRUS-TEST-FILE!$H+H*", "EICAR-Test-File"),
};
var files = new ConcurrentDictionary<string, (byte[] Bytes, DateTime Uploaded)>();

var app = WebApplication.CreateBuilder(args).Build();
var queued = TimeSpan.FromSeconds(app.Configuration.GetValue("QueueSeconds", 0));

app.MapPost("/api/v3/files", async (HttpRequest request) =>
{
    var file = (await request.ReadFormAsync()).Files["file"];
    using var bytes = new MemoryStream();
    await file.CopyToAsync(bytes);
    var id = Guid.NewGuid().ToString("N");
    files[id] = (bytes.ToArray(), DateTime.UtcNow);
    return Results.Json(new { data = new { type = "analysis", id } });
});

app.MapGet("/api/v3/analyses/{id}", (string id) =>
{
    if (!files.TryGetValue(id, out var file)) return Results.NotFound();
    var results = new Dictionary<string, object>();
    var status = DateTime.UtcNow - file.Uploaded < queued ? "queued" : "completed";
    if (status == "completed")
    {
        var text = Encoding.Latin1.GetString(file.Bytes);
        results["StandIn"] = new { result = signatures.FirstOrDefault(s => text.Contains(s.Marker)).Verdict };
    }
    return Results.Json(new { data = new { id, type = "analysis", attributes = new { status, results } } });
});

app.Run();
