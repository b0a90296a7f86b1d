// STAND-IN: the track website's results API, which can't be had here. Bound to 127.0.0.1, it keeps
// what it receives in memory and serves only the routes WelriLix calls: POST /api/results/batch,
// /api/heartbeat and /api/event. Every call must carry X-Api-Key (the key given at start) and
// X-Track-Id, or it answers 401. Each accepted call is written to standard output.
//
//   dotnet run --project stubs/WebsiteApi -- [--port 5200] [--key test-key]
using System.Text.Json;

int port = 5200;
string apiKey = "test-key";
for (int i = 0; i + 1 < args.Length; i += 2)
{
    if (args[i] == "--port") port = int.Parse(args[i + 1]);
    else if (args[i] == "--key") apiKey = args[i + 1];
}
var builder = WebApplication.CreateBuilder();
builder.Logging.ClearProviders();
var app = builder.Build();
var received = new List<JsonElement>();

bool Authorized(HttpContext ctx) =>
    ctx.Request.Headers["X-Api-Key"] == apiKey && !string.IsNullOrEmpty(ctx.Request.Headers["X-Track-Id"]);

IResult Accept(HttpContext ctx, string kind, JsonElement body, string summary)
{
    if (!Authorized(ctx)) return Results.Unauthorized();
    lock (received)
    {
        received.Add(body);
        Console.WriteLine($"{kind} {ctx.Request.Headers["X-Track-Id"]} {summary}");
    }
    return Results.Ok(new { ok = true });
}

app.MapPost("/api/results/batch", (HttpContext ctx, JsonElement body) =>
    Accept(ctx, "batch", body, string.Join(",", body.EnumerateArray().Select(r =>
        r.TryGetProperty("driverName", out var n) ? n.GetString() : "?"))));
app.MapPost("/api/heartbeat", (HttpContext ctx, JsonElement body) =>
    Accept(ctx, "heartbeat", body, body.TryGetProperty("queuedResults", out var q) ? q.ToString() : ""));
app.MapPost("/api/event", (HttpContext ctx, JsonElement body) =>
    Accept(ctx, "event", body, body.TryGetProperty("eventName", out var n) ? n.GetString() ?? "" : ""));

app.Lifetime.ApplicationStarted.Register(() => Console.WriteLine($"Website API stand-in on http://127.0.0.1:{port}"));
app.Run($"http://127.0.0.1:{port}");
