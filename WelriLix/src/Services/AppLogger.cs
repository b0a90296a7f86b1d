using System;
using System.IO;
using System.Text;

namespace WelriLix.Services;

/// <summary>
/// Severity for log entries. Use <see cref="AppLogger.MinLevel"/> to suppress noisier categories.
/// </summary>
public enum LogLevel
{
    Debug,
    Info,
    Warning,
    Error,
}

/// <summary>
/// Minimal diagnostic file logger.
/// Master/Client role, network and serial events are otherwise invisible
/// once the WPF app is running. Writes to <c>%LocalAppData%\&lt;config folder&gt;\logs\app-YYYY-MM-DD.log</c>.
/// Old logs (&gt; 30 days) are pruned on startup. Thread-safe via lock.
/// </summary>
public static class AppLogger
{
    /// <summary>
    /// Log files whose last write is older than this many days are deleted by PruneOldLogs.
    /// </summary>
    private const int RetentionDays = 30;
    private static readonly object _lock = new();
    private static string _logDir = string.Empty;
    /// <summary>
    /// Stays false until Initialize succeeds. Log drops every entry while false, including calls
    /// made before Initialize.
    /// </summary>
    private static bool _initialized;

    /// <summary>Minimum level that is actually written. Default = Info.</summary>
    public static LogLevel MinLevel { get; set; } = LogLevel.Info;

    /// <summary>The directory holding the log files, or empty before <see cref="Initialize"/> succeeds.</summary>
    public static string LogDirectory => _logDir;

    /// <summary>True once <see cref="Initialize"/> has set up the log directory; false on failure.</summary>
    public static bool IsInitialized => _initialized;

    /// <summary>Must be called once at app startup, before any other log call.</summary>
    public static void Initialize()
    {
        try
        {
            _logDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                Branding.BrandInfo.ConfigFolderName,
                "logs");
            Directory.CreateDirectory(_logDir);
            // Set before pruning, so logging stays on whatever pruning does.
            _initialized = true;
            PruneOldLogs();
        }
        catch
        {
            _initialized = false;
        }
    }

    public static void Debug(string category, string message) => Log(LogLevel.Debug, category, message, null);
    public static void Info(string category, string message) => Log(LogLevel.Info, category, message, null);
    public static void Warning(string category, string message, Exception? ex = null) => Log(LogLevel.Warning, category, message, ex);
    public static void Error(string category, string message, Exception? ex = null) => Log(LogLevel.Error, category, message, ex);

    /// <summary>Core log entry point; prefer the level-specific helpers unless you need to compute the level dynamically.</summary>
    public static void Log(LogLevel level, string category, string message, Exception? ex)
    {
        // Levels follow enum order Debug < Info < Warning < Error. With MinLevel Warning, Debug
        // and Info entries are dropped.
        if (!_initialized || level < MinLevel) return;
        try
        {
            var sb = new StringBuilder(256);
            // Timestamps use local time to the millisecond.
            sb.Append('[').Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff")).Append("] ");
            sb.Append('[').Append(level.ToString().ToUpperInvariant()).Append("] ");
            sb.Append('[').Append(category).Append("] ");
            sb.AppendLine(message);
            if (ex != null)
            {
                sb.AppendLine(ex.ToString());
            }

            // The path is rebuilt for each entry, so an app running past midnight writes to the
            // next day's file.
            var path = CurrentLogPath();
            // Only the append is locked. Formatting happens outside the lock.
            lock (_lock)
            {
                File.AppendAllText(path, sb.ToString(), Encoding.UTF8);
            }
        }
        catch
        {
            // swallow any write errors — never let logging crash the app
        }
    }

    public static string CurrentLogPath()
    {
        // Returns empty until Initialize has set the directory.
        if (string.IsNullOrEmpty(_logDir)) return string.Empty;
        return Path.Combine(_logDir, $"app-{DateTime.Now:yyyy-MM-dd}.log");
    }

    private static void PruneOldLogs()
    {
        try
        {
            var cutoff = DateTime.Now.AddDays(-RetentionDays);
            // Only files matching app-*.log are considered. Other files in the folder are left
            // alone.
            foreach (var f in Directory.EnumerateFiles(_logDir, "app-*.log"))
            {
                try
                {
                    var info = new FileInfo(f);
                    // Age comes from the last write time, not the date in the file name.
                    if (info.LastWriteTime < cutoff)
                    {
                        info.Delete();
                    }
                }
                catch
                {
                    // skip files we can't inspect/delete
                }
            }
        }
        catch
        {
            // best effort
        }
    }
}
