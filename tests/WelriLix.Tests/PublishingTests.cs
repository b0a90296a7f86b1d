/*
 * Runs two publishing clients against local processes started with StubProcess on free loopback
 * ports. The website test shows a result refused for a bad key waiting in the on-disk queue and
 * leaving in the next batch; the Landavel test imports an event with its classes and entries, then
 * sends one timing run twice.
 */
using WelriLix.Data;
using WelriLix.Services;
using Xunit;

namespace WelriLix.Tests;

public class PublishingTests
{
    [Fact]
    public async Task Website_BatchHeartbeatAndEvent_WithTheApiKey()
    {
        int port = LoopbackHttpHost.FreePort();
        using var stub = new StubProcess("WebsiteApi", "--port", port.ToString(), "--key", "k1");
        // Both publishers below use this one folder, so the second finds the first one's queued
        // result.
        var queue = Path.Combine(Path.GetTempPath(), "welrilix-web-" + Guid.NewGuid().ToString("N"));
        var left = new ResultEntity { Id = 1, DriverName = "Ann Lee", Lane = "Left", Mode = "Practice", ET = 9.5m };
        var right = new ResultEntity { Id = 2, DriverName = "Bo Ray", Lane = "Right", Mode = "Practice", ET = 9.7m };

        using (var refused = new ResultsPublisher(queue))
        {
            // The WebsiteApi program answers 401 whenever X-Api-Key differs from its --key value,
            // so this result is expected to stay queued.
            refused.Configure($"http://127.0.0.1:{port}", "wrong", "T1");
            await refused.PublishResultAsync(left, "Spring", "Test Dragway");
            Assert.Equal(1, refused.QueuedCount);
        }

        using var publisher = new ResultsPublisher(queue);
        publisher.Configure($"http://127.0.0.1:{port}", "k1", "T1");
        await publisher.PublishResultAsync(right, "Spring", "Test Dragway");
        Assert.Equal(0, publisher.QueuedCount);
        // The program prints each element's driverName in order, so the queued left result goes
        // out ahead of the new right one in a single batch.
        Assert.Contains(stub.WaitFor(l => l.StartsWith("batch")), l => l == "batch T1 Ann Lee,Bo Ray");
        await publisher.PublishEventAsync(new EventEntity { Name = "Spring", Venue = "Test Dragway" }, "Test Dragway");
        Assert.Contains(stub.WaitFor(l => l.StartsWith("event")), l => l == "event T1 Spring");
        // The heartbeat line shows queuedResults, so 0 means the publisher reported an empty
        // queue.
        Assert.Contains(stub.WaitFor(l => l.StartsWith("heartbeat")), l => l == "heartbeat T1 0");
    }

    [Fact]
    public async Task Landavel_ImportEventClassesEntries_AndPushARun()
    {
        int port = LoopbackHttpHost.FreePort();
        using var stub = new StubProcess("Landavel", "--port", port.ToString());
        using var t = new TempDatabase();
        // The overrides are static, so the finally block clears them whatever the outcome of the
        // test.
        LandavelApiClient.ApplyOverrides($"http://127.0.0.1:{port}", "k1", null);
        try
        {
            var sync = new LandavelSyncService(t.Db);
            var remote = Assert.Single(await sync.GetDragEventsAsync());
            var ev = await sync.ImportEventAsync(remote);

            Assert.Equal((ev.Id, "Spring Bracket Bash"), (t.Db.GetActiveEvent()!.Id, ev.Name));
            Assert.Equal(new[] { "Sportsman", "Super Pro" }, t.Db.GetClasses().Select(c => c.Name));
            var regs = t.Db.GetRegistrations(ev.Id);
            Assert.Equal(new[] { ("Sportsman", "Bo Ray", "7"), ("Super Pro", "Ann Lee", "12") },
                regs.Select(r => (r.Class!.Name, r.Driver!.Name, r.Driver.Number)));

            var api = new LandavelApiClient();
            var run = new LandavelTimingFeedRun("run-1", 1, DateTime.UtcNow, remote.Id, Guid.NewGuid(), null, "Ann Lee", "12",
                null, null, "Eliminations", "L", 0.021m, 1.1m, 4.2m, null, 6.1m, 110m, null, null, 9.5m, 140m, "WIN", null);
            Assert.Equal(LandavelTimingFeedIngestStatus.Inserted, (await api.IngestRunAsync(run)).Status);
            // Sending the same run id a second time updates the run rather than inserting it
            // again.
            Assert.Equal(LandavelTimingFeedIngestStatus.Updated, (await api.IngestRunAsync(run)).Status);
            Assert.Contains(stub.WaitFor(l => l.Contains("Updated")), l => l == "run run-1 Inserted lane=L car=12");
        }
        finally
        {
            LandavelApiClient.ApplyOverrides(null, null, null);
        }
    }
}
