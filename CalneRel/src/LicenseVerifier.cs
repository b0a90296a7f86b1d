using System;
using System.Text.Json;

namespace CalneRel;

/// <summary>Pure validation: turns a key string into a <see cref="LicenseStatus"/>.</summary>
public static class LicenseVerifier
{
    /// <param name="key">Candidate license key (may be null when nothing is stored).</param>
    /// <param name="product">The product slug this build expects, e.g. "RAC2M".</param>
    /// <param name="machineId">This machine's id (see <see cref="HardwareMachineId"/>).</param>
    /// <param name="publicKeySpki">Embedded ECDSA public key; null means licensing disabled (dev/no-key build).</param>
    /// <param name="utcNow">Current UTC time; injected for determinism.</param>
    public static LicenseStatus Validate(
        string? key,
        string product,
        string machineId,
        byte[]? publicKeySpki,
        DateTime utcNow)
    {
        // Checked first, so a build without a public key reports NotConfigured even when no key is
        // stored.
        if (publicKeySpki is null || publicKeySpki.Length == 0)
            return LicenseStatus.Fail(LicenseState.NotConfigured, "No license public key is configured in this build.");

        if (string.IsNullOrWhiteSpace(key))
            return LicenseStatus.Fail(LicenseState.Missing, "No license key entered.");

        if (!LicenseKeyCodec.TryDecode(key, out var payloadJson, out var signature))
            return LicenseStatus.Fail(LicenseState.Malformed, "License key is not in the expected format.");

        // The signature is checked before deserializing, so only signed bytes ever reach the JSON
        // parser.
        if (!LicenseCrypto.Verify(payloadJson, signature, publicKeySpki))
            return LicenseStatus.Fail(LicenseState.BadSignature, "License key signature is invalid.");

        LicensePayload? p;
        try
        {
            p = JsonSerializer.Deserialize<LicensePayload>(payloadJson);
        }
        catch (JsonException)
        {
            p = null;
        }

        // A payload that is JSON null also lands here.
        if (p is null)
            return LicenseStatus.Fail(LicenseState.Malformed, "License key contents could not be read.");

        // Product and machine comparisons ignore case. Edition and features are not checked.
        if (!string.Equals(p.Product, product, StringComparison.OrdinalIgnoreCase))
            return LicenseStatus.Fail(LicenseState.WrongProduct, "This license key was issued for a different application.");

        if (!string.Equals(p.MachineId, machineId, StringComparison.OrdinalIgnoreCase))
            return LicenseStatus.Fail(LicenseState.WrongMachine, "This license key was issued for a different machine.");

        // The expiry must be strictly earlier than now to fail, so a key is still valid at its
        // exact expiry instant. A null expiry never expires.
        if (p.ExpiresUtc is { } exp && exp < utcNow)
            return LicenseStatus.Fail(LicenseState.Expired, $"License expired on {exp:yyyy-MM-dd}.");

        return LicenseStatus.Ok(p);
    }
}
