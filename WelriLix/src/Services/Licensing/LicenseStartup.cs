using WelriLix.Data;
using WelriLix.Views;

namespace WelriLix.Services.Licensing;

/// <summary>
/// The startup license gate. Runs on the UI thread BEFORE the main window opens. Resolution goes
/// current license → cloud "request approved?" → trial grace → activation block. A licensed app
/// or one still within its trial opens; once the trial has expired the activation window must
/// produce a valid license or the app exits.
/// </summary>
public static class LicenseStartup
{
    /// <summary>Gate behind the license. Returns true to open the app, false to exit.</summary>
    public static bool Ensure(IDataService data)
    {
        var license = AppLicense.Create(data);
        // A valid installed license skips the cloud lookup, so a licensed machine starts even when
        // offline.
        if (license.Current().IsValid)
        {
            LogCurrent(license);
            return true; // licensed
        }

        var reg = new LicenseRegistrationService(data, license);

        // An approved key waiting in the cloud activates silently - no window needed.
        if (reg.TryFetchAndActivate())
        {
            AppLogger.Info("License", "Applied a license issued for this machine from the cloud.");
            LogCurrent(license);
            return true;
        }

        var grace = reg.StampAndGetGrace();
        if (!grace.Expired)
        {
            // A filed request skips the registration dialog for the rest of the trial. Once the
            // trial expires, the activation block still appears.
            if (reg.Registered)
            {
                // Filed already but not approved yet - do not block.
                AppLogger.Info("License", $"Registered; awaiting approval. Trial: {grace.DaysRemaining} day(s) left.");
                return true;
            }

            var trial = new RegistrationWindow(license, reg, grace, data.GetConfig("cloud.track_name", ""));
            // The dialog result is not checked here. During the trial the app opens whatever the
            // operator does.
            trial.ShowDialog(); // nag & continue either way
            AppLogger.Info("License", $"Trial: {grace.DaysRemaining} day(s) left; outcome={trial.Outcome}");
            if (license.Current().IsValid)
            {
                LogCurrent(license); // the operator activated in the dialog
            }

            return true;
        }

        AppLogger.Warning("License", "Trial expired with no license — showing the activation block.");
        var gate = new LicenseWindow(license, license.Current(), reg);
        // ShowDialog returns a nullable bool. Closing the window without a result gives null,
        // which counts as not activated.
        var activated = gate.ShowDialog() == true;
        if (!activated)
            return false; // operator closed the activation window without activating -> app exits
        LogCurrent(license);
        return true;
    }

    private static void LogCurrent(CalneRel.LicenseService license)
    {
        var status = license.Current();
        // Payload may be null, in which case the customer and edition log as empty. A missing
        // expiry is logged as perpetual.
        AppLogger.Info("License", $"Licensed: {status.Payload?.Customer} ({status.Payload?.Edition})" +
                                   (status.Payload?.ExpiresUtc is { } exp ? $", expires {exp:yyyy-MM-dd}" : ", perpetual"));
    }
}
