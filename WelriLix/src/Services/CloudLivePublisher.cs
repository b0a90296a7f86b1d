using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using VelbeTia.Contracts;

namespace WelriLix.Services;

/// <summary>
/// Best-effort POST of <see cref="LiveEventDto"/> payloads to the cloud
/// <c>live_events</c> endpoint. Never queues, never blocks the caller —
/// if the cloud is unreachable the event is dropped, since the spectator
/// surface is meant to be live, not historical.
/// </summary>
public class CloudLivePublisher : IDisposable
{
    /// <summary>
    /// Camel-case names, the same options CloudPublisher uses when it serializes results.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions _jsonOptions = new()
    {
        PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase,
        WriteIndented = false,
    };

    private readonly CloudSettings _settings;
    /// <summary>
    /// A short timeout, because a late live event is only worth dropping. A timeout surfaces as
    /// TaskCanceledException below.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(5) };
    private bool _warnedOnce;

    public CloudLivePublisher(CloudSettings settings)
    {
        _settings = settings;
    }

    /// <summary>Publishes a live event if publishing is enabled and we have a key.
    /// Fire-and-forget — returns immediately. Safe to call from any thread or
    /// the engine hot path; never throws to the caller.</summary>
    public void Publish(LiveEventDto evt)
    {
        if (!_settings.PublishEnabled) return;

        // The key is read once here, so the request carries the key as it was at call time even if
        // it is cleared before the send.
        var installKey = _settings.InstallKey;
        if (string.IsNullOrWhiteSpace(installKey)) return;     // not registered yet

        // The trailing slash is trimmed so the URL does not end up with a double slash before v1.
        var baseUrl = _settings.ApiBaseUrl.TrimEnd('/');

        // Nothing awaits or observes this task, so every exception has to be caught inside it.
        _ = Task.Run(async () =>
        {
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Post, $"{baseUrl}/v1/live-event")
                {
                    Content = JsonContent.Create(evt, options: _jsonOptions)
                };
                req.Headers.TryAddWithoutValidation("X-Install-Key", installKey);

                var resp = await _http.SendAsync(req);

                if (resp.StatusCode == HttpStatusCode.Unauthorized)
                {
                    // An empty key makes later Publish calls return early until the key is set
                    // again; live events never register on their own.
                    _settings.InstallKey = string.Empty;
                    // _warnedOnce is never reset, so only the first rejection in this object's
                    // lifetime is logged.
                    if (!_warnedOnce)
                    {
                        AppLogger.Warning("CloudLivePublisher",
                            "Cloud rejected install key (401) on live event — cleared for re-registration on next result publish");
                        _warnedOnce = true;
                    }
                }
            }
            catch (HttpRequestException ex)
            {
                AppLogger.Debug("CloudLivePublisher", $"Drop {evt.Kind}: {ex.Message}");
            }
            catch (TaskCanceledException)
            {
                AppLogger.Debug("CloudLivePublisher", $"Drop {evt.Kind}: timeout");
            }
            catch (Exception ex)
            {
                AppLogger.Warning("CloudLivePublisher", $"Unexpected error publishing {evt.Kind}", ex);
            }
        });
    }

    public void Dispose()
    {
        _http.Dispose();
    }
}
