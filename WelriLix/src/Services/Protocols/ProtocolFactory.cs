using System;

namespace WelriLix.Services.Protocols;

/// <summary>
/// Maps the persisted ProtocolFamily enum to concrete implementations.
/// </summary>
public static class ProtocolFactory
{
    /// <summary>
    /// An unlisted family falls back to the 2700XLW implementation.
    /// </summary>
    public static IProtocol Create(ProtocolFamily family) => family switch
    {
        ProtocolFamily.P2700   => new Protocol2700XLW(),
        ProtocolFamily.P2750   => new Protocol2750(),
        ProtocolFamily.P2900XLP => new Protocol2900XLP(),
        _ => new Protocol2700XLW()
    };

    /// <summary>
    /// Picks the protocol family from the first two digits of the firmware revision,
    /// after an optional "A." or "J." prefix.
    /// </summary>
    /// <returns>The family for the given firmware revision, or null if unparseable
    /// (caller keeps the user's persisted choice untouched).</returns>
    public static ProtocolFamily? DetectFamilyFromVersion(string chipRev, ProtocolFamily userPreferred)
    {
        if (string.IsNullOrWhiteSpace(chipRev)) return null;

        var rev = chipRev.Trim();
        if (rev.StartsWith("A.", StringComparison.OrdinalIgnoreCase) ||
            rev.StartsWith("J.", StringComparison.OrdinalIgnoreCase))
            rev = rev[2..];
        if (rev.Length < 2 || !int.TryParse(rev[..2], out var major)) return null;

        // 36 and up keeps a 2750 preference and otherwise gives 2700; 30..35 gives 2700; 4..29
        // gives 2900XLP; anything below 4 is unrecognised. For example, "J.41" reads as 41.
        return major switch
        {
            >= 36 => userPreferred == ProtocolFamily.P2750 ? ProtocolFamily.P2750 : ProtocolFamily.P2700,
            >= 30 => ProtocolFamily.P2700,
            >= 4 => ProtocolFamily.P2900XLP,
            _ => null
        };
    }

    /// <summary>
    /// Extracts the chip/firmware revision text from a version response packet.
    /// </summary>
    public static string ParseChipRevision(byte[] versionPacket)
    {
        // A packet of four bytes or fewer carries no revision text.
        if (versionPacket.Length < 4)
            return string.Empty;
        // Skip the first 2 and the last 2 bytes; anything between is the ASCII revision text.
        var len = versionPacket.Length - 4;
        return len <= 0 ? string.Empty
            : System.Text.Encoding.Latin1.GetString(versionPacket, 2, len);
    }
}
