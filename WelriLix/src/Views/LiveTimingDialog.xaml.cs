/*
 * Collects live timing and stream settings in a modal dialog and exposes each text box and check
 * box as a property that the caller can set before showing and read afterward. The test and erase
 * buttons check their preconditions in order and report the first failing one in red on their own
 * status line. When every check passes, they show a green in-progress message. OK sets
 * DialogResult to true.
 */
using System.Net;
using System.Windows;
using System.Windows.Media;

namespace WelriLix.Views
{
    public partial class LiveTimingDialog : Window
    {
        public LiveTimingDialog()
        {
            InitializeComponent();
        }

        // Properties
        public string ClubName
        {
            get => ClubNameBox.Text;
            set => ClubNameBox.Text = value;
        }

        public string EventDate
        {
            get => EventDateBox.Text;
            set => EventDateBox.Text = value;
        }

        public string StreamIp
        {
            get => StreamIpBox.Text;
            set => StreamIpBox.Text = value;
        }

        public string StreamPort
        {
            get => StreamPortBox.Text;
            set => StreamPortBox.Text = value;
        }

        public bool IsLTServerEnabled
        {
            // An unset three-state check box reads as false.
            get => LTServerEnabled.IsChecked ?? false;
            set => LTServerEnabled.IsChecked = value;
        }

        public bool IsStreamEnabled
        {
            get => StreamEnabled.IsChecked ?? false;
            set => StreamEnabled.IsChecked = value;
        }

        private void TestConnection_Click(object sender, RoutedEventArgs e)
        {
            // The checks run in order and stop at the first failure, so an enabled server with no
            // club name reports the club name even if the date is also blank.
            if (!IsLTServerEnabled)
            {
                LTStatusText.Text = "Status: Live Timing Server not enabled";
                LTStatusText.Foreground = Brushes.Red;
                return;
            }

            if (string.IsNullOrWhiteSpace(ClubName))
            {
                LTStatusText.Text = "Status: Enter a Club Name";
                LTStatusText.Foreground = Brushes.Red;
                return;
            }

            if (string.IsNullOrWhiteSpace(EventDate))
            {
                LTStatusText.Text = "Status: Enter an Event Date";
                LTStatusText.Foreground = Brushes.Red;
                return;
            }

            LTStatusText.Text = "Status: Testing connection...";
            LTStatusText.Foreground = Brushes.DarkGreen;
        }

        private void EraseTimeslips_Click(object sender, RoutedEventArgs e)
        {
            if (!IsLTServerEnabled)
            {
                LTStatusText.Text = "Status: Live Timing Server not enabled";
                LTStatusText.Foreground = Brushes.Red;
                return;
            }

            // The status changes only when the user answers Yes; No leaves the previous status
            // text in place.
            var result = MessageBox.Show(
                "Attempting to erase all timeslips from Live Timing\n\nDo you wish to continue?",
                "Erase all timeslips",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            if (result == MessageBoxResult.Yes)
            {
                LTStatusText.Text = "Status: Erase request sent...";
                LTStatusText.Foreground = Brushes.DarkGreen;
            }
        }

        private void TestStream_Click(object sender, RoutedEventArgs e)
        {
            if (!IsStreamEnabled)
            {
                StreamStatusText.Text = "Status: Stream not enabled";
                StreamStatusText.Foreground = Brushes.Red;
                return;
            }

            // Validate IP
            if (!IPAddress.TryParse(StreamIp, out _))
            {
                StreamStatusText.Text = "Status: Enter a valid IPv4 address";
                StreamStatusText.Foreground = Brushes.Red;
                return;
            }

            // Validate port
            if (!int.TryParse(StreamPort, out int port) || port < 10000 || port > 65535)
            {
                // The bounds are inclusive: "10000" and "65535" pass, while "9999", "70000" or
                // non-numeric text end here.
                StreamStatusText.Text = "Status: Port must be 10000-65535";
                StreamStatusText.Foreground = Brushes.Red;
                return;
            }

            // This echoes the typed text rather than the parsed number, so "012000" passes as
            // 12000 but is shown as typed.
            StreamStatusText.Text = $"Status: Attempting connection to {StreamIp} port {StreamPort}...";
            StreamStatusText.Foreground = Brushes.DarkGreen;
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult on a window shown with ShowDialog also closes it, so no
            // explicit Close is needed.
            DialogResult = true;
        }
    }
}
