/*
 * Opens at most one scoreboard preview window from the panel's view model; a later click brings
 * the open one forward instead.
 */
using System.Windows.Controls;

namespace WelriLix.Views;

/// <summary>Scoreboard-control panel; opens a single preview window at a time.</summary>
public partial class ScoreboardControlView : UserControl
{
    private ScoreboardPreviewWindow? _preview;

    public ScoreboardControlView() => InitializeComponent();

    private void OpenPreview_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (DataContext is not ViewModels.ScoreboardControlViewModel vm) return;
        if (_preview != null)
        {
            _preview.Activate();
            return;
        }
        _preview = new ScoreboardPreviewWindow(vm.Main);
        // Clearing the field when the window closes lets the next click open a fresh preview.
        _preview.Closed += (_, _) => _preview = null;
        _preview.Show();
    }
}
