using System.Windows;
using System.Windows.Controls;

namespace WelriLix.Views;

/// <summary>
/// RAM-faithful "Driver Registration" module. It carries the Run-tab personalize fields
/// (Number / First / Last / Nick / Comment + barcode).
/// </summary>
public partial class DriverRegistrationView : UserControl
{
    /// <summary>
    /// Only loads the XAML. Fields are bound.
    /// </summary>
    public DriverRegistrationView()
    {
        InitializeComponent();
    }
}
