using System;
using WelriLix.Data;

namespace WelriLix.Services;

/// <summary>
/// Non-secret settings for the cloud publisher, stored through the database's config table.
/// </summary>
public class CloudSettings
{
    private const string KeyPublishEnabled = "cloud.publish_enabled";
    private const string KeyInstallKey = "cloud.install_key";
    private const string KeyApiBaseUrl = "cloud.api_base_url";
    private const string KeyTrackName = "cloud.track_name";
    private const string KeyMachineId = "cloud.machine_id";
    private const string KeyLastPublishedUtc = "cloud.last_published_utc";

    /// <summary>API host used when no override is configured.</summary>
    public const string DefaultApiBaseUrl = "https://api.velbetia.example";

    private readonly DatabaseService _database;

    public CloudSettings(DatabaseService database)
    {
        _database = database;
    }

    /// <summary>Master switch. Off until the event is genuinely ready to show the world.</summary>
    public bool PublishEnabled
    {
        get => string.Equals(_database.GetConfig(KeyPublishEnabled, "false"), "true", StringComparison.OrdinalIgnoreCase);
        set => _database.SetConfig(KeyPublishEnabled, value ? "true" : "false", "Master toggle for publishing race data to the VelbeTia cloud ecosystem");
    }

    /// <summary>Install key; empty on a fresh install.</summary>
    public string InstallKey
    {
        get => _database.GetConfig(KeyInstallKey, "");
        set => _database.SetConfig(KeyInstallKey, value, "Server-assigned install key for the VelbeTia cloud ecosystem — do not edit by hand");
    }

    /// <summary>API host; overridable so dev/staging never needs a rebuild.</summary>
    public string ApiBaseUrl
    {
        get
        {
            var value = _database.GetConfig(KeyApiBaseUrl, "");
            return string.IsNullOrWhiteSpace(value) ? DefaultApiBaseUrl : value;
        }
        set => _database.SetConfig(KeyApiBaseUrl, value, "Base URL for the VelbeTia cloud API (override for dev/staging)");
    }

    public string TrackName
    {
        get => _database.GetConfig(KeyTrackName, "");
        set => _database.SetConfig(KeyTrackName, value, "Display name for this track in the cloud dashboard");
    }

    /// <summary>
    /// Random GUID identifying this install. Auto-generated on first read and persisted, so it
    /// is stable across all subsequent reads.
    /// </summary>
    public string MachineId
    {
        get
        {
            var existing = _database.GetConfig(KeyMachineId, "");
            if (!string.IsNullOrWhiteSpace(existing)) return existing;

            var generated = Guid.NewGuid().ToString();
            _database.SetConfig(KeyMachineId, generated, "Stable per-install identifier used as cloud registration de-dup key");
            return generated;
        }
    }

    /// <summary>
    /// Time of the last publish, persisted across app restarts. Stored as a round-trip UTC
    /// string; null when unset or unreadable.
    /// </summary>
    public DateTime? LastPublishedUtc
    {
        get
        {
            if (!DateTime.TryParse(_database.GetConfig(KeyLastPublishedUtc, ""), out var value)) return null;
            return value.ToUniversalTime();
        }
        set => _database.SetConfig(KeyLastPublishedUtc, value?.ToUniversalTime().ToString("o") ?? string.Empty, "");
    }

    /// <summary>
    /// Forget this install's cloud identity — clears the install key, the per-install
    /// machine id, and the last-published timestamp. Leaves <see cref="TrackName"/> and
    /// <see cref="PublishEnabled"/> alone.
    /// </summary>
    public void ResetIdentity()
    {
        _database.SetConfig(KeyInstallKey, string.Empty, "");
        _database.SetConfig(KeyMachineId, string.Empty, "");
        _database.SetConfig(KeyLastPublishedUtc, string.Empty, "");
    }
}
