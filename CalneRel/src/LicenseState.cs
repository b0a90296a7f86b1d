namespace CalneRel;

public enum LicenseState
{
    /// <summary>
    /// Valid is the zero value, so it is also default(LicenseState).
    /// </summary>
    Valid,
    Missing,
    Malformed,
    BadSignature,
    WrongProduct,
    WrongMachine,
    Expired,
    /// <summary>No public key is embedded in this build, so no key could ever be verified against it.</summary>
    NotConfigured,
}
