using System;

namespace CalneRel;

/// <summary>
/// Ties persistence and verification together for a consuming application.
/// </summary>
public sealed class LicenseService
{
    private readonly string _product;
    private readonly ILicenseStore _store;
    private readonly byte[]? _publicKey;

    /// <summary>This machine's id (as bound by a license).</summary>
    public string MachineId { get; }

    /// <param name="product">Product slug the license must match, e.g. "RAC2M".</param>
    /// <param name="publicKeySpkiBase64">
    /// Base64 of the ECDSA P-256 SubjectPublicKeyInfo that all valid keys are signed with.
    /// Pass null/placeholder to disable activation entirely (treated as not configured).
    /// </param>
    /// <param name="store">Where the activated key is persisted.</param>
    public LicenseService(string product, string? publicKeySpkiBase64, ILicenseStore store, string? machineId = null)
    {
        _product = product;
        _store = store;
        // An explicit machineId skips the hardware lookup entirely.
        MachineId = machineId ?? HardwareMachineId.Get();
        // Decoded once here. A null result makes every later check return NotConfigured, whatever
        // key is supplied.
        _publicKey = DecodePublicKey(publicKeySpkiBase64);
    }

    /// <summary>Validates whatever key is currently stored on disk.</summary>
    public LicenseStatus Current()
        => LicenseVerifier.Validate(_store.Read(), _product, MachineId, _publicKey, DateTime.UtcNow);

    /// <summary>Validates an arbitrary key without persisting it.</summary>
    public LicenseStatus Validate(string? key)
        => LicenseVerifier.Validate(key, _product, MachineId, _publicKey, DateTime.UtcNow);

    /// <summary>Validates and, on success, persists the key.</summary>
    public LicenseStatus Activate(string? key)
    {
        // Validate tolerates surrounding whitespace, so the trimmed form is what gets stored.
        // IsValid guarantees the key is not blank.
        var status = Validate(key);
        if (status.IsValid)
            _store.Write(key!.Trim());
        return status;
    }

    private static byte[]? DecodePublicKey(string? b64)
    {
        // Any value containing "PLACEHOLDER", and any invalid base64, counts as no key rather than
        // an error.
        if (string.IsNullOrWhiteSpace(b64) || b64!.Contains("PLACEHOLDER"))
            return null;
        try
        {
            return Convert.FromBase64String(b64);
        }
        catch (FormatException)
        {
            return null;
        }
    }
}
