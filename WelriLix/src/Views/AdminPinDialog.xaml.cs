using System.Windows;
using WelriLix.Helpers;
using WelriLix.Services;

namespace WelriLix.Views;

/// <summary>
/// Modal PIN prompt for unlocking Advanced Mode in QuickStart. The entered PIN is only verified
/// against the stored hash. Closes after <see cref="MaxAttempts"/> wrong entries
/// (the caller keeps advanced mode off).
/// </summary>
public partial class AdminPinDialog : Window
{
    private const int MaxAttempts = 5;

    private readonly string _storedHash;
    private int _attempts;

    public AdminPinDialog(string storedHash)
    {
        InitializeComponent();
        _storedHash = storedHash;
        Loaded += (_, _) => PinBox.Focus();
    }

    private void OnPinChanged(object sender, RoutedEventArgs e)
    {
        // Hide any prior error once the user starts a new entry.
        ErrorText.Visibility = Visibility.Collapsed;
    }

    private void OnUnlockClick(object sender, RoutedEventArgs e)
    {
        // An empty PIN is still verified and counts as a wrong entry if it fails. Success closes
        // with true.
        if (PasswordHasher.Verify(PinBox.Password, _storedHash))
        {
            DialogResult = true;
            Close();
            return;
        }

        _attempts++;
        // The box is cleared after every wrong entry, so each try starts empty.
        PinBox.Clear();

        // The fifth wrong entry closes with false. The count belongs to this dialog instance only.
        if (_attempts >= MaxAttempts)
        {
            AppLogger.Warning("QuickStart", $"Advanced Mode PIN failed {MaxAttempts} times — dialog closed");
            MessageBox.Show(this,
                "Too many incorrect PIN entries.\n\nAsk your administrator for the QuickStart admin PIN.",
                "Advanced Mode", MessageBoxButton.OK, MessageBoxImage.Warning);
            DialogResult = false;
            Close();
            return;
        }

        // For example, after 4 wrong entries this shows "1 attempt left" and after 2 it shows "3
        // attempts left".
        ErrorText.Text = $"That PIN isn't right. {MaxAttempts - _attempts} attempt{(MaxAttempts - _attempts == 1 ? "" : "s")} left.";
        ErrorText.Visibility = Visibility.Visible;
        PinBox.Focus();
    }

    private void OnCancelClick(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
