using System.Windows.Controls;

namespace WelriLix.Views;

/// <summary>
/// RAM-faithful "Class / Driver" module — the DE-style select + row-fill dialog. Three combos stacked
/// Class / Driver / SubClass; non-editable Class combo drives the Driver combo via MainViewModel watchers.
/// </summary>
public partial class ClassDriverView : UserControl
{
    /// <summary>
    /// Only loads the XAML. Combo wiring comes from bindings.
    /// </summary>
    public ClassDriverView()
    {
        InitializeComponent();
    }
}
