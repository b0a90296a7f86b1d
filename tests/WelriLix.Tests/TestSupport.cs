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
