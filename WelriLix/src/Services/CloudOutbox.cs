/*
 * Keeps a durable first-in, first-out queue of payloads. Each item is written as its own JSON file
 * and also held in an in-memory list guarded by a lock. A consumer takes a Snapshot copy, sends
 * items without holding the lock, and calls Remove for each one delivered, which deletes its file.
 * On construction the folder is reloaded in filename order, and because names begin with a UTC
 * timestamp, enqueue order survives a restart. Unreadable files are renamed with a .corrupt suffix
 * so the *.json filter skips them afterwards. CountChanged reports the new depth after every add
 * or remove.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using WelriLix.Branding;

namespace WelriLix.Services;

/// <summary>
/// Durable, disk-backed FIFO queue. One JSON file per item in a folder
/// under the brand's LocalAppData directory.
/// Survives process restarts; corrupt files are quarantined, not deleted.
/// </summary>
public sealed class CloudOutbox<T> where T : class
{
    /// <summary>
    /// Remove finds an item by record value equality on Payload and DiskPath, so pass the Item
    /// instances returned by Snapshot.
    /// </summary>
    public sealed record Item(T Payload, string DiskPath);

    private readonly object _lock = new();
    private readonly List<Item> _queue = new();
    private readonly string _dir;
    private readonly string _label;
    private readonly JsonSerializerOptions _json;

    public event Action<int>? CountChanged;
    public int Count { get { lock (_lock) return _queue.Count; } }

    public CloudOutbox(string folderName, string label, JsonSerializerOptions json, string? directoryOverride = null)
    {
        _label = label;
        _json = json;
        // The override replaces the whole path, including the brand folder and folderName, not
        // just the base directory.
        _dir = directoryOverride ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            BrandInfo.ConfigFolderName,
            folderName);

        // If this fails, the outbox still exists with an empty queue, and later writes fail and
        // fall back to memory-only items.
        try
        {
            Directory.CreateDirectory(_dir);
            RehydrateFromDisk();
        }
        catch (Exception ex)
        {
            AppLogger.Error(_label, $"Failed to initialize queue directory {_dir}", ex);
        }
    }

    public void Enqueue(T payload)
    {
        // The file is written before taking the lock, so disk I/O never blocks Count, Snapshot or
        // Remove on other threads.
        var diskPath = Path.Combine(_dir, BuildFilename());
        try
        {
            File.WriteAllText(diskPath, JsonSerializer.Serialize(payload, _json));
        }
        catch (Exception ex)
        {
            AppLogger.Error(_label, $"Failed to persist queued item to {diskPath}", ex);
            // An empty DiskPath marks a memory-only item. Remove then skips the delete, and the
            // item is lost if the process restarts before it is flushed.
            diskPath = string.Empty;
        }

        int queueDepth;
        lock (_lock)
        {
            _queue.Add(new Item(payload, diskPath));
            queueDepth = _queue.Count;
        }
        // Raised after the lock is released, passing the depth captured inside it.
        CountChanged?.Invoke(queueDepth);
    }

    public List<Item> Snapshot()
    {
        lock (_lock) return _queue.ToList();
    }

    public void Remove(Item item)
    {
        if (!string.IsNullOrEmpty(item.DiskPath))
        {
            try { File.Delete(item.DiskPath); }
            catch (Exception ex) { AppLogger.Warning(_label, $"Failed to delete flushed queue file {item.DiskPath}", ex); }
        }

        int queueDepth;
        lock (_lock)
        {
            _queue.Remove(item);
            queueDepth = _queue.Count;
        }
        CountChanged?.Invoke(queueDepth);
    }

    private void RehydrateFromDisk()
    {
        if (!Directory.Exists(_dir)) return;

        // Names start with yyyyMMdd_HHmmss_fff in UTC, so ordinal order matches creation order.
        // Two files from the same millisecond are ordered by their random suffix instead.
        var files = Directory.EnumerateFiles(_dir, "*.json")
            .OrderBy(f => Path.GetFileName(f), StringComparer.Ordinal)
            .ToList();

        int loaded = 0, quarantined = 0;
        foreach (var file in files)
        {
            try
            {
                var raw = File.ReadAllText(file);
                var payload = JsonSerializer.Deserialize<T>(raw, _json);
                if (payload is null)
                {
                    Quarantine(file, "null deserialization");
                    quarantined++;
                    continue;
                }
                // No lock is taken here because this runs only from the constructor, before the
                // instance is visible to other threads.
                _queue.Add(new Item(payload, file));
                loaded++;
            }
            catch (Exception ex)
            {
                Quarantine(file, ex.Message);
                quarantined++;
            }
        }
        if (loaded > 0 || quarantined > 0)
            AppLogger.Info(_label, $"Rehydrated {loaded} queued item(s), quarantined {quarantined} corrupt file(s)");
    }

    private void Quarantine(string file, string reason)
    {
        try
        {
            // overwrite: true replaces an earlier quarantined file that has the same name.
            File.Move(file, file + ".corrupt", overwrite: true);
            AppLogger.Warning(_label, $"Quarantined {Path.GetFileName(file)} ({reason})");
        }
        catch (Exception ex)
        {
            AppLogger.Error(_label, $"Failed to quarantine {file}", ex);
        }
    }

    /// <summary>
    /// The timestamp gives ordering, and the first 8 hex characters of a GUID keep same-millisecond
    /// names apart.
    /// </summary>
    private static string BuildFilename()
        => $"{DateTime.UtcNow:yyyyMMdd_HHmmss_fff}_{Guid.NewGuid().ToString("N")[..8]}.json";
}
