/*
 * Carries a check's outcome: its state, a message for the user, and the payload, which is set only
 * when valid.
 */
namespace CalneRel;

public sealed record LicenseStatus(LicenseState State, string Message, LicensePayload? Payload)
{
    public bool IsValid => State == LicenseState.Valid;

    public static LicenseStatus Ok(LicensePayload p) => new(LicenseState.Valid, "Licensed", p);

    public static LicenseStatus Fail(LicenseState s, string message) => new(s, message, null);
}
