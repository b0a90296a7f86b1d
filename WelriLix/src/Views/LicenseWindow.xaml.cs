/*
 * Shows a modal license screen with the machine identifier and the reason startup is blocked. From
 * here the user can activate with a pasted key, retry an online lookup, or quit. The caller reads
 * DialogResult: true after a successful activation or online grant, false after Quit. The online
 * button appears only when a LicenseRegistrationService is passed in, and its handler returns
 * early without one.
 */
using System.Windows;
using WelriLix.Services.Licensing;
using CalneRel;

namespace WelriLix.Views
{
    /// <summary>
    /// Blocking license screen shown at startup when activation is required.
    ///
    /// Lets the user copy their Machine ID to send to VelbeTia for a license key,
    /// and paste that key to activate.
    /// </summary>
    public partial class LicenseWindow : Window
    {
        private readonly LicenseService _license;
        private readonly LicenseRegistrationService? _registration;

        public LicenseWindow(LicenseService license, LicenseStatus current,
                             LicenseRegistrationService? registration = null)
        {
            InitializeComponent();
            _license      = license;
            _registration = registration;

            MachineIdBox.Text = license.MachineId;
            StatusText.Text   = DescribeBlock(current);
            // Online check only makes sense when a registration service was supplied (the
            // blocking startup screen, e.g. after a newly-registered install is denied).
            CheckOnlineBtn.Visibility = registration == null
                ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>Re-asks the licensing server for this machine's license (fetch+store on approval).</summary>
        private async void CheckOnline_Click(object sender, RoutedEventArgs e)
        {
            if (_registration == null) return;
            CheckOnlineBtn.IsEnabled = false;
            StatusText.Foreground = System.Windows.Media.Brushes.LightGray;
            StatusText.Text = "Checking for a license for this machine…";

            bool granted;
            // The lookup runs on a thread-pool task so the window stays responsive. The finally
            // block re-enables the button whether the call returns or throws.
            try { granted = await System.Threading.Tasks.Task.Run(() => _registration.TryFetchAndActivate()); }
            finally { CheckOnlineBtn.IsEnabled = true; }

            if (granted)
            {
                // Setting DialogResult on a modally shown window ends ShowDialog with true for the
                // caller.
                DialogResult = true;
                Close();
            }
            else
            {
                StatusText.Foreground = System.Windows.Media.Brushes.Salmon;
                StatusText.Text = "No license is ready for this machine yet. If you just registered, "
                                + "ask VelbeTia to approve it, then check again.";
            }
        }

        private void Copy_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // A clipboard failure is swallowed and leaves the status text unchanged.
                System.Windows.Clipboard.SetText(_license.MachineId);
                StatusText.Foreground = System.Windows.Media.Brushes.LightGreen;
                StatusText.Text       = "Machine ID copied.";
            }
            catch { /* clipboard unavailable — ignore */ }
        }

        private void Activate_Click(object sender, RoutedEventArgs e)
        {
            // Checking the key text, blank input included, is left to LicenseService.Activate. An
            // invalid result keeps the window open and shows its message.
            var result = _license.Activate(KeyBox.Text);
            if (result.IsValid)
            {
                DialogResult = true;
                Close();
            }
            else
            {
                StatusText.Foreground = System.Windows.Media.Brushes.Salmon;
                StatusText.Text       = result.Message;
            }
        }

        private void Quit_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Builds the status line from the blocking state. Missing and NotConfigured show fixed
        /// text without the service message. The expired, wrong-machine and wrong-product cases
        /// append a next-step hint to the message, and any other state shows the message alone.
        /// </summary>
        private static string DescribeBlock(LicenseStatus s) => s.State switch
        {
            LicenseState.Missing      => "Enter your license key to continue.",
            LicenseState.Expired      => s.Message + " Enter a renewed key.",
            LicenseState.WrongMachine => s.Message + " Send the Machine ID above to VelbeTia.",
            LicenseState.WrongProduct => s.Message + " This key is for a different VelbeTia application.",
            LicenseState.NotConfigured => "Licensing isn't configured in this build. Contact VelbeTia.",
            _                         => s.Message,
        };
    }
}
