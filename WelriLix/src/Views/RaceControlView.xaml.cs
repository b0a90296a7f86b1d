using System.Windows;
using System.Windows.Controls;
using WelriLix.ViewModels;

namespace WelriLix.Views;

public partial class RaceControlView : UserControl
{
    public RaceControlView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Dial-in bindings can still lose the last keystroke on fast focus
    /// transitions, so force the source push on focus loss before firing
    /// the dial-in save — otherwise Set reads a stale ViewModel value and bails.
    /// </summary>
    private void DialIn_LostFocus(object sender, RoutedEventArgs e)
    {
        if (sender is TextBox tb)
            tb.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();

        // Focus loss only triggers the save when the command currently allows it.
        if (DataContext is RaceControlViewModel vm && vm.SetDialInsCommand.CanExecute(null))
            vm.SetDialInsCommand.Execute(null);
    }

    /// <summary>
    /// Pushes the typed lane search to the ViewModel and resolves it for the
    /// lane named in the box's Tag.
    /// </summary>
    private void LaneSearch_LostFocus(object sender, RoutedEventArgs e)
    {
        if (sender is not TextBox tb)
            return;

        // The typed text must reach the ViewModel before the lane is resolved.
        tb.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();

        // Nothing is resolved unless the box's Tag holds a lane string.
        if (DataContext is RaceControlViewModel vm && tb.Tag is string lane)
            vm.ResolveLaneByNumber(lane);
    }
}
