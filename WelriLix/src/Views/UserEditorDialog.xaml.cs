using System;
using System.Windows;
using WelriLix.Data;

namespace WelriLix.Views;

/// <summary>
/// Add/edit a user account. The existing user is null for a new user;
/// for an edit, the password fields are optional — leave them blank to keep
/// the current password, fill them to reset it.
/// </summary>
public partial class UserEditorDialog : Window
{
    private readonly IDataService _db;
    private readonly UserEntity? _existing;
    private const int MinPasswordLength = 6;

    public UserEditorDialog(IDataService db, UserEntity? existing)
    {
        _db = db;
        _existing = existing;
        InitializeComponent();
        // Init waits for Loaded so the role list and Focus calls apply once the controls are
        // shown.
        Loaded += (_, _) => Init();
    }

    private void Init()
    {
        RoleCombo.ItemsSource = _db.GetRoles();

        if (_existing == null)
        {
            HeaderText.Text = "Add User";
            ForceChangeBox.IsChecked = true; // admin-set passwords should be changed at first login
            RoleCombo.SelectedIndex = 0;     // first role by default
            UsernameBox.Focus();
            return;
        }

        HeaderText.Text = $"Edit User — {_existing.Username}";
        UsernameBox.Text = _existing.Username;
        UsernameBox.IsEnabled = !_existing.IsBuiltIn;
        DisplayNameBox.Text = _existing.DisplayName;
        IsActiveBox.IsChecked = _existing.IsActive;
        IsActiveBox.IsEnabled = !_existing.IsBuiltIn; // built-in admin can't be deactivated
        ForceChangeBox.IsChecked = _existing.MustChangePassword;

        // Select existing role.
        foreach (var item in RoleCombo.Items)
        {
            // With no match the combo stays empty, and Save refuses until a role is picked.
            if (item is RoleEntity role && role.Id == _existing.RoleId)
            {
                RoleCombo.SelectedItem = role;
                break;
            }
        }
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // Cleared so each attempt shows only its own error.
        ErrorText.Text = string.Empty;

        var username = UsernameBox.Text.Trim();
        var displayName = DisplayNameBox.Text.Trim();
        // The password is not trimmed, so leading and trailing spaces count toward its length.
        var password = PasswordBox.Password;
        var isActive = IsActiveBox.IsChecked == true;
        var mustChange = ForceChangeBox.IsChecked == true;
        var role = RoleCombo.SelectedItem as RoleEntity;

        // The role is checked before branching, so both add and edit need a selection.
        if (role == null)
        {
            ErrorText.Text = "Pick a role.";
            return;
        }

        if (_existing == null)
        {
            if (string.IsNullOrWhiteSpace(username))
            {
                ErrorText.Text = "Username is required.";
                return;
            }
            // The minimum is six characters: "abcde" fails and "abcdef" passes.
            if (password.Length < MinPasswordLength)
            {
                ErrorText.Text = $"Password must be at least {MinPasswordLength} characters.";
                return;
            }
            // Checking here reports a duplicate before CreateUser is called.
            if (_db.GetUserByUsername(username) != null)
            {
                ErrorText.Text = "A user with that username already exists.";
                return;
            }
            _db.CreateUser(username, displayName, password, role.Id, mustChange);
        }
        else
        {
            // The password checks come before any save, so a refused edit leaves the user as it
            // was. A blank password keeps the current one; the force-change flag is written only
            // through ResetUserPassword.
            if (!string.IsNullOrEmpty(password))
            {
                if (password.Length < MinPasswordLength)
                {
                    ErrorText.Text = $"Password must be at least {MinPasswordLength} characters.";
                    return;
                }
            }
            else if (mustChange != _existing.MustChangePassword)
            {
                // The force-change flag is only saved together with a new password.
                ErrorText.Text = "To change the 'force change' flag, also set a new password.";
                return;
            }

            try
            {
                _db.UpdateUser(_existing.Id, displayName, role.Id, isActive);
            }
            catch (InvalidOperationException ex)
            {
                // UpdateUser's message is shown as is, and no password change is attempted.
                ErrorText.Text = ex.Message;
                return;
            }

            if (!string.IsNullOrEmpty(password))
                _db.ResetUserPassword(_existing.Id, password, mustChange);
        }

        // This is reached only when every step succeeded, and setting DialogResult closes the
        // dialog as a success.
        DialogResult = true;
    }
}
