using System.IO;
using System.Net;
using System.Text;
using WelriLix.Data.Api;

namespace WelriLix.Services;

public class WebServerService : IDisposable
{
    public event Action<string>? Log;

    /// <summary>
    /// Read-only /api/v1 endpoints. Kept as a property so the route switch
    /// below stays the one place /api/ requests are intercepted.
    /// </summary>
    public DataApiServer? DataApi { get; set; }

    /// <summary>
    /// Server-Sent Events broadcaster — pushes run/status/timing changes to
    /// every connected browser live instead of polling.
    /// </summary>
    public LiveEventService LiveEvents { get; } = new();

    private HttpListener? _listener;
    private CancellationTokenSource? _cts;
    private HtmlGenerator? _htmlGenerator;
    private int _port;
    private System.Threading.Timer? _purgeTimer;

    public bool IsRunning => _listener?.IsListening ?? false;
    public int Port => _port;

    /// <summary>
    /// True when the server is bound to localhost only because the OS denied
    /// the wildcard binding — clients on other PCs get a
    /// "400 Bad Request". Re-run as administrator to fix.
    /// </summary>
    public bool IsLoopbackOnly { get; private set; }

    /// <summary>
    /// User-facing explanation for the loopback-only state, including the
    /// exact non-admin remedy.
    /// </summary>
    public string LoopbackOnlyMessage =>
        $"Web server is running on this PC only (port {_port}). Client PCs and remote displays " +
        $"will get \"400 Bad Request\" because Windows denied the network binding. Fix: run as " +
        $"administrator, or once from an admin command prompt: netsh http add urlacl url=http://+:{_port}/ user=Everyone";

    public void Start(int port, HtmlGenerator htmlGenerator)
    {
        Stop();
        _port = port;
        _htmlGenerator = htmlGenerator;
        _cts = new CancellationTokenSource();

        // Pre-warm the thread pool so concurrent /events/* connections don't
        // have to wait on the thread pool's hill-climbing thread-count heuristic.
        System.Threading.ThreadPool.GetMinThreads(out int curWorker, out int curIo);
        System.Threading.ThreadPool.SetMinThreads(
            Math.Max(curWorker, 16), Math.Max(curIo, 16));

        // Periodic prune of SSE clients that have gone away.
        _purgeTimer = new System.Threading.Timer(_ => LiveEvents.PurgeDeadClients(),
            null, TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(30));

        IsLoopbackOnly = false;
        try
        {
            _listener = new HttpListener();
            _listener.Prefixes.Add($"http://+:{port}/");
            _listener.Start();
            Log?.Invoke($"Web server started on port {port}");
            _ = AcceptRequestsAsync(_cts.Token);
        }
        catch (HttpListenerException ex) when (ex.ErrorCode == 5)
        {
            // Access denied for the http://+ wildcard prefix (Windows requires
            // an admin-created URL ACL for it). Fall back to localhost-only so
            // the local display still works; LAN clients remain unable to
            // connect — surfaced to the user via IsLoopbackOnly above.
            try
            {
                _listener = new HttpListener();
                _listener.Prefixes.Add($"http://localhost:{port}/");
                _listener.Start();
                IsLoopbackOnly = true;
                Log?.Invoke($"Web server started on localhost:{port} ONLY — clients cannot connect (run as admin for network access)");
                _ = AcceptRequestsAsync(_cts.Token);
            }
            catch (Exception ex2)
            {
                Log?.Invoke($"Web server failed to start: {ex2.Message}");
                _listener = null;
            }
        }
        catch (Exception ex)
        {
            Log?.Invoke($"Web server failed to start: {ex.Message}");
            _listener = null;
        }
    }

    public void Stop()
    {
        _purgeTimer?.Dispose();
        _purgeTimer = null;
        _cts?.Cancel();
        try { _listener?.Stop(); } catch { }
        _listener = null;
        _cts?.Dispose();
        _cts = null;
    }

    private async Task AcceptRequestsAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested && _listener?.IsListening == true)
        {
            try
            {
                var context = await _listener.GetContextAsync().WaitAsync(ct);
                // Task.Run so a long-lived /events/* connection doesn't block
                // the accept loop or starve other HTTP/1.1 requests.
                _ = Task.Run(() => HandleRequest(context, ct), ct);
            }
            catch (OperationCanceledException) { break; }
            catch (HttpListenerException) { break; } // listener stopped
            catch (Exception ex) { Log?.Invoke($"Web server error: {ex.Message}"); }
        }
    }

    private void HandleRequest(HttpListenerContext context, CancellationToken serverCt)
    {
        var route = context.Request.Url?.AbsolutePath ?? "/";          // path only, no query string
        var method = context.Request.HttpMethod;
        var client = context.Request.RemoteEndPoint?.Address.ToString() ?? "unknown";

        try
        {
            // SSE branch — long-lived response, shares the same listener but
            // skips the "finish + close" tail of the HTTP/1.1 path.
            if (route.StartsWith("/events/", StringComparison.OrdinalIgnoreCase))
            {
                HandleSse(context, route, client, serverCt);
                return;
            }

            // The staging page's own calls are POSTs to HtmlGenerator; the data API reads
            // drivers with GET, so the two never collide.
            if (method == "POST" && route.TrimEnd('/').ToLowerInvariant() is "/api/stage" or "/api/drivers")
            {
                HandlePost(context, route, client);
                return;
            }

            if (route.StartsWith("/api/", StringComparison.OrdinalIgnoreCase))
            {
                if (DataApi is not null)
                    DataApi.Handle(context, route);
                else
                {
                    context.Response.StatusCode = 404;
                    context.Response.Close();
                }
                return;
            }

            if (method == "POST")
            {
                HandlePost(context, route, client);
                return;
            }

            // GET — HTML pages (dispatch on UI thread for Application.Current access)
            string html = string.Empty;
            System.Windows.Application.Current?.Dispatcher.Invoke(() =>
                html = _htmlGenerator?.GeneratePage(route)
                       ?? "<html><body>Server starting...</body></html>");

            var bytes = Encoding.UTF8.GetBytes(html);
            context.Response.StatusCode = 200;
            context.Response.ContentType = "text/html; charset=utf-8";
            context.Response.ContentLength64 = bytes.Length;
            // Prevent browser/Nginx caching so embedded assets always load fresh
            context.Response.Headers.Add("Cache-Control", "no-cache, no-store");
            context.Response.Headers.Add("Server", "WelriLix");
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();

            Log?.Invoke($"{client} — {route}");
        }
        catch (Exception ex)
        {
            Log?.Invoke($"Request error ({client} {route}): {ex.Message}");
            try { context.Response.Close(); } catch { }
        }
    }

    /// <summary>
    /// Holds an HTTP/1.1 connection open as a Server-Sent Events stream.
    /// The browser's EventSource reconnects automatically if we drop the
    /// TCP socket.
    /// </summary>
    private void HandleSse(HttpListenerContext context, string route, string clientIp,
                           CancellationToken serverCt)
    {
        var topic = route.Substring("/events/".Length).TrimEnd('/').ToLowerInvariant();

        // Response headers — Transfer-Encoding chunked is HttpListener's default so
        // we don't set ContentLength. Connection: keep-alive is implicit on HTTP/1.1.
        context.Response.StatusCode = 200;
        context.Response.ContentType = "text/event-stream";
        context.Response.Headers.Add("Cache-Control", "no-cache");
        context.Response.Headers.Add("Connection", "keep-alive");
        context.Response.Headers.Add("X-Accel-Buffering", "no"); // disable proxy buffering

        Log?.Invoke($"{clientIp} — SSE connected: {topic}");
        var stream = context.Response.OutputStream;
        try
        {
            // We're on a ThreadPool thread (Task.Run in AcceptRequestsAsync),
            // so blocking here is fine.
            LiveEvents.RegisterClient(stream, topic, serverCt).Wait(serverCt);

            // Block this request thread until the server stops or the client goes
            // away; a comment line is written periodically so a closed socket throws.
            while (!serverCt.WaitHandle.WaitOne(TimeSpan.FromSeconds(30)))
                LiveEvents.Ping(stream);
        }
        catch (OperationCanceledException) { /* server stopping */ }
        catch (Exception ex)
        {
            Log?.Invoke($"SSE error ({clientIp} {topic}): {ex.Message}");
        }
        finally
        {
            try { context.Response.Close(); } catch { }
            Log?.Invoke($"{clientIp} — SSE disconnected: {topic}");
        }
    }

    private void HandlePost(HttpListenerContext context, string route, string clientIp)
    {
        string body;
        using (var reader = new System.IO.StreamReader(context.Request.InputStream, context.Request.ContentEncoding))
            body = reader.ReadToEnd();

        string responseJson = "{}";
        int statusCode = 200;

        try
        {
            // Dispatch on UI thread — Application.Current and TimingService access requires it
            System.Windows.Application.Current?.Dispatcher.Invoke(() =>
                responseJson = _htmlGenerator?.HandleApiPost(route, body) ?? "{\"error\":\"not ready\"}");
        }
        catch (Exception ex)
        {
            responseJson = "{\"error\":" + System.Text.Json.JsonSerializer.Serialize(ex.Message) + "}";
            statusCode = 500;
        }

        var bytes = Encoding.UTF8.GetBytes(responseJson);
        context.Response.StatusCode = statusCode;
        context.Response.ContentType = "application/json; charset=utf-8";
        context.Response.ContentLength64 = bytes.Length;
        context.Response.Headers.Add("Cache-Control", "no-cache");
        context.Response.OutputStream.Write(bytes, 0, bytes.Length);
        context.Response.Close();

        Log?.Invoke($"{clientIp} — POST {route}");
    }

    public void Dispose()
    {
        Stop();
        LiveEvents.Dispose();
        GC.SuppressFinalize(this);
    }
}
