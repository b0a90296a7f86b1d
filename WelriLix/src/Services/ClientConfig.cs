/*
 * Stores the client-mode settings (client mode flag, quick-start flag, data folder path, and the
 * host and port to reach the master) as one JSON file under the local application data folder
 * named by BrandInfo.ConfigFolderName. Load returns a fresh default instance when the file is
 * missing, empty of content or unreadable, so callers never receive null. Save writes every public
 * property as indented JSON. Save also creates the folder first and logs a failure instead of
 * throwing.
 */
using System;
using System.IO;
using System.Text.Json;
using WelriLix.Branding;

namespace WelriLix.Services
{
    /// <summary>
    /// Client-mode configuration.
    /// Persisted to client-config.json in the brand's LocalAppData folder.
    /// </summary>
    public class ClientConfig
    {
        /// <summary>
        /// Computed on every access rather than cached, so each Load or Save resolves the folder
        /// again.
        /// </summary>
        private static string ConfigDir =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                         BrandInfo.ConfigFolderName);

        private static string ConfigFile => Path.Combine(ConfigDir, "client-config.json");

        // ── Fields ────────────────────────────────────────────────────────────

        public bool   IsClientMode   { get; set; } = false;
        public bool   QuickStartMode { get; set; } = false;
        /// <summary>Absolute path to the master's data folder (shared drive or UNC path).</summary>
        public string DataPath       { get; set; } = string.Empty;

        // ── Master presence ───────────────────────────────────────────────────

        /// <summary>Hostname or IP of the master instance's RdfServer.</summary>
        public string MasterHost { get; set; } = string.Empty;
        /// <summary>RdfServer TCP port (default 9751).</summary>
        public int    MasterPort { get; set; } = 9751;

        // ── Load / Save ───────────────────────────────────────────────────────

        public static ClientConfig Load()
        {
            try
            {
                // A missing file is not an error; control falls through to the defaults returned
                // below.
                if (File.Exists(ConfigFile))
                {
                    var json = File.ReadAllText(ConfigFile);
                    // A file containing the JSON literal null deserializes to null, which the
                    // coalesce turns into defaults.
                    return JsonSerializer.Deserialize<ClientConfig>(json) ?? new ClientConfig();
                }
            }
            catch (Exception ex)
            {
                // Any failure, including malformed JSON, is logged and swallowed, so a damaged
                // file silently yields default settings.
                AppLogger.Warning("ClientConfig", $"Failed to load config from {ConfigFile}; falling back to defaults", ex);
            }
            return new ClientConfig();
        }

        public void Save()
        {
            try
            {
                // CreateDirectory does nothing when the folder already exists, so repeated saves
                // are fine.
                Directory.CreateDirectory(ConfigDir);
                var json = JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(ConfigFile, json);
            }
            catch (Exception ex)
            {
                AppLogger.Error("ClientConfig", $"Failed to save config to {ConfigFile}", ex);
            }
        }
    }
}
