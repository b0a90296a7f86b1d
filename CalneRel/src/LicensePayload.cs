using System;

namespace CalneRel;

/// <summary>License payload. Case-sensitive property names are part of the wire contract.</summary>
public sealed record LicensePayload(
    string LicenseId,
    string Product,
    string MachineId,
    string Customer,
    string Edition,
    DateTime IssuedUtc,
    DateTime? ExpiresUtc,
    string[] Features);
