using System.Windows.Controls;

namespace WelriLix.Views;

/// <summary>
/// System Settings view.
/// </summary>
public partial class SystemSettingsView : UserControl
{
    /// <summary>
    /// Only loads the XAML; this view has no code-behind logic.
    /// </summary>
    public SystemSettingsView()
    {
        InitializeComponent();
    }
}
