using System.IO;
using System.Text;
using System.Collections.Concurrent;

namespace WelriLix.Services;

/// <summary>
/// Fans server-sent events out per channel. A client is never removed when its request ends. It is
/// only marked dead or skipped once its token is cancelled, and it leaves the bag in
/// PurgeDeadClients.
/// </summary>
public class LiveEventService : IDisposable
{
    private readonly ConcurrentBag<SseClient> _clients = new();
    private readonly object _publishLock = new();

    // Coalesce: never push the same channel more than once per ~33 ms (≈30 Hz cap)
    private static readonly TimeSpan MinInterval = TimeSpan.FromMilliseconds(33);
    /// <summary>
    /// Holds the time of the last real push per channel. Suppressed publishes do not update it.
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTime> _lastPush = new();
    /// <summary>
    /// Holds only the newest suppressed payload per channel, so any earlier suppressed payload for
    /// that channel is dropped.
    /// </summary>
    private readonly ConcurrentDictionary<string, object>   _pending  = new();
    private System.Windows.Threading.DispatcherTimer? _flushTimer;

    // Registers an SSE client stream for the given channel
    public async Task RegisterClient(Stream outputStream, string channel, CancellationToken ct)
    {
        // Immediately send a retry hint (tells the browser to reconnect after 1 s if we drop)
        var hint = Encoding.UTF8.GetBytes("retry: 1000\n\n");
        // The hint is written before the client is added, so a write that fails or is cancelled
        // throws out of this method and the client is never registered.
        await outputStream.WriteAsync(hint, ct);
        await outputStream.FlushAsync(ct);

        var client = new SseClient { Channel = channel, OutputStream = outputStream, ClientCt = ct };
        _clients.Add(client);
    }

    // Payload is pushed to all SSE clients subscribed to this channel.
    // Updates are coalesced to ≤30 Hz per channel so clients are never flooded.
    // A dispatcher timer flushes any suppressed update once the throttle window
    // elapses, so the most recent state always wins.
    public void Publish(string channel, object data)
    {
        var now = DateTime.UtcNow;
        if (_lastPush.TryGetValue(channel, out var last) && (now - last) < MinInterval)
        {
            _pending[channel] = data;
            EnsureFlushTimer();
            return;
        }
        // A direct push discards any older pending payload so the timer cannot later send stale
        // data after newer data.
        _pending.TryRemove(channel, out _);
        PushNow(channel, data);
    }

    // Writes an SSE comment line to one client under the publish lock, so it never splits a
    // frame; a write to a closed socket throws to the caller.
    public void Ping(Stream outputStream)
    {
        var ping = Encoding.UTF8.GetBytes(": ping\n\n");
        lock (_publishLock)
        {
            outputStream.Write(ping, 0, ping.Length);
            outputStream.Flush();
        }
    }

    // Returns true if at least one non-dead client is subscribed to the given channel.
    public bool HasClients(string channel)
    {
        foreach (var c in _clients)
        {
            if (!c.Dead && string.Equals(c.Channel, channel, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    private void PushNow(string channel, object data)
    {
        // The window starts before serialization, so a payload that fails to serialize still
        // suppresses the channel for 33 ms.
        _lastPush[channel] = DateTime.UtcNow;
        string json;
        try   { json = System.Text.Json.JsonSerializer.Serialize(data, JsonOpts); }
        catch { return; }

        // SSE frame: "data: <json>\n\n"
        var frame = Encoding.UTF8.GetBytes($"data: {json}\n\n");

        // Serializes pushes from Publish callers and from the timer, so frames from two pushes
        // never interleave on one stream.
        lock (_publishLock)
        {
            foreach (var client in _clients)
            {
                // Exact, case-sensitive channel match.
                if (client.Dead || client.Channel != channel) continue;
                if (client.ClientCt.IsCancellationRequested) continue;
                try
                {
                    client.OutputStream.Write(frame, 0, frame.Length);
                    client.OutputStream.Flush();
                }
                catch
                {
                    client.Dead = true;
                }
            }
        }
    }

    private void EnsureFlushTimer()
    {
        // The timer is created once and never stopped. It ticks every 33 ms, and FlushPending
        // returns at once when nothing is pending.
        if (_flushTimer != null) return;
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        // With no WPF application there is no timer, and suppressed payloads wait until a later
        // Publish replaces them.
        if (dispatcher == null) return;
        // A DispatcherTimer must be created on the dispatcher thread. Calls from other threads
        // re-post themselves, and the null check then runs there.
        if (!dispatcher.CheckAccess())
        {
            dispatcher.BeginInvoke(new Action(EnsureFlushTimer));
            return;
        }
        _flushTimer = new System.Windows.Threading.DispatcherTimer { Interval = MinInterval };
        _flushTimer.Tick += (_, _) => FlushPending();
        _flushTimer.Start();
    }

    private void FlushPending()
    {
        if (_pending.IsEmpty) { return; }
        foreach (var ch in _pending.Keys.ToList())
        {
            // TryRemove ensures a payload taken concurrently by Publish is not pushed a second
            // time.
            if (_pending.TryRemove(ch, out var data))
                PushNow(ch, data);
        }
    }

    public int ActiveClients => _clients.Count(c => !c.Dead && !c.ClientCt.IsCancellationRequested);

    // Removes dead/cancelled clients from the bag.
    public void PurgeDeadClients()
    {
        var alive = _clients.Where(c => !c.Dead && !c.ClientCt.IsCancellationRequested).ToList();
        while (_clients.TryTake(out _)) { }
        foreach (var c in alive) _clients.Add(c);
    }

    public void Dispose()
    {
        lock (_publishLock)
        {
            // Marking clients dead stops later pushes. The streams themselves are left to their
            // owners.
            foreach (var c in _clients)
                c.Dead = true;
        }
        GC.SuppressFinalize(this);
    }

    private static readonly System.Text.Json.JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase
    };

    private class SseClient
    {
        public required string Channel { get; init; }
        public required Stream OutputStream { get; init; }
        public required CancellationToken ClientCt { get; init; }
        public bool Dead { get; set; }
    }
}
