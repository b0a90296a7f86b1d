using System.Net;
using System.Net.Sockets;
using WelriLix.Data;

namespace WelriLix.Tests;

/// <summary>A DatabaseService initialized on its own temp folder, deleted afterwards.</summary>
public sealed class TempDatabase : IDisposable
{
    public string Folder { get; } = Path.Combine(Path.GetTempPath(), "welrilix-test-" + Guid.NewGuid().ToString("N"));
    public DatabaseService Db { get; }

    public TempDatabase(bool initialize = true)
    {
        Directory.CreateDirectory(Folder);
        Db = new DatabaseService(Folder);
        if (initialize) Db.Initialize();
    }

    public void Dispose()
    {
        Db.Dispose();
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(Folder, true); } catch (IOException) { }
    }
}

/// <summary>An HttpListener on a free loopback port, handing each request to a handler.</summary>
public sealed class LoopbackHttpHost : IDisposable
{
    private readonly HttpListener _listener = new();
    public int Port { get; } = FreePort();
    public string BaseUrl => $"http://127.0.0.1:{Port}/";

    public LoopbackHttpHost(Action<HttpListenerContext> handle)
    {
        _listener.Prefixes.Add(BaseUrl);
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await _listener.GetContextAsync(); } catch { return; }
                _ = Task.Run(() => handle(ctx));
            }
        });
    }

    public static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    public void Dispose() => _listener.Close();
}

/// <summary>A stand-in from stubs/ run as its own process (built with the tests) until disposed.</summary>
public sealed class StubProcess : IDisposable
{
    private readonly System.Diagnostics.Process _process;

    public StubProcess(string name, params string[] args)
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "WelriLix.sln"))) dir = dir.Parent!;
        var config = AppContext.BaseDirectory.Contains("/Release/") ? "Release" : "Debug";
        var dll = Path.Combine(dir.FullName, "stubs", name, "bin", config, "net10.0", name + ".dll");
        var psi = new System.Diagnostics.ProcessStartInfo("dotnet") { RedirectStandardOutput = true, UseShellExecute = false };
        psi.ArgumentList.Add(dll);
        foreach (var a in args) psi.ArgumentList.Add(a);
        _process = System.Diagnostics.Process.Start(psi)!;
        _process.StandardOutput.ReadLine(); // the stand-in prints one line once it listens
        _ = Task.Run(() =>
        {
            string? line;
            while ((line = _process.StandardOutput.ReadLine()) != null) _lines.Add(line);
        });
    }

    private readonly System.Collections.Concurrent.BlockingCollection<string> _lines = new();
    private readonly List<string> _seen = new();

    /// <summary>The lines the stand-in has written so far, waiting until one matches (or the time is up).</summary>
    public List<string> WaitFor(Func<string, bool> match, int seconds = 10)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!_seen.Any(match) && _lines.TryTake(out var line, deadline - DateTime.UtcNow > TimeSpan.Zero ? deadline - DateTime.UtcNow : TimeSpan.Zero))
            _seen.Add(line);
        return _seen;
    }

    public void Dispose()
    {
        try { _process.Kill(true); } catch (InvalidOperationException) { }
        _process.Dispose();
    }
}

/// <summary>
/// Runs test code on one thread with a synchronization context, as the program's UI thread does:
/// every continuation of an await started there comes back to that thread.
/// </summary>
public static class UiThread
{
    public static void Run(Func<Task> action)
    {
        var queue = new System.Collections.Concurrent.BlockingCollection<(SendOrPostCallback, object?)>();
        var previous = SynchronizationContext.Current;
        SynchronizationContext.SetSynchronizationContext(new QueueContext(queue));
        try
        {
            var task = action();
            task.ContinueWith(_ => queue.CompleteAdding(), TaskScheduler.Default);
            foreach (var (callback, state) in queue.GetConsumingEnumerable()) callback(state);
            task.GetAwaiter().GetResult();
        }
        finally { SynchronizationContext.SetSynchronizationContext(previous); }
    }

    private sealed class QueueContext(System.Collections.Concurrent.BlockingCollection<(SendOrPostCallback, object?)> queue) : SynchronizationContext
    {
        public override void Post(SendOrPostCallback d, object? state)
        {
            try { queue.Add((d, state)); }
            catch (InvalidOperationException) { ThreadPool.QueueUserWorkItem(_ => d(state)); }
        }
    }
}

/// <summary>
/// Test classes run side by side and several block pool threads while they wait, so the pool
/// starts wide enough that a socket completion is never kept waiting past the code's timeouts.
/// </summary>
internal static class ThreadPoolWidth
{
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void Widen() => ThreadPool.SetMinThreads(64, 64);
}
