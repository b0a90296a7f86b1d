using System.Windows.Controls;

namespace WelriLix.Views;

/// <summary>
/// RAM-faithful "Announcer" module — the deck's center comm panel: cadence bar (meters defaults,
/// then seconds once running) → announcement text box → CLEAR/SPEAK, plus three 160×30 pre-loaded
/// phrase buttons (Reload Batteries / Lane Assignments / Session Reset). Bound to the same
/// <see cref="ViewModels.MainViewModel"/> singleton as the other modules.
/// </summary>
public partial class AnnouncerView : UserControl
{
    /// <summary>
    /// Nothing beyond loading the XAML happens here. The panel's behavior lives in the bound view
    /// model.
    /// </summary>
    public AnnouncerView()
    {
        InitializeComponent();
    }
}
