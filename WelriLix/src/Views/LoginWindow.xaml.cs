/*
 * Signs a user in against the data service. A throttle built for five failures blocks attempts
 * while it reports a lockout. On success the matched user is stored in AuthenticatedUser and
 * DialogResult is set to true, which closes the modal window.
 */
using System.Windows;
using WelriLix.Data;
using WelriLix.Helpers;

namespace WelriLix.Views
{
    public partial class LoginWindow : Window
    {
        private readonly IDataService _db;
        private readonly LoginThrottle _throttle = new(maxFailures: 5);

        /// <summary>The signed-in user with their bound elevation. Null if cancelled.</summary>
        public UserEntity? AuthenticatedUser { get; private set; }

        public LoginWindow(IDataService db)
        {
            _db = db;
            InitializeComponent();
            Loaded += (_, _) => UsernameBox.Focus();
        }

        private void SignIn_Click(object sender, RoutedEventArgs e)
        {
            ErrorText.Text = string.Empty;

            // The lockout is checked before the fields are read, so a locked-out user sees the
            // wait time even with empty fields.
            int locked = _throttle.LockedSecondsRemaining(System.DateTime.Now);
            if (locked > 0)
            {
                ErrorText.Text = $"Too many failed attempts. Try again in {locked}s.";
                return;
            }

            string username = UsernameBox.Text.Trim();
            string password = PasswordBox.Password;

            if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
            {
                ErrorText.Text = "Enter your username and password.";
                return;
            }

            var user = _db.Authenticate(username, password);
            if (user == null)
            {
                int attemptsLeft = _throttle.RecordFailure(System.DateTime.Now);
                // RecordFailure returns the attempts remaining; zero means this failure started
                // the lockout.
                ErrorText.Text = attemptsLeft == 0
                    ? "Too many failed attempts. Sign-in is locked for 30 seconds."
                    : $"Sign-in failed. {attemptsLeft} attempt(s) left before a temporary lockout.";
                PasswordBox.Clear();
                PasswordBox.Focus();
                return;
            }

            _throttle.RecordSuccess();
            AuthenticatedUser = user;
            DialogResult = true;
        }
    }
}
