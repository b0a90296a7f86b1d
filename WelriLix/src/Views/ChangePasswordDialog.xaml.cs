/*
 * Checks a password change inside the dialog, then hands the current and new passwords to the data
 * service, which decides whether the current one matches. Each click clears the old error and runs
 * the checks in a fixed order, stopping at the first failure while the dialog stays open. The
 * forced flag changes only the header and subtext, not the rules.
 */
using System.Windows;
using WelriLix.Data;

namespace WelriLix.Views;

/// <summary>
/// Lets a user change (or — when forced — first-set) their own login password.
/// Requires the current one; enforces a minimum length. Sets DialogResult true on success.
/// </summary>
public partial class ChangePasswordDialog : Window
{
    private readonly IDataService _db;
    private readonly UserEntity _user;
    private const int MinPasswordLength = 6;

    public ChangePasswordDialog(IDataService db, UserEntity user, bool forced)
    {
        _db = db;
        _user = user;
        InitializeComponent();

        HeaderText.Text = forced ? "Set a new password" : "Change Password";
        SubText.Text = forced
            ? $"You must set a new password before continuing — {user.Username}."
            : $"Update the password for {user.Username}.";

        Loaded += (_, _) => CurrentBox.Focus();
    }

    /// <summary>
    /// The local checks run first, so the data service is called only with a well-formed change; a
    /// 5-character new password, for example, stops at the length check.
    /// </summary>
    private void Change_Click(object sender, RoutedEventArgs e)
    {
        ErrorText.Text = string.Empty;
        var current = CurrentBox.Password;
        var newPw = NewBox.Password;
        var confirm = ConfirmBox.Password;

        if (string.IsNullOrEmpty(current))
        {
            ErrorText.Text = "Enter your current password.";
            return;
        }
        if (newPw.Length < MinPasswordLength)
        {
            ErrorText.Text = $"New password must be at least {MinPasswordLength} characters.";
            return;
        }
        if (newPw != confirm)
        {
            ErrorText.Text = "New password and confirmation don't match.";
            return;
        }
        if (newPw == current)
        {
            ErrorText.Text = "New password must be different from the current one.";
            return;
        }

        // A false result is shown as a wrong current password, and only the current box is
        // cleared, so the new entries stay typed.
        if (!_db.ChangeOwnPassword(_user.Id, current, newPw))
        {
            ErrorText.Text = "Current password didn't match. Try again.";
            CurrentBox.Clear();
            CurrentBox.Focus();
            return;
        }

        // Setting DialogResult closes the modal dialog and returns true to the caller.
        DialogResult = true;
    }
}
