using System;

namespace CalneRel;

/// <summary>
/// Gates an application behind a valid license.
///
/// Pairs the core license service with an activation prompt supplied by the host:
/// the activate callback is invoked only when no valid key is already stored.
/// </summary>
public static class LicenseGate
{
    /// <summary>
    /// Returns true if a valid license is already present; otherwise runs the activation prompt.
    /// The host should exit when this returns false.
    /// </summary>
    /// <param name="activate">Shows the activation prompt and returns true if it left a valid license in place.</param>
    public static bool Ensure(
        LicenseService license,
        Func<LicenseService, LicenseStatus, bool> activate)
    {
        var status = license.Current();
        if (status.IsValid)
            return true;

        // The prompt receives the failing status so it can show why. Its return value becomes the
        // gate's result, and the store is not re-read here.
        return activate(license, status);
    }
}
