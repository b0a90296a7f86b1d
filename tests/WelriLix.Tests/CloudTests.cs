/*
 * Runs the cloud clients end to end against a separate process that StubProcess starts on a free
 * loopback port, covering result publishing, the live feed, the on-disk backlog, online
 * registration and licence requests. Each test builds its own CloudFixture, whose temporary
 * database holds the cloud settings and whose folder also holds the queue. Delivery is checked by
 * waiting on the lines that process prints and matching them by prefix, so the assertions depend
 * on that line format rather than on any publisher state.
 */
using System.Net.Http.Json;
using VelbeTia.Contracts;
using WelriLix.Data;
using WelriLix.Services;
using WelriLix.Services.Licensing;
using Xunit;

namespace WelriLix.Tests;

public class CloudTests
{
    /// <summary>A database whose cloud settings point at a cloud stand-in on loopback.</summary>
    private sealed class CloudFixture : IDisposable
    {
        public TempDatabase Data { get; } = new();
        public StubProcess Stub { get; }
        public string BaseUrl { get; }
        public CloudSettings Settings { get; }
        /// <summary>
        /// Built from the database folder on each read, so every publisher given this path shares
        /// one queue; the backlog test depends on a second publisher finding what the first left
        /// here.
        /// </summary>
        public string Queue => Path.Combine(Data.Folder, "queue");

        public CloudFixture()
        {
            int port = LoopbackHttpHost.FreePort();
            Stub = new StubProcess("CloudServer", "--port", port.ToString());
            BaseUrl = $"http://127.0.0.1:{port}";
            // Written before CloudSettings is built; the backlog test later rewrites this key
            // through the database and expects publishers created afterwards to use the new
            // address.
            Data.Db.SetConfig("cloud.api_base_url", BaseUrl);
            Data.Db.SetConfig("cloud.track_name", "Test Dragway");
            Settings = new CloudSettings(Data.Db) { PublishEnabled = true };
        }

        public void Dispose() { Stub.Dispose(); Data.Dispose(); }
    }

    private static (ResultEntity, ResultEntity) SavePair(DatabaseService db)
    {
        var ev = db.CreateEvent("Spring", "", DateTime.Today);
        ResultEntity R(string lane, string name, decimal et) => new()
        {
            EventId = ev.Id, Lane = lane, DriverName = name, ClassName = "Pro", Mode = "Eliminations", ET = et,
        };
        return db.SaveResultPair(R("Left", "Ann Lee", 9.51m), R("Right", "Bo Ray", 9.6m));
    }

    [Fact]
    public void Results_RegisterAndBothLanesArrive()
    {
        using var f = new CloudFixture();
        var (left, right) = SavePair(f.Data.Db);
        using var publisher = new CloudPublisher(f.Settings, f.Queue);

        UiThread.Run(async () =>
        {
            Assert.NotNull(await publisher.EnsureRegisteredAsync());
            // As the main view model does: both lanes handed over without awaiting.
            _ = publisher.PublishResultAsync(left);
            _ = publisher.PublishResultAsync(right);
            // WaitFor returns its lines directly, so it runs inside Task.Run and the async
            // callback awaits it instead of blocking.
            var lines = await Task.Run(() => f.Stub.WaitFor(l => l.StartsWith($"result {right.Id} Right")));
            Assert.Contains(lines, l => l.StartsWith("install "));
            Assert.Contains(lines, l => l.StartsWith($"result {left.Id} Left Ann Lee 9.51"));
            Assert.Contains(lines, l => l.StartsWith($"result {right.Id} Right Bo Ray"));
        });
    }

    [Fact]
    public void Live_EventReachesTheFeedOnceRegistered()
    {
        using var f = new CloudFixture();
        using var live = new CloudLivePublisher(f.Settings);
        // Published before any registration; the final assertion allows exactly one live line, so
        // this event must never reach the feed.
        live.Publish(new LiveEventDto("staged", "drag", DateTime.UtcNow, "Pro", "Eliminations"));
        using (var publisher = new CloudPublisher(f.Settings, f.Queue))
            Assert.NotNull(publisher.EnsureRegisteredAsync().Result);
        live.Publish(new LiveEventDto("staged", "drag", DateTime.UtcNow, "Pro", "Eliminations"));
        Assert.Equal(new[] { "live staged Pro 0" }, f.Stub.WaitFor(l => l.StartsWith("live")).Where(l => l.StartsWith("live")));
    }

    [Fact]
    public void Results_BacklogFromDiskGoesOutWithoutANewRun()
    {
        using var f = new CloudFixture();
        var (left, _) = SavePair(f.Data.Db);
        // Queued while the cloud was unreachable.
        f.Data.Db.SetConfig("cloud.api_base_url", "http://127.0.0.1:9");
        using (var first = new CloudPublisher(f.Settings, f.Queue))
            first.PublishResultAsync(left).Wait();
        f.Data.Db.SetConfig("cloud.api_base_url", f.BaseUrl);

        using var restarted = new CloudPublisher(f.Settings, f.Queue);
        // No publish goes through this instance, so the count of 1 can only come from the queue
        // read back from the folder.
        Assert.Equal(1, restarted.QueuedCount);
        Assert.Contains(f.Stub.WaitFor(l => l.StartsWith("result"), 25), l => l.StartsWith($"result {left.Id} Left"));
    }

    [Fact]
    public async Task Events_PublishPullEntryAckAndCancel()
    {
        using var f = new CloudFixture();
        var db = f.Data.Db;
        var ev = db.CreateEvent("Spring Bash", "Test Dragway", DateTime.Today.AddDays(7));
        var cls = db.CreateClass(new ClassEntity { Name = "Super Pro" });
        ev.AllowOnlineRegistration = true;
        ev = db.SaveEventRegistrationSettings(ev)!;
        using var publisher = new CloudPublisher(f.Settings, f.Queue);
        using var registration = new CloudRegistrationService(f.Settings, publisher, db, f.Queue);

        var outcome = await registration.PublishEventAsync(ev, db.GetClasses());
        Assert.True(outcome.RegistrationLive);
        Assert.True(db.GetEvent(ev.Id)!.RegistrationLive);

        // A racer submits an entry on the public side.
        using var http = new HttpClient();
        var submit = await http.PostAsJsonAsync(outcome.RegistrationUrl, new RegistrationSubmissionDto(
            Guid.Empty, "Cy", "Dee", "Austin", "TX", "44", cls.CloudClassCode, "cy@example.com", "555"));
        var receipt = await submit.Content.ReadFromJsonAsync<RegistrationReceiptDto>();
        Assert.Equal("Super Pro", receipt!.ClassName);

        // PollOnceAsync returns the number of entries it pulled; the one submission gives 1, and
        // the empty unacked list next shows the poll also acknowledged it.
        Assert.Equal(1, await registration.PollOnceAsync());
        var pre = Assert.Single(db.GetPreRegistrations(ev.Id, pendingOnly: true));
        Assert.Equal((receipt.ConfirmationCode, cls.Id), (pre.ConfirmationCode, pre.ClassId));
        Assert.Empty(db.GetUnackedPreRegistrationIds());
        Assert.Contains(f.Stub.WaitFor(l => l.StartsWith("ack")), l => l == "ack 1");

        var cancelled = await registration.CancelEventAsync(db.GetEvent(ev.Id)!);
        Assert.False(cancelled.RegistrationLive);
        // The cancel is addressed by the CloudEventId the event received when it was published.
        Assert.Contains(f.Stub.WaitFor(l => l.StartsWith("cancel")), l => l == $"cancel {ev.CloudEventId}");
        Assert.False(db.GetEvent(ev.Id)!.RegistrationLive);
    }

    [Fact]
    public void Licence_RequestIsFiled_ButTheTrialStaysUnlicensed()
    {
        using var f = new CloudFixture();
        var db = f.Data.Db;
        var license = AppLicense.Create(db);
        var reg = new LicenseRegistrationService(db, license);

        Assert.Equal(CloudCheckStatus.NotFound, reg.CheckAndApply().Status);
        reg.SubmitRequest("Test Dragway", "ops@example.com");
        Assert.True(reg.Registered);
        Assert.Contains(f.Stub.WaitFor(l => l.StartsWith("licence-request")), l => l.StartsWith("licence-request WelriLix "));
        Assert.Equal(CloudCheckStatus.Pending, reg.CheckAndApply().Status);
        Assert.False(reg.TryFetchAndActivate());
        Assert.False(license.Current().IsValid);

        // A fresh install gets the full GraceDays; moving license.install_utc back three days
        // leaves GraceDays minus 3, and moving it back by GraceDays itself marks the grace as
        // expired.
        var grace = reg.StampAndGetGrace();
        Assert.Equal((LicenseRegistrationService.GraceDays, false), (grace.DaysRemaining, grace.Expired));
        db.SetConfig("license.install_utc", DateTime.UtcNow.AddDays(-3).ToString("o"));
        Assert.Equal(LicenseRegistrationService.GraceDays - 3, reg.StampAndGetGrace().DaysRemaining);
        db.SetConfig("license.install_utc", DateTime.UtcNow.AddDays(-LicenseRegistrationService.GraceDays).ToString("o"));
        Assert.True(reg.StampAndGetGrace().Expired);
    }
}
