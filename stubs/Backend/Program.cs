// Stand-in for the product's backend (PROJECT.md, "Stand-ins"): one minimal-API program serving only
// what the client calls, doing the real work on what it receives. Files live under --data (default: a
// fresh temp folder). Start: dotnet run --project stubs/Backend -- --urls http://127.0.0.1:5080
using System.Text.Json;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();
var data = app.Configuration["data"] ?? Path.Combine(Path.GetTempPath(), "backend-" + Guid.NewGuid().ToString("N"));
Directory.CreateDirectory(data);

// Telemetry ingest: each batch is stored under its batch_id, the idempotency key, so a retry of the
// same batch replaces rather than duplicates it.
app.MapPost("/v1/batches", async (HttpRequest req) =>
{
    if (req.Headers.Authorization.ToString() is not { Length: > 7 } auth || !auth.StartsWith("Bearer ")) return Results.Unauthorized();
    using var body = await JsonDocument.ParseAsync(req.Body);
    if (!body.RootElement.TryGetProperty("batch_id", out var id) || !Guid.TryParse(id.GetString(), out var batchId))
        return Results.BadRequest();
    var dir = Directory.CreateDirectory(Path.Combine(data, "telemetry")).FullName;
    await File.WriteAllTextAsync(Path.Combine(dir, batchId.ToString("N") + ".json"), body.RootElement.GetRawText());
    return Results.Accepted();
});

// Update feed: {feed}/releases.{channel}.json and the packages it names, served from the data folder's
// feed/ as the tests lay them out; ranges are honoured so a cut-off download can resume.
app.MapGet("/win/{file}", (string file) =>
{
    var path = Path.Combine(data, "feed", Path.GetFileName(file));
    return File.Exists(path)
        ? Results.File(path, file.EndsWith(".json") ? "application/json" : "application/octet-stream", enableRangeProcessing: true)
        : Results.NotFound();
});

app.Run();
