using WelriLix.Data;

namespace WelriLix.Services.Licensing;

/// <summary>
/// Stay-on-the-registration-screen behaviour: re-checks the cloud every couple of minutes (only
/// while running) and applies the license the instant it is APPROVED - so no restart and no manual
/// "Verify" click. Stops itself once the license is valid (whether found here or any other way).
/// </summary>
public sealed class LicenseAutoActivator : IDisposable
{
    private static readonly TimeSpan Interval = TimeSpan.FromMinutes(2);

    private readonly IDataService _db;
    private readonly Action _onActivated;
    private System.Threading.Timer? _timer;
    private int _ticking; // guards overlapping ticks

    /// <param name="onActivated">raised (on a thread-pool thread) once a license is applied - the
    /// host closes/refreshes whatever prompt is open.</param>
    public LicenseAutoActivator(IDataService db, Action onActivated)
    {
        _db = db;
        _onActivated = onActivated;
    }

    public void Start()
    {
        // Repeated Start calls keep the existing timer. The first check runs one full Interval
        // after starting, not immediately.
        _timer ??= new System.Threading.Timer(Tick, null, Interval, Interval);
    }

    private void Tick(object? _)
    {
        // Exchange returns the previous flag, so a tick that fires while an earlier one is still
        // running returns at once instead of running a second cloud check.
        if (System.Threading.Interlocked.Exchange(ref _ticking, 1) == 1) return;
        try
        {
            var license = AppLicense.Create(_db);
            // Re-reading the license on every tick lets an activation made in a dialog or at
            // startup stop the polling.
            if (license.Current().IsValid) { Stop(); return; } // applied by another path

            var reg = new LicenseRegistrationService(_db, license);
            if (!reg.Registered) return; // nothing filed - nothing to look up

            if (reg.TryFetchAndActivate())
            {
                Stop();
                _onActivated();
            }
        }
        catch { /* a transient API/network error is silently retried next tick */ }
        finally { System.Threading.Interlocked.Exchange(ref _ticking, 0); }
    }

    private void Stop()
    {
        _timer?.Dispose();
        _timer = null;
    }

    public void Dispose() => Stop();
}
