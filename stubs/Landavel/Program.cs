// STAND-IN: the LANDAVEL API, which can't be had here. Bound to 127.0.0.1, it serves the GET
// routes WelriLix calls (race types, venues, events, one event, race classes, an event's entries)
// from a JSON data file given at start, and takes timing runs on POST api/timing/runs (and /batch),
// answering Inserted the first time an ExternalRunId is seen and Updated after that. LANDAVEL sends
// the status as a number: 0 Inserted, 1 Updated. Each run is written to standard output.
//
//   dotnet run --project stubs/Landavel -- [--port 5300] [--data <absolute path>]
//
// Without --data it serves sample-data.json beside it. The data file: { "raceTypes": [...], "venues": [...], "events": [...], "raceClasses": [...],
//                  "entries": { "<eventId>": [...] } }, in LANDAVEL's JSON shapes.
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;

int port = 5300;
string dataFile = Path.Combine(AppContext.BaseDirectory, "sample-data.json");
for (int i = 0; i + 1 < args.Length; i += 2)
{
    if (args[i] == "--port") port = int.Parse(args[i + 1]);
    else if (args[i] == "--data") dataFile = args[i + 1];
}
var data = JsonNode.Parse(File.ReadAllText(dataFile))!.AsObject();
var builder = WebApplication.CreateBuilder();
builder.Logging.ClearProviders();
var app = builder.Build();
var runs = new ConcurrentDictionary<string, JsonObject>();

JsonArray Section(string name) => data[name] as JsonArray ?? new JsonArray();
bool Matches(JsonNode? item, string property, string? value) =>
    value is null || string.Equals(item?[property]?.ToString(), value, StringComparison.OrdinalIgnoreCase);
IResult Json(JsonNode? node) => Results.Content(node?.ToJsonString() ?? "null", "application/json");

app.MapGet("/api/racetypes", () => Json(Section("raceTypes")));
app.MapGet("/api/fans/venues", () => Json(Section("venues")));
app.MapGet("/api/events", (Guid? raceTypeId, string? status) =>
    Json(new JsonArray(Section("events").Where(e => Matches(e, "raceTypeId", raceTypeId?.ToString())
        && Matches(e, "status", status)).Select(e => e!.DeepClone()).ToArray())));
app.MapGet("/api/events/{id:guid}", (Guid id) =>
    Section("events").FirstOrDefault(e => Matches(e, "id", id.ToString())) is { } ev ? Json(ev) : Results.NotFound());
app.MapGet("/api/raceclasses", () => Json(Section("raceClasses")));
app.MapGet("/api/raceclasses/by-racetype/{id:guid}", (Guid id) =>
    Json(new JsonArray(Section("raceClasses").Where(c => Matches(c, "raceTypeId", id.ToString())).Select(c => c!.DeepClone()).ToArray())));
app.MapGet("/api/fans/events/{id:guid}/entries", (Guid id) =>
    Json((data["entries"]?[id.ToString()] as JsonArray) ?? new JsonArray()));

JsonObject Ingest(JsonObject run)
{
    var externalId = run["externalRunId"]?.ToString() ?? run["ExternalRunId"]?.ToString() ?? "";
    bool inserted = runs.TryAdd(externalId, run);
    if (!inserted) runs[externalId] = run;
    var lane = run["lane"] ?? run["Lane"];
    var car = run["carNumber"] ?? run["CarNumber"];
    Console.WriteLine($"run {externalId} {(inserted ? "Inserted" : "Updated")} lane={lane} car={car}");
    return new JsonObject
    {
        ["externalRunId"] = externalId,
        ["timeSlipId"] = Guid.NewGuid().ToString(),
        ["status"] = inserted ? 0 : 1,
        ["message"] = inserted ? "Inserted" : "Updated",
    };
}

app.MapPost("/api/timing/runs", (JsonObject run) => Results.Ok(Ingest(run)));
app.MapPost("/api/timing/runs/batch", (JsonArray batch) =>
    Results.Ok(new JsonArray(batch.OfType<JsonObject>().Select(r => (JsonNode)Ingest(r)).ToArray())));

app.Lifetime.ApplicationStarted.Register(() => Console.WriteLine($"LANDAVEL stand-in on http://127.0.0.1:{port}"));
app.Run($"http://127.0.0.1:{port}");
