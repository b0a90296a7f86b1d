// STAND-IN: the VelbeTia cloud and its licence registry, which can't be had here. A small working
// replacement bound to 127.0.0.1 that keeps everything in memory and serves only the routes
// WelriLix calls: install registration, results, the live feed, event publishing with online
// registration (entries come from racers' submissions to the public route), and licence requests.
// As a licence-server stand-in it never approves: a lookup answers 404 or Pending.
// Each stored item is also written to standard output, one line each.
//
//   dotnet run --project stubs/CloudServer -- [--port 5100]
using System.Collections.Concurrent;
using VelbeTia.Contracts;

int port = args.Length > 1 && args[0] == "--port" ? int.Parse(args[1]) : 5100;
var builder = WebApplication.CreateBuilder();
builder.Logging.ClearProviders();
var app = builder.Build();
string baseUrl = $"http://127.0.0.1:{port}";

var installs = new ConcurrentDictionary<Guid, string>();          // install key -> track name
var events = new ConcurrentDictionary<string, PublishedEvent>();  // "installKey/clientEventId" -> event
var entries = new ConcurrentDictionary<Guid, Entry>();            // registration id -> entry
var licenceRequests = new ConcurrentDictionary<string, LicenseRequestDto>(); // "product/machine"
var gate = new object();

Guid? InstallOf(HttpContext ctx) =>
    Guid.TryParse(ctx.Request.Headers[ApiConstants.InstallKeyHeader], out var key) && installs.ContainsKey(key) ? key : null;

void Log(string line) { lock (gate) Console.WriteLine(line); }

app.MapPost("/v1/installations/register", (InstallationRegistration reg) =>
{
    var key = Guid.NewGuid();
    installs[key] = reg.TrackName;
    Log($"install {key} {reg.TrackName}");
    return Results.Ok(new InstallationResponse(key, reg.TrackName, DateTime.UtcNow, reg.Discipline));
});

app.MapPost("/v1/results", (HttpContext ctx, ResultDto result) =>
{
    if (InstallOf(ctx) is null) return Results.Unauthorized();
    Log($"result {result.ClientResultId} {result.Lane} {result.CompetitorName} {result.PrimaryValue}");
    return Results.Ok();
});

app.MapPost("/v1/live-event", (HttpContext ctx, LiveEventDto live) =>
{
    if (InstallOf(ctx) is null) return Results.Unauthorized();
    Log($"live {live.Kind} {live.ClassName} {live.Entries?.Count ?? 0}");
    return Results.Ok();
});

app.MapPost("/v1/events", (HttpContext ctx, EventPublishDto dto) =>
{
    if (InstallOf(ctx) is not { } key) return Results.Unauthorized();
    var ev = events.AddOrUpdate($"{key}/{dto.ClientEventId}",
        _ => new PublishedEvent(Guid.NewGuid(), key, dto), (_, old) => old with { Dto = dto });
    Log($"event {dto.ClientEventId} {dto.Name} live={ev.Live}");
    return Results.Ok(Response(ev));
});

app.MapDelete("/v1/events/{clientEventId}", (HttpContext ctx, string clientEventId) =>
{
    if (InstallOf(ctx) is not { } key) return Results.Unauthorized();
    if (!events.TryGetValue($"{key}/{clientEventId}", out var ev)) return Results.NotFound();
    ev = events[$"{key}/{clientEventId}"] = ev with { Dto = ev.Dto with { IsCancelled = true } };
    Log($"cancel {clientEventId}");
    return Results.Ok(Response(ev));
});

app.MapGet("/v1/events/mine", (HttpContext ctx, bool includePast = false) =>
{
    if (InstallOf(ctx) is not { } key) return Results.Unauthorized();
    var today = DateOnly.FromDateTime(DateTime.UtcNow);
    return Results.Ok(events.Values.Where(e => e.Install == key && (includePast || (e.Dto.EndsOn ?? e.Dto.StartsOn) >= today))
        .Select(e => new MyEventDto(e.Id, e.Dto.ClientEventId, e.Dto.Name, e.Dto.StartsOn, e.Dto.EndsOn, e.Dto.Location,
            e.Dto.AllowOnlineRegistration, e.Live, e.Dto.RegistrationOpensAt, e.Dto.RegistrationClosesAt, e.Dto.EntryLimit,
            e.Dto.IsCancelled, EntriesOf(e).Count(), EntriesOf(e).Count(x => !x.Acked))).ToList());
});

app.MapGet("/v1/registrations/pending", (HttpContext ctx) =>
{
    if (InstallOf(ctx) is not { } key) return Results.Unauthorized();
    return Results.Ok(entries.Values.Where(x => x.Event.Install == key && !x.Acked).OrderBy(x => x.Dto.SubmittedAt).Select(x => x.Dto).ToList());
});

app.MapPost("/v1/registrations/ack", (HttpContext ctx, RegistrationAck ack) =>
{
    if (InstallOf(ctx) is not { } key) return Results.Unauthorized();
    int collected = 0;
    foreach (var id in ack.RegistrationIds)
        if (entries.TryGetValue(id, out var x) && x.Event.Install == key && !x.Acked)
        {
            entries[id] = x with { Acked = true };
            collected++;
        }
    Log($"ack {collected}");
    return Results.Ok(new RegistrationAckResponse(collected));
});

app.MapGet("/v1/registrations/event/{clientEventId}", (HttpContext ctx, string clientEventId) =>
{
    if (InstallOf(ctx) is not { } key) return Results.Unauthorized();
    return events.TryGetValue($"{key}/{clientEventId}", out var ev)
        ? Results.Ok(EntriesOf(ev).Select(x => x.Dto).ToList())
        : Results.NotFound();
});

// The public side racers use: an entry to a published event.
app.MapPost("/v1/public/events/{eventId:guid}/registrations", (Guid eventId, RegistrationSubmissionDto sub) =>
{
    var ev = events.Values.FirstOrDefault(e => e.Id == eventId);
    if (ev is null) return Results.NotFound();
    if (!ev.Live) return Results.BadRequest("Registration is closed for this event.");
    var cls = ev.Dto.Classes?.FirstOrDefault(c => string.Equals(c.Code, sub.ClassCode, StringComparison.OrdinalIgnoreCase));
    if (cls is null) return Results.BadRequest("Unknown class.");
    if (ev.Dto.EntryLimit is { } limit && EntriesOf(ev).Count() >= limit) return Results.BadRequest("The event is full.");
    var id = Guid.NewGuid();
    var code = id.ToString("N")[..6].ToUpperInvariant();
    var dto = new RegistrationEntryDto(id, ev.Id, ev.Dto.ClientEventId, code, sub.FirstName, sub.LastName, sub.City, sub.State,
        sub.VehicleNumber, cls.Code, cls.Name, sub.Email, sub.Phone, sub.Extras ?? [], DateTime.UtcNow, "Submitted");
    entries[id] = new Entry(dto, ev, false);
    Log($"entry {code} {sub.FirstName} {sub.LastName}");
    return Results.Ok(new RegistrationReceiptDto(id, code, "Submitted", ev.Dto.Name, installs[ev.Install], cls.Name));
});

app.MapPost("/v1/licenses/request", (LicenseRequestDto req) =>
{
    licenceRequests[$"{req.Product}/{req.MachineId}"] = req;
    Log($"licence-request {req.Product} {req.MachineId} {req.TrackName}");
    return Results.Ok(new LicenseRequestResponse(Guid.NewGuid(), "Pending"));
});

app.MapGet("/v1/licenses/{product}/{machineId}", (string product, string machineId) =>
    licenceRequests.ContainsKey($"{product}/{machineId}")
        ? Results.Ok(new LicenseKeyResponse("Pending"))
        : Results.NotFound());

IEnumerable<Entry> EntriesOf(PublishedEvent ev) => entries.Values.Where(x => x.Event.Id == ev.Id);

EventPublishResponse Response(PublishedEvent ev) => new(ev.Id, ev.Dto.ClientEventId, ev.Live,
    ev.Live ? $"{baseUrl}/v1/public/events/{ev.Id}/registrations" : null, null, EntriesOf(ev).Count());

app.Lifetime.ApplicationStarted.Register(() => Log($"Cloud stand-in on {baseUrl}"));
app.Run(baseUrl);

record PublishedEvent(Guid Id, Guid Install, EventPublishDto Dto)
{
    public bool Live => Dto.AllowOnlineRegistration && !Dto.IsCancelled;
}

record Entry(RegistrationEntryDto Dto, PublishedEvent Event, bool Acked);
