/*
 * Code-behind that only loads the control's layout from its XAML.
 */
using System.Windows.Controls;

namespace WelriLix.Views;

public partial class PrinterSetupView : UserControl
{
    public PrinterSetupView()
    {
        InitializeComponent();
    }
}
