using System.Windows;
using WelriLix.ViewModels;

namespace WelriLix.Views;

/// <summary>
/// Scoreboard preview window; its view model is detached when the window closes.
/// </summary>
public partial class ScoreboardPreviewWindow : Window
{
    private readonly ScoreboardPreviewViewModel _vm;

    public ScoreboardPreviewWindow(ViewModels.MainViewModel main)
    {
        InitializeComponent();
        _vm = new ScoreboardPreviewViewModel(main);
        DataContext = _vm;
        // Detach runs once, when this window closes, so the view model's lifetime matches the
        // window's.
        Closed += (_, _) => _vm.Detach();
    }
}
