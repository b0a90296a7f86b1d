using System.Windows;
using System.Windows.Input;
using WelriLix.Branding;
using WelriLix.Data;
using WelriLix.Helpers;
using WelriLix.ViewModels;

namespace WelriLix;

/// <summary>Main window. RAM design mockup: slim mode sidebar + full-width event view + status bar.</summary>
public partial class MainWindow : Window
{
    private readonly MainViewModel _vm;
    private readonly IDataService _dbService;
    private PreProcessInputEventHandler? _inputHook;

    public MainWindow(MainViewModel vm, IDataService dbService)
    {
        InitializeComponent();
        _vm = vm;
        _dbService = dbService;
        DataContext = _vm;
        Title = $"{BrandInfo.AppName} — {MainViewModel.SoftwareRevision}";
        Icon = AppIconGenerator.CreateIcon(256);

        // Data loading, the idle timer and the input hook start only once the window has loaded,
        // not in the constructor.
        Loaded += (_, _) =>
        {
            _vm.LoadData();
            _vm.StartIdleTimer();
            // Any mouse, keyboard or stylus input anywhere in the app counts as activity, before a
            // control handles it.
            _inputHook = (_, _) => _vm.RegisterUserActivity();
            InputManager.Current.PreProcessInput += _inputHook;
        };

        Closed += (_, _) =>
        {
            // InputManager.Current lives as long as the app, so the handler is removed here or it
            // would keep calling into the view model after close.
            if (_inputHook is not null)
            {
                InputManager.Current.PreProcessInput -= _inputHook;
                _inputHook = null;
            }

            // Lets go of the cached screen view, so the next main window can show it.
            MainContent.Content = null;

            // A logout-driven close leaves the windows and the data service alone.
            if (!_vm.LogoutRequested)
            {
                _vm.CloseAllWindows();
                (_dbService as IDisposable)?.Dispose();
            }
        };
    }
}

/// <summary>Converter used to highlight the active LEFT-RAIL button. Returns true when the bound Tag string equals the converter parameter.</summary>
public class StringMatchConverter : System.Windows.Data.IValueConverter
{
    public static readonly StringMatchConverter Instance = new();

    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        // A null or non-string Tag or parameter gives false instead of throwing.
        return value is string s && parameter is string p && s == p;
    }

    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        => System.Windows.Data.Binding.DoNothing;
}
