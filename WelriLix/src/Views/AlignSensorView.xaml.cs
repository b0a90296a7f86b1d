using System.Windows.Controls;

namespace WelriLix.Views;

/// <summary>
/// RAM-faithful "Align Sensor" module — lays the ID reader's physical track sensor(s) out across the
/// stage so the operator sees where the front (and rear, on a 2-sensor setup) is relative to the
/// starting line. Bound to the same <see cref="ViewModels.MainViewModel"/> singleton as the rest of
/// the app via the DataTemplate lookup in MainWindow.xaml.
/// </summary>
public partial class AlignSensorView : UserControl
{
    /// <summary>
    /// The code-behind only loads the XAML. Layout and data come from bindings.
    /// </summary>
    public AlignSensorView()
    {
        InitializeComponent();
    }
}
