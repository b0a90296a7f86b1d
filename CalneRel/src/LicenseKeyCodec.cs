/*
 * Packs payload and signature into one pasteable string and splits it back, checking only layout
 * and base64, never the signature.
 */
using System;

namespace CalneRel;

/// <summary>
/// Encodes/decodes license keys as  RACD1.&lt;payload-b64url&gt;.&lt;signature-b64url&gt;
/// base64url has no '=' or padding, so it is safe to paste into a dialog.
/// </summary>
public static class LicenseKeyCodec
{
    public const string Prefix = "RACD1";

    public static string Encode(byte[] payloadJson, byte[] signature)
        => $"{Prefix}.{B64Url(payloadJson)}.{B64Url(signature)}";

    public static bool TryDecode(string key, out byte[] payloadJson, out byte[] signature)
    {
        payloadJson = Array.Empty<byte>();
        signature = Array.Empty<byte>();

        if (string.IsNullOrWhiteSpace(key))
            return false;

        // Exactly three parts are required; base64url never contains '.', so a stray dot makes the
        // key malformed.
        var parts = key.Trim().Split('.');
        if (parts.Length != 3 || parts[0] != Prefix)
            return false;

        try
        {
            payloadJson = FromB64Url(parts[1]);
            signature = FromB64Url(parts[2]);
            return payloadJson.Length > 0 && signature.Length > 0;
        }
        catch
        {
            return false;
        }
    }

    private static string B64Url(byte[] b)
        => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static byte[] FromB64Url(string s)
    {
        s = s.Replace('-', '+').Replace('_', '/');
        // Restores the stripped padding: remainder 2 gets "==", 3 gets "=", so "QQ" becomes
        // "QQ=="; remainder 1 throws, which TryDecode turns into false.
        switch (s.Length % 4)
        {
            case 2: s += "=="; break;
            case 3: s += "="; break;
        }
        return Convert.FromBase64String(s);
    }
}
