/*
 * Appends audit records to audit.dat in the data directory and rotates them out on request;
 * LogRunEvent and LogSystemEvent only add a RUN: or SYS: tag before LogEvent writes, and archiving
 * shares LogEvent's lock.
 */
using System;
using System.IO;
using System.Text;

namespace WelriLix.Services;

public class AuditService
{
    private readonly string _auditPath;
    private readonly object _lock = new();

    public AuditService(string dataDirectory)
    {
        _auditPath = Path.Combine(dataDirectory, "audit.dat");
    }

    public void LogEvent(string message)
    {
        // Each record is a 12-hour timestamp with AM/PM and two spaces before the time, then a
        // tab, the message and a bare CR with no line feed.
        var entry = $"{DateTime.Now:MM/dd/yy  hh:mm:ss tt}\t{message}\r";
        lock (_lock)
        {
            File.AppendAllText(_auditPath, entry, Encoding.Latin1);
        }
    }

    public void LogRunEvent(string details)
    {
        LogEvent($"RUN: {details}");
    }

    public void LogSystemEvent(string details)
    {
        LogEvent($"SYS: {details}");
    }

    public void ArchiveAuditLog(string archiveDirectory)
    {
        if (!File.Exists(_auditPath)) return;
        var dir = Path.Combine(Path.GetDirectoryName(_auditPath) ?? ".", archiveDirectory);
        Directory.CreateDirectory(dir);
        var archiveName = $"audit_{DateTime.Now:yyyyMMdd_HHmmss}.dat";
        var archivePath = Path.Combine(dir, archiveName);
        lock (_lock)
        {
            File.Copy(_auditPath, archivePath);
            File.WriteAllText(_auditPath, string.Empty, Encoding.Latin1);
        }
    }
}
