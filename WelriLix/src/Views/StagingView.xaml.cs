/*
 * Staging view code-behind that only loads its XAML markup.
 */
using System.Windows.Controls;

namespace WelriLix.Views;

public partial class StagingView : UserControl
{
    public StagingView() => InitializeComponent();
}
