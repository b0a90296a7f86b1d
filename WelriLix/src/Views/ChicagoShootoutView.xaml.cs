using System.Windows.Controls;

namespace WelriLix.Views;

/// <summary>
/// RAM-faithful "Chicago Shootout" module — the timer that eliminates the slowest drivers
/// until a winner remains. Bound to the same <see cref="ViewModels.MainViewModel"/> singleton
/// as the other modules.
/// </summary>
public partial class ChicagoShootoutView : UserControl
{
    /// <summary>
    /// Only loads the XAML. Elimination logic sits elsewhere.
    /// </summary>
    public ChicagoShootoutView()
    {
        InitializeComponent();
    }
}
