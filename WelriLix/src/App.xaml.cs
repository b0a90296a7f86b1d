using System.Windows;
using WelriLix.Branding;
using WelriLix.Data;
using WelriLix.Helpers;
using WelriLix.Services;
using WelriLix.Services.Licensing;
using WelriLix.ViewModels;
using WelriLix.Views;

namespace WelriLix;

/// <summary>
/// The start: choose the mode, open the data, pass the licence gate, splash, sign in, then the
/// main window. A logout closes the main window and signs in again over the same view model.
/// </summary>
public partial class App : Application
{
    private IDataService? _db;
    private MainViewModel? _vm;
    private LicenseAutoActivator? _autoActivator;
    private bool _quickStart;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        AppLogger.Initialize();

        var dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), BrandInfo.DataFolderName);
        var cfg = ClientConfig.Load();
        // A fresh config (as Reset Mode saves it) remembers no mode.
        if (!cfg.IsClientMode && !cfg.QuickStartMode && string.IsNullOrEmpty(cfg.DataPath))
        {
            var mode = new StartupModeWindow();
            // Cancelling the mode window ends the app before any data service is opened.
            if (mode.ShowDialog() != true) { Shutdown(); return; }
            cfg.IsClientMode = mode.IsClientMode;
            cfg.QuickStartMode = mode.IsQuickStartMode;
            cfg.MasterHost = mode.MasterHost;
            cfg.MasterPort = mode.MasterPort;
            cfg.DataPath = mode.IsClientMode ? string.Empty : dataDir;
            // Without Remember the choice lasts for this run only; the saved config still has no
            // mode, so the next start asks again.
            if (mode.Remember) cfg.Save();
        }
        // Quick start applies only to a local data folder; a client config with the flag set still
        // signs in through the login window.
        _quickStart = cfg.QuickStartMode && !cfg.IsClientMode;

        if (cfg.IsClientMode)
        {
            _db = new RemoteDataService(cfg.MasterHost, cfg.MasterPort);
        }
        else
        {
            Directory.CreateDirectory(dataDir);
            var local = new DatabaseService(dataDir);
            local.Initialize();
            _db = local;
        }

        // A client reads everything through its master, the licence gate first; an unreachable
        // master ends the start.
        try
        {
            if (!LicenseStartup.Ensure(_db)) { Shutdown(); return; }
            // The gate can let the app start unlicensed. In that case the activator keeps watching
            // until it is disposed in Exit.
            if (!AppLicense.Create(_db).Current().IsValid)
            {
                _autoActivator = new LicenseAutoActivator(_db, () => AppLogger.Info("License", "License approved and applied while running."));
                _autoActivator.Start();
            }

            new SplashWindow().ShowDialog();

            _vm = new MainViewModel(new FileService(dataDir), _db) { IsClientMode = cfg.IsClientMode };
            // The theme comes from stored configuration before sign-in, so the login window
            // already uses it.
            ThemeManager.ApplyTheme(_db.LoadConfiguration().DarkMode);

            if (!SignIn()) { Exit(); return; }
            ShowMainWindow();
        }
        catch (RemoteDataException ex)
        {
            AppLogger.Error("Startup", $"Master {cfg.MasterHost}:{cfg.MasterPort} unreachable", ex);
            MessageBox.Show($"The master PC at {cfg.MasterHost}:{cfg.MasterPort} couldn't be reached.\n\n{ex.Message}",
                BrandInfo.AppName, MessageBoxButton.OK, MessageBoxImage.Error);
            Exit();
        }
    }

    private bool SignIn()
    {
        if (_quickStart && QuickStartSession.Create(_db!) is { } quickUser)
        {
            _vm!.IsQuickStartMode = true;
            _vm.IsAutoSignedIn = true;
            _vm.SetCurrentUser(quickUser);
            return true;
        }

        var login = new LoginWindow(_db!);
        if (login.ShowDialog() != true || login.AuthenticatedUser is not { } user) return false;
        // Cancelling a forced password change counts as a failed sign-in.
        if (user.MustChangePassword && new ChangePasswordDialog(_db!, user, forced: true).ShowDialog() != true) return false;
        _vm!.SetCurrentUser(user);
        return true;
    }

    private void ShowMainWindow()
    {
        var window = new MainWindow(_vm!, _db!);
        MainWindow = window;
        // The Closed handler decides between signing in again and shutting down.
        window.Closed += OnMainWindowClosed;
        window.Show();
    }

    private void OnMainWindowClosed(object? sender, EventArgs e)
    {
        if (_vm!.LogoutRequested)
        {
            _vm.LogoutRequested = false;
            // A logout reuses the same view model and data service. Only a failed sign-in here
            // tears them down.
            if (SignIn()) { ShowMainWindow(); return; }
            _vm.CloseAllWindows();
            (_db as IDisposable)?.Dispose();
        }
        Exit();
    }

    private void Exit()
    {
        // _vm is still null when the master is unreachable before the view model is built.
        _vm?.Dispose();
        _autoActivator?.Dispose();
        Shutdown();
    }
}
