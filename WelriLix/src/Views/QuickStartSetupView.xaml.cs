/*
 * PasswordBox has no bindable password, so the two PIN boxes are copied into the
 * QuickStartViewModel on each change and again just before start. Both boxes are cleared each time
 * the control becomes visible, and after a start that leaves no setup error.
 */
using System.Windows;
using System.Windows.Controls;
using WelriLix.ViewModels;

namespace WelriLix.Views;

/// <summary>
/// PIN is WPF <see cref="PasswordBox"/> — no WPF binding exists; ViewModel
/// is fed from code-behind on input/start.
/// </summary>
public partial class QuickStartSetupView : UserControl
{
    public QuickStartSetupView()
    {
        InitializeComponent();
        IsVisibleChanged += (_, e) =>
        {
            if (e.NewValue is bool visible && visible)
            {
                ClearPinBoxes();
            }
        };
    }

    private QuickStartViewModel? Vm => DataContext as QuickStartViewModel;

    private void OnPinChanged(object sender, RoutedEventArgs e)
    {
        var vm = Vm;
        if (vm is null)
            return;

        vm.AdminPin = PinBox.Password;
        vm.AdminPinConfirm = PinConfirmBox.Password;
    }

    private void OnStartClick(object sender, RoutedEventArgs e)
    {
        var vm = Vm;
        if (vm is null)
            return;

        // Both boxes are re-read right before the command runs, so it sees the latest text.
        vm.AdminPin = PinBox.Password;
        vm.AdminPinConfirm = PinConfirmBox.Password;
        vm.StartEventCommand.Execute(null);
        // After a setup error the typed PINs stay, so the user can correct them.
        if (string.IsNullOrEmpty(vm.SetupError))
        {
            ClearPinBoxes();
        }
    }

    private void ClearPinBoxes()
    {
        PinBox.Clear();
        PinConfirmBox.Clear();
    }
}
