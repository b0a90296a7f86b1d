using System;
using System.IO;
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace CalneRel;

/// <summary>
/// Stable, per-user-independent machine identifier used to bind a license.
///
/// Uses the Windows MachineGuid (HKLM\SOFTWARE\Microsoft\Cryptography) — stable across
/// restarts and reboots, and shared by all accounts on the host.
/// If the registry value is unavailable, falls back to a persisted random GUID
/// under %LocalAppData%\VelbeTia.
/// </summary>
public static class HardwareMachineId
{
    private const string KeyPath = @"SOFTWARE\Microsoft\Cryptography";
    private const string ValueName = "MachineGuid";

    public static string Get()
    {
        var id = TryRegistry();
        if (!string.IsNullOrWhiteSpace(id))
            return id!;

        return FallbackFile();
    }

    [SupportedOSPlatform("windows")]
    private static string? TryRegistryWindows()
    {
        // The 64-bit view is requested so a 32-bit process reads the same MachineGuid rather than
        // a redirected copy.
        using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var key = baseKey.OpenSubKey(KeyPath);
        return key?.GetValue(ValueName) as string;
    }

    private static string? TryRegistry()
    {
        try
        {
            // On other platforms, or if the registry throws, null sends Get to the file fallback.
            if (OperatingSystem.IsWindows())
                return TryRegistryWindows();
        }
        catch
        {
            // fall through to file fallback
        }

        return null;
    }

    private static string FallbackFile()
    {
        try
        {
            var dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "VelbeTia");
            Directory.CreateDirectory(dir);

            var path = Path.Combine(dir, "machine-id");
            if (File.Exists(path))
            {
                var existing = File.ReadAllText(path).Trim();
                // A blank file is overwritten with a new id, which unbinds any licence issued for
                // the old one.
                if (!string.IsNullOrWhiteSpace(existing))
                    return existing;
            }

            var id = Guid.NewGuid().ToString();
            // Written once, then read back by later calls, so the id stays the same until the file
            // is deleted.
            File.WriteAllText(path, id);
            return id;
        }
        catch
        {
            // Last resort: an ephemeral id (license won't survive reinstall, but won't crash).
            return Guid.NewGuid().ToString();
        }
    }
}
