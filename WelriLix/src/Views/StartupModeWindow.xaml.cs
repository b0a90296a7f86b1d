using System;
using System.Windows;

namespace WelriLix.Views;

/// <summary>
/// Mode-selection dialog shown before the main window.
/// Master = the standalone single-machine session;
/// Client = join a master.
/// </summary>
public partial class StartupModeWindow : Window
{
    public bool IsClientMode { get; private set; }
    public bool IsQuickStartMode { get; private set; }
    public string MasterHost { get; private set; } = string.Empty;
    /// <summary>
    /// 9751 is the default port and also the fallback when the typed port is invalid.
    /// </summary>
    public int MasterPort { get; private set; } = 9751;
    /// <summary>
    /// An unchecked or indeterminate (null) checkbox both count as not remembering.
    /// </summary>
    public bool Remember => RememberCheck.IsChecked == true;

    public StartupModeWindow()
    {
        InitializeComponent();
    }

    private void OnMasterClick(object sender, RoutedEventArgs e)
    {
        // Each choice sets both flags, so only the picked mode is reported.
        IsClientMode = false;
        IsQuickStartMode = false;
        DialogResult = true;
        Close();
    }

    private void OnQuickStartClick(object sender, RoutedEventArgs e)
    {
        IsClientMode = false;
        IsQuickStartMode = true;
        DialogResult = true;
        Close();
    }

    private void OnClientClick(object sender, RoutedEventArgs e)
    {
        // Show the inline host/port entry rather than commit on this click.
        ClientPanel.Visibility = Visibility.Visible;
        HostBox.Focus();
    }

    private void OnConnectClick(object sender, RoutedEventArgs e)
    {
        // Trimming makes whitespace-only input fail the empty check.
        var host = HostBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(host))
        {
            ClientError.Text = "Enter the master PC's host name or IP address.";
            ClientError.Visibility = Visibility.Visible;
            return;
        }
        // Mode and host are set only after the host passes the check, so a rejected attempt leaves
        // the earlier values.
        IsClientMode = true;
        IsQuickStartMode = false;
        MasterHost = host;
        // A non-numeric or out-of-range port falls back to the default
        // rather than blocking the connect.
        MasterPort = int.TryParse(PortBox.Text.Trim(), out var port) && port > 0 && port < 65536 ? port : 9751;
        DialogResult = true;
        Close();
    }
}
