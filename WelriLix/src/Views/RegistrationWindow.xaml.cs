using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using CalneRel;
using WelriLix.Services.Licensing;

namespace WelriLix.Views;

/// <summary>How the registration dialog was closed.</summary>
public enum RegistrationOutcome
{
    /// <summary>A request was submitted; the trial continues, and the
    /// license is applied automatically once it's approved.</summary>
    Requested,
    /// <summary>A license key was applied; the app is now licensed.</summary>
    Activated,
    /// <summary>The user chose to keep using the trial for now.</summary>
    Trial,
}

/// <summary>
/// First-run registration window. Shows the machine ID, lets the track send a
/// registration request with its track / customer name and contact, apply a
/// license key, or continue in its trial window.
/// </summary>
public partial class RegistrationWindow : Window
{
    private readonly LicenseService _license;
    private readonly LicenseRegistrationService _registration;

    /// <summary>How the window was closed.</summary>
    public RegistrationOutcome Outcome { get; private set; }

    public RegistrationWindow(LicenseService license, LicenseRegistrationService registration,
        GraceInfo grace, string? suggestedTrackName)
    {
        InitializeComponent();
        _license = license;
        _registration = registration;

        MachineIdBox.Text = license.MachineId;
        TrackNameBox.Text = suggestedTrackName ?? string.Empty;

        var days = grace.DaysRemaining;
        // Exactly one day takes the singular wording.
        TrialText.Text = days == 1
            ? "1 day left in your trial."
            : $"{days} days left in your trial.";
        // The remaining days also appear on the continue button.
        ContinueBtn.Content = $"Continue trial ({days}d)";
    }

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        // Clipboard.SetText can throw when another process holds the clipboard. The failure is
        // ignored and no status is shown.
        try { Clipboard.SetText(_license.MachineId); Info("Machine ID copied."); }
        catch { /* clipboard can be unavailable; the text is still selectable */ }
    }

    /// <summary>
    /// Default registration path: submit a request, then close so setup
    /// continues. The track can keep using its trial meanwhile.
    /// Requires the track / customer name.
    /// </summary>
    private async void Register_Click(object sender, RoutedEventArgs e)
    {
        // The name is trimmed, and a blank name is rejected before anything is sent.
        var name = TrackNameBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(name))
        {
            Fail("Enter your track / customer name to register.");
            return;
        }

        // The buttons stay disabled during the send, so a second request or another close path
        // can't start meanwhile.
        SetBusy(true);
        Info("Sending your request to VelbeTia…");

        try
        {
            // Control text is read on the UI thread, because the Task.Run body runs on a pool
            // thread.
            var contact = ContactBox.Text;
            // The request runs off the UI thread so the window stays responsive. It has no
            // cancellation.
            await Task.Run(() => _registration.SubmitRequest(name, contact), CancellationToken.None);

            // Outcome is set before DialogResult, which closes the dialog.
            Outcome = RegistrationOutcome.Requested;
            System.Windows.MessageBox.Show(this,
                "Your request was sent to VelbeTia. You can keep using WelriLix during " +
                "your trial — the license is applied automatically the next time you start the " +
                "app once it's approved. You won't be asked to register again.",
                "Registration sent", MessageBoxButton.OK, MessageBoxImage.Information);
            DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            // Any failure keeps the window open with its message, so the user can retry or
            // continue the trial.
            Fail("Couldn't send the request: " + ex.Message + "  You can try again, or continue your trial.");
        }
        finally
        {
            // The finally block re-enables the buttons after both success and failure.
            SetBusy(false);
        }
    }

    /// <summary>Key-apply path.</summary>
    private void ApplyKey_Click(object sender, RoutedEventArgs e)
    {
        // Activation runs on the UI thread. A rejected key leaves the window open and shows the
        // service's message.
        var status = _license.Activate(KeyBox.Text);
        if (status.IsValid)
        {
            Outcome = RegistrationOutcome.Activated;
            DialogResult = true;
            Close();
        }
        else
        {
            Fail(status.Message);
        }
    }

    /// <summary>Keep going on the trial window; no registration needed yet.</summary>
    private void ContinueTrial_Click(object sender, RoutedEventArgs e)
    {
        // Continuing the trial also closes with DialogResult true, so callers must read Outcome to
        // tell the paths apart.
        Outcome = RegistrationOutcome.Trial;
        DialogResult = true;
        Close();
    }

    private void SetBusy(bool busy)
    {
        RegisterBtn.IsEnabled = !busy;
        ContinueBtn.IsEnabled = !busy;
        ApplyKeyBtn.IsEnabled = !busy;
    }

    private void Info(string message)
    {
        StatusText.Foreground = Brushes.LightGreen;
        StatusText.Text = message;
    }

    private void Fail(string message)
    {
        StatusText.Foreground = Brushes.Salmon;
        StatusText.Text = message;
    }
}
