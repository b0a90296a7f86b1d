/*
 * Standings view code-behind that only loads its XAML markup.
 */
using System.Windows.Controls;

namespace WelriLix.Views;

public partial class StandingsView : UserControl
{
    public StandingsView() => InitializeComponent();
}
