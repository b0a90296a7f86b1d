/*
 * WPF view model behind the System Settings screen. It loads the application configuration through
 * Main.DataService into one working copy, lets bindings edit it through wrapper properties, and on
 * Save validates it, persists it and pushes it live to the scoreboard, race control, the
 * publishers and the Landavel client. It also runs the licensing About card, disqualification
 * reasons, users and role permissions, Landavel probing, import and reset, database creation,
 * backup and restore, sample data, the TCP server and the results-cloud settings. The host builds
 * it with a FileService, assigns Main, calls Initialize, then PostInitialize, then OnLoad.
 * Operations that touch the database file directly need Main.Database, which is null in client
 * mode, so they return early there.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;
using WelriLix.Data;
using WelriLix.Helpers;
using WelriLix.Models;
using WelriLix.Services;
using WelriLix.Services.Licensing;
using CalneRel;

namespace WelriLix.ViewModels;

/// <summary>
/// Many bound properties read and write straight into _config, so any code that replaces or mutates
/// Config must raise PropertyChanged for those wrappers too, as OnLoad and ApplySelectedVenue do;
/// otherwise the controls keep showing stale values.
/// </summary>
public class SystemSettingsViewModel : ViewModelBase
{
    /// <summary>
    /// Supplies DataDirectory, which is used for sample photos and as the default folder for new
    /// databases, and is handed to the TCP server built in Initialize.
    /// </summary>
    private readonly FileService _fileService;
    /// <summary>
    /// Backing field for TcpServerRunning, which is also the CanExecute condition of
    /// StopTcpCommand.
    /// </summary>
    private bool _tcpServerRunning;
    /// <summary>
    /// Created only in Initialize; until then every start, stop and dispose call goes through the
    /// null-conditional operator and does nothing.
    /// </summary>
    private TcpServerService? _tcpServer;
    /// <summary>
    /// Set in Initialize; while it is null, the audit entries for saves, backups, restores and TCP
    /// starts are skipped without error.
    /// </summary>
    private AuditService? _auditService;

    /// <summary>
    /// Assigned from outside after construction. Nearly every command reads it when it runs, so a
    /// null Main makes them return early or show fallback text rather than throw.
    /// </summary>
    public MainViewModel? Main { get; set; }
    /// <summary>
    /// The single working copy of the configuration. OnLoad(true) replaces it with a freshly loaded
    /// one, edits pile up in it, and only OnSave writes it back.
    /// </summary>
    private AppConfiguration _config = new();
    /// <summary>The points scale, edited on the System Settings screen.</summary>
    private PointsScale _pointsScale = new();
    /// <summary>
    /// Backing field of StatusMessage, the one-line feedback that most commands overwrite,
    /// including the TCP server's log messages.
    /// </summary>
    private string _statusMessage = string.Empty;

    // Licensing status (About card).
    private string _licenseStatusText = "—";
    /// <summary>
    /// The About-card fields start as a dash and keep their last values until RefreshAbout
    /// reassigns them, including when a licensing exception leaves some of them untouched.
    /// </summary>
    private string _licenseCustomer = "—";
    private string _licenseEdition = "—";
    private string _licenseExpiry = "—";
    private string _licenseMachineId = "—";
    private string _trialText = string.Empty;
    /// <summary>
    /// True whenever no valid license with a payload is found, so the trial or registration text is
    /// shown.
    /// </summary>
    private bool _showTrial;
    /// <summary>
    /// Key text typed by the operator; OnApplyLicenseKey clears it only after a successful
    /// activation.
    /// </summary>
    private string _pendingLicenseKey = string.Empty;
    private string _licenseActionStatus = string.Empty;

    /// <summary>
    /// Rebuilt by RefreshPorts: the "- none -" placeholder first, then the ports found, then any
    /// saved ports that were not found.
    /// </summary>
    public ObservableCollection<string> AvailablePorts { get; } = new();
    /// <summary>
    /// Holds active reasons only. Rows added on screen have Id 0 until OnSaveDqReasons persists
    /// them and reloads the list.
    /// </summary>
    public ObservableCollection<DqReasonEntity> DqReasons { get; } = new();
    /// <summary>
    /// Current grid row; DeleteDqReasonCommand is enabled only while it is set.
    /// </summary>
    private DqReasonEntity? _selectedDqReason;
    /// <summary>
    /// Filled with active users only, so deactivated users do not appear in the list.
    /// </summary>
    public ObservableCollection<UserEntity> Users { get; } = new();
    public ObservableCollection<RoleEntity> Roles { get; } = new();
    /// <summary>
    /// One row per AllScreens entry for SelectedRole, with a tick for each screen the role may
    /// open.
    /// </summary>
    public ObservableCollection<RolePermissionItem> RolePermissionItems { get; } = new();
    private UserEntity? _selectedUser;
    /// <summary>
    /// Changing it through SelectedRole rebuilds RolePermissionItems.
    /// </summary>
    private RoleEntity? _selectedRole;

    // --- LANDAVEL Probe collections (for ComboBox dropdowns in the LANDAVEL API GroupBox) ---
    public ObservableCollection<LandavelRaceType> LandavelProbedRaceTypes { get; } = new();
    /// <summary>
    /// Each probed collection is cleared and refilled only after its probe succeeds, so a failed
    /// probe leaves the previous list in place.
    /// </summary>
    public ObservableCollection<LandavelVenue> LandavelProbedVenues        { get; } = new();
    public ObservableCollection<LandavelEventListItem> LandavelProbedEvents { get; } = new();
    public ObservableCollection<LandavelRaceClass> LandavelProbedClasses   { get; } = new();
    public ObservableCollection<LandavelEventEntryPublic> LandavelProbedEntries { get; } = new();

    /// <summary>
    /// These plain auto-properties raise no change notification, so values set from code after
    /// binding are not shown until the view reads them again.
    /// </summary>
    public string ClubName { get; set; } = string.Empty;
    public string EventDate { get; set; } = string.Empty;
    public string StreamIp { get; set; } = "0.0.0.0";
    public string StreamPort { get; set; } = "10000";
    public string ConfirmIp { get; set; } = "192.168.0.155";
    public string ConfirmPort { get; set; } = "41095";

    /// <summary>
    /// Builds every command. The CanExecute lambdas read Main and the selections at evaluation
    /// time, so the master-only and DataService-gated commands report false until Main has been
    /// assigned.
    /// </summary>
    public SystemSettingsViewModel(FileService fileService)
    {
        _fileService = fileService;
        LoadCommand                    = new RelayCommand(_ => OnLoad(true));
        SaveCommand                    = new RelayCommand(_ => OnSave());
        StartTcpCommand                = new RelayCommand(_ => OnStartTcp());
        // Stop can run only while the server is flagged as running.
        StopTcpCommand                 = new RelayCommand(_ => OnStopTcp(), _ => TcpServerRunning);
        RefreshPortsCommand            = new RelayCommand(_ => RefreshPorts());
        BrowseLogoCommand              = new RelayCommand(_ => OnBrowseLogo());
        BrowseVideoCommand             = new RelayCommand(_ => OnBrowseVideo());
        BrowseScoreboardOutFileCommand = new RelayCommand(_ => OnBrowseScoreboardOutFile());
        PracticeOfflineCommand         = new RelayCommand(_ => OnPracticeOffline());
        ToggleThemeCommand             = new RelayCommand(_ => OnToggleTheme());
        CreateDatabaseCommand          = new RelayCommand(_ => OnCreateDatabase());
        // Sample data, backup and restore are gated on Main.IsMasterOnlyAvailable; their handlers
        // still check Main.Database themselves.
        CreateSampleDataCommand        = new RelayCommand(_ => OnCreateSampleData(), _ => Main?.IsMasterOnlyAvailable ?? false);
        RemoveSampleDataCommand        = new RelayCommand(_ => OnRemoveSampleData(), _ => Main?.IsMasterOnlyAvailable ?? false);
        ResetModeCommand               = new RelayCommand(_ => OnResetMode());
        BackupDatabaseCommand          = new RelayCommand(_ => OnBackupDatabase(), _ => Main?.IsMasterOnlyAvailable ?? false);
        RestoreDatabaseCommand         = new RelayCommand(_ => OnRestoreDatabase(), _ => Main?.IsMasterOnlyAvailable ?? false);
        OpenLogCommand                 = new RelayCommand(_ => OnOpenLog());
        CopyMachineIdCommand           = new RelayCommand(_ => OnCopyMachineId());
        // The async lambda lets the UI thread wait on the cloud check without blocking;
        // OnCheckLicenseOnlineAsync catches its own exceptions and reports them through
        // LicenseActionStatus.
        CheckLicenseOnlineCommand      = new RelayCommand(async _ => await OnCheckLicenseOnlineAsync());
        ApplyLicenseKeyCommand         = new RelayCommand(_ => OnApplyLicenseKey());
        AddDqReasonCommand             = new RelayCommand(_ => OnAddDqReason());
        SaveDqReasonsCommand           = new RelayCommand(_ => OnSaveDqReasons(), _ => Main?.DataService != null);
        ApplyTrackRaceLengthToAllClassesCommand = new RelayCommand(_ => OnApplyTrackRaceLengthToAllClasses(), _ => Main?.DataService != null);
        // Delete needs both a data service and a selected reason; OnDeleteDqReason checks both
        // again before acting.
        DeleteDqReasonCommand          = new RelayCommand(_ => OnDeleteDqReason(), _ => Main?.DataService != null && SelectedDqReason != null);
        AddUserCommand                 = new RelayCommand(_ => OnAddUser(), _ => Main?.DataService != null);
        EditUserCommand                = new RelayCommand(_ => OnEditUser(), _ => Main?.DataService != null && SelectedUser != null);
        // Built-in users can never be deleted: this predicate disables the button and OnDeleteUser
        // also refuses with a message.
        DeleteUserCommand              = new RelayCommand(_ => OnDeleteUser(),
            _ => Main?.DataService != null && SelectedUser != null && !SelectedUser.IsBuiltIn);
        AddRoleCommand                 = new RelayCommand(_ => OnAddRole(), _ => Main?.DataService != null);
        SaveRolePermissionsCommand     = new RelayCommand(_ => OnSaveRolePermissions(), _ => Main?.DataService != null && SelectedRole != null);
        // Built-in roles are kept by the same double check as built-in users.
        DeleteRoleCommand              = new RelayCommand(_ => OnDeleteRole(),
            _ => Main?.DataService != null && SelectedRole != null && !SelectedRole.IsBuiltIn);
    }

    /// <summary>
    /// Must run before the TCP commands do anything, because it creates the server they use.
    /// </summary>
    public void Initialize(AuditService auditService)
    {
        _auditService = auditService;
        _tcpServer = new TcpServerService(_fileService);
        // The server may raise Log from a background thread, while StatusMessage is bound to the
        // UI, so the handler moves the update onto the dispatcher thread.
        _tcpServer.Log += msg =>
        {
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            // With no WPF application (dispatcher null) or when already on the UI thread, the
            // status is set directly.
            if (dispatcher is null || dispatcher.CheckAccess())
            {
                StatusMessage = msg;
                return;
            }
            // BeginInvoke queues the update and returns at once, so the server thread does not
            // wait for the UI.
            dispatcher.BeginInvoke(new Action(() => StatusMessage = msg));
        };
    }

    /// <summary>
    /// Runs after Main is set. It gives the TCP server the database on the master and subscribes to
    /// the two Main notifications this screen mirrors.
    /// </summary>
    public void PostInitialize()
    {
        // On a client Main.Database is null, so the server is left without a database.
        if (_tcpServer != null && Main?.Database != null)
            _tcpServer.Database = Main.Database;

        if (Main == null) return;

        // When race control connects or disconnects, the two port selectors are told to re-read
        // their values from Config.
        Main.RaceControl.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == "IsConnected")
            {
                OnPropertyChanged(nameof(DataCommPort));
                OnPropertyChanged(nameof(DataCommPort2));
            }
        };
        // Keeps the Practice Offline button text in step when offline mode is switched from
        // elsewhere in the app.
        Main.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == "OfflineMode")
                OnPropertyChanged(nameof(PracticeOfflineLabel));
        };
    }

    /// <summary>
    /// Setting Config raises a change only for Config itself; the wrapper properties that read
    /// _config are raised separately in OnLoad.
    /// </summary>
    public AppConfiguration Config
    {
        get => _config;
        set => SetProperty(ref _config, value);
    }

    /// <summary>
    /// Shows the real path when a database is open; otherwise the text says whether this PC is a
    /// client, where the database lives on the master, or whether it is not yet initialized.
    /// </summary>
    public string DatabasePath =>
        Main?.Database?.DatabasePath
        ?? ((Main?.IsClientMode ?? false) ? "(on the master PC)" : "(not initialized)");

    public string DataDirectory => _fileService.DataDirectory;
    public string AppProduct => "WelriLix";
    /// <summary>
    /// Reads the revision text exposed by MainViewModel.
    /// </summary>
    public string SoftwareVersion => MainViewModel.SoftwareRevision;

    public string LicenseStatusText => _licenseStatusText;
    public string LicenseCustomer => _licenseCustomer;
    public string LicenseEdition => _licenseEdition;
    public string LicenseExpiry => _licenseExpiry;
    public string LicenseMachineId => _licenseMachineId;
    public string TrialText => _trialText;
    public bool ShowTrial => _showTrial;

    /// <summary>
    /// Rebuilds the About card from the current license: it creates an AppLicense from DataService,
    /// reads its status and fills the fields, then raises all seven card properties. When
    /// DataService is null it returns before touching anything.
    /// </summary>
    public void RefreshAbout()
    {
        var data = Main?.DataService;
        if (data == null) return;

        try
        {
            // The machine ID is taken from the license object whatever state the license is in, so
            // the operator can always copy it.
            var license = AppLicense.Create(data);
            var status = license.Current();
            _licenseMachineId = license.MachineId;

            // Only a valid status that also carries a payload counts as licensed; a valid status
            // with no payload falls to the trial branch.
            if (status.IsValid && status.Payload is { } payload)
            {
                _licenseStatusText = "Licensed";
                _licenseCustomer = string.IsNullOrWhiteSpace(payload.Customer) ? "—" : payload.Customer;
                _licenseEdition = string.IsNullOrWhiteSpace(payload.Edition) ? "—" : payload.Edition;
                // A missing expiry means the license never expires, shown as "Perpetual";
                // otherwise only the date part is shown.
                _licenseExpiry = payload.ExpiresUtc?.ToString("yyyy-MM-dd") ?? "Perpetual";
                _showTrial = false;
                _trialText = string.Empty;
            }
            else
            {
                // The chained assignment resets customer, edition and expiry to the dash in one
                // statement.
                _licenseCustomer = _licenseEdition = _licenseExpiry = "—";
                _showTrial = true;
                // The grace result supplies Expired, Registered and DaysRemaining for the trial
                // texts below.
                var grace = new LicenseRegistrationService(data, license).StampAndGetGrace();
                // NotConfigured is checked before the grace period, so it wins even when a grace
                // result is available.
                if (status.State == LicenseState.NotConfigured)
                {
                    _licenseStatusText = "Not configured in this build";
                    _trialText = "Licensing isn't configured in this build — contact VelbeTia.";
                }
                else if (grace.Expired)
                {
                    _licenseStatusText = "Trial expired — not licensed";
                    _trialText = grace.Registered
                        ? "Registered — awaiting approval from VelbeTia."
                        : "Not registered.";
                }
                else
                {
                    // For example, DaysRemaining 5 gives "Trial — 5 day(s) left".
                    _licenseStatusText = $"Trial — {grace.DaysRemaining} day(s) left";
                    _trialText = grace.Registered
                        ? $"Registered — awaiting approval. {grace.DaysRemaining} day(s) left in the trial."
                        : $"Not registered. {grace.DaysRemaining} day(s) left in the trial.";
                }
            }
        }
        catch (Exception ex)
        {
            // On any licensing exception the card shows "Unavailable" with the exception text;
            // customer, edition, expiry and machine ID keep whatever they held before.
            _licenseStatusText = "Unavailable";
            _trialText = ex.Message;
        }

        // These notifications run after the try/catch, so the card refreshes on both the success
        // and the failure path.
        OnPropertyChanged(nameof(LicenseStatusText));
        OnPropertyChanged(nameof(LicenseCustomer));
        OnPropertyChanged(nameof(LicenseEdition));
        OnPropertyChanged(nameof(LicenseExpiry));
        OnPropertyChanged(nameof(LicenseMachineId));
        OnPropertyChanged(nameof(TrialText));
        OnPropertyChanged(nameof(ShowTrial));
    }

    /// <summary>
    /// Copies the machine ID shown on the card; a clipboard failure is swallowed and the status
    /// line is left as it was.
    /// </summary>
    private void OnCopyMachineId()
    {
        try
        {
            // A null ID is turned into an empty string before it reaches SetText.
            System.Windows.Clipboard.SetText(_licenseMachineId ?? string.Empty);
            StatusMessage = "Machine ID copied.";
        }
        catch
        {
            // Clipboard busy — nothing to do.
        }
    }

    /// <summary>
    /// Bound to the key entry box; OnApplyLicenseKey trims it before use.
    /// </summary>
    public string PendingLicenseKey
    {
        get => _pendingLicenseKey;
        set => SetProperty(ref _pendingLicenseKey, value);
    }

    /// <summary>
    /// Feedback line for the two license actions, separate from StatusMessage.
    /// </summary>
    public string LicenseActionStatus
    {
        get => _licenseActionStatus;
        set => SetProperty(ref _licenseActionStatus, value);
    }

    /// <summary>
    /// Shows a progress message, runs CheckAndApply on a thread-pool thread so the UI stays
    /// responsive, refreshes the About card, then turns the result into one explanatory message.
    /// The await resumes on the captured UI context, so RefreshAbout and the status update run on
    /// the UI thread.
    /// </summary>
    private async Task OnCheckLicenseOnlineAsync()
    {
        var data = Main?.DataService;
        // With no DataService the command does nothing and shows no message.
        if (data == null) return;

        LicenseActionStatus = "Checking for a license for this machine…";
        try
        {
            var license = AppLicense.Create(data);
            var registration = new LicenseRegistrationService(data, license);
            // CheckAndApply is synchronous, hence the Task.Run wrapper.
            var result = await Task.Run(() => registration.CheckAndApply());
            // The card is refreshed before the message is chosen, so it reflects an applied
            // license right away.
            RefreshAbout();

            // Applied takes precedence; otherwise the Status value picks the text, and any status
            // not listed falls to the generic "not ready" message.
            LicenseActionStatus = result.Applied
                ? "License found and applied."
                : result.Status switch
                {
                    CloudCheckStatus.Pending =>
                        "Your request is registered and pending approval. Ask VelbeTia to approve it in the License Manager's " +
                        "'License requests' window, then check again.  (cloud: " + result.ApiBaseUrl + ")",
                    CloudCheckStatus.Denied =>
                        "Your request was denied. Contact VelbeTia.",
                    CloudCheckStatus.NotFound =>
                        $"No request was found for this machine at {result.ApiBaseUrl}. If it was issued from the " +
                        "Generate tab, paste that key below — the Generate tab doesn't post to the cloud. " +
                        "Otherwise the app and License Manager may be pointed at different clouds.",
                    CloudCheckStatus.InvalidKey =>
                        "A key was found but it isn't valid (" + result.Detail + "). BadSignature means this app build was signed " +
                        "with a different key than the License Manager used — the public key embedded in the app must match the " +
                        "signing key. WrongMachine means the key was issued for a different Machine ID than the one above.",
                    CloudCheckStatus.Offline =>
                        "Couldn't reach the licensing service at " + result.ApiBaseUrl + ". Check the connection.",
                    _ => "No approved license is ready for this machine yet.",
                };
        }
        catch (Exception ex)
        {
            // Failures from creating the license, from the check itself or from RefreshAbout all
            // end here.
            LicenseActionStatus = "Check failed: " + ex.Message;
        }
    }

    /// <summary>
    /// Activates the typed key: a null key becomes an empty string and surrounding whitespace is
    /// trimmed before Activate sees it.
    /// </summary>
    private void OnApplyLicenseKey()
    {
        var data = Main?.DataService;
        if (data == null) return;

        var status = AppLicense.Create(data).Activate(PendingLicenseKey?.Trim() ?? string.Empty);
        // The card refreshes whether activation succeeded or not, so it always reflects the stored
        // state.
        RefreshAbout();
        if (status.IsValid)
        {
            LicenseActionStatus = "License applied.";
            // Cleared only on success, so after a failure the operator can correct the key in
            // place.
            PendingLicenseKey = string.Empty;
            return;
        }
        // On failure the message from the activation status is shown as it is.
        LicenseActionStatus = status.Message;
    }

    /// <summary>
    /// Set by commands and, through Initialize, by the TCP server's log.
    /// </summary>
    public string StatusMessage
    {
        get => _statusMessage;
        set => SetProperty(ref _statusMessage, value);
    }

    /// <summary>
    /// Reflects the server's IsRunning right after a start and is forced to false on stop.
    /// </summary>
    public bool TcpServerRunning
    {
        get => _tcpServerRunning;
        set => SetProperty(ref _tcpServerRunning, value);
    }

    public ICommand LoadCommand { get; }
    public ICommand SaveCommand { get; }
    public ICommand StartTcpCommand { get; }
    public ICommand StopTcpCommand { get; }
    public ICommand RefreshPortsCommand { get; }
    public ICommand BrowseLogoCommand { get; }
    public ICommand BrowseVideoCommand { get; }
    public ICommand BrowseScoreboardOutFileCommand { get; }
    public ICommand PracticeOfflineCommand { get; }
    public ICommand ToggleThemeCommand { get; }
    public ICommand ResetModeCommand { get; }
    public ICommand CreateDatabaseCommand { get; }
    public ICommand CreateSampleDataCommand { get; }
    public ICommand RemoveSampleDataCommand { get; }
    public ICommand BackupDatabaseCommand { get; }
    public ICommand RestoreDatabaseCommand { get; }
    public ICommand OpenLogCommand { get; }
    public ICommand CopyMachineIdCommand { get; }
    public ICommand CheckLicenseOnlineCommand { get; }
    public ICommand ApplyLicenseKeyCommand { get; }
    public ICommand AddDqReasonCommand { get; }
    public ICommand SaveDqReasonsCommand { get; }
    public ICommand ApplyTrackRaceLengthToAllClassesCommand { get; }
    public ICommand DeleteDqReasonCommand { get; }
    public ICommand AddUserCommand { get; }
    public ICommand EditUserCommand { get; }
    public ICommand DeleteUserCommand { get; }
    public ICommand AddRoleCommand { get; }
    public ICommand SaveRolePermissionsCommand { get; }
    public ICommand DeleteRoleCommand { get; }

    /// <summary>
    /// Selected disqualification reason; OnDeleteDqReason reads it.
    /// </summary>
    public DqReasonEntity? SelectedDqReason
    {
        get => _selectedDqReason;
        set => SetProperty(ref _selectedDqReason, value);
    }

    /// <summary>
    /// Selected user row; the edit and delete commands use it.
    /// </summary>
    public UserEntity? SelectedUser
    {
        get => _selectedUser;
        set => SetProperty(ref _selectedUser, value);
    }

    /// <summary>
    /// The permission rows are rebuilt only when the role really changes, since SetProperty returns
    /// true only then.
    /// </summary>
    public RoleEntity? SelectedRole
    {
        get => _selectedRole;
        set
        {
            if (SetProperty(ref _selectedRole, value))
                RebuildRolePermissionItems();
        }
    }

    public bool IsDarkMode
    {
        get => ThemeManager.IsDarkMode;
        // The theme applies at once. Only DarkMode is persisted, through a freshly loaded
        // configuration, so unsaved edits in Config are not written by toggling the theme. The
        // working Config takes the new value too, so its next Save keeps the theme.
        set
        {
            // The theme is applied before the notifications, so ThemeLabel reads the new state
            // when it is raised.
            ThemeManager.ApplyTheme(value);
            OnPropertyChanged();
            OnPropertyChanged(nameof(ThemeLabel));
            // Keeps the working copy in line with what is written below, so a later Save does not
            // undo the theme change.
            if (Config != null) Config.DarkMode = value;
            var data = Main?.DataService;
            if (data != null)
            {
                // A fresh load means only DarkMode changes in the stored configuration; the other
                // values come from storage as they are.
                var config = data.LoadConfiguration();
                config.DarkMode = value;
                data.SaveConfiguration(config);
            }
        }
    }

    /// <summary>
    /// Derived from ThemeManager, not from Config, so it tracks the theme actually applied.
    /// </summary>
    public string ThemeLabel => IsDarkMode ? "Dark Mode" : "Light Mode";

    /// <summary>
    /// The four points properties edit _pointsScale, not _config; PointsScale.Load fills them in
    /// OnLoad and OnSave saves them right after the configuration.
    /// </summary>
    public int PointsParticipation
    {
        get => _pointsScale.Participation;
        // A notification is raised only on a real change.
        set { if (_pointsScale.Participation != value) { _pointsScale.Participation = value; OnPropertyChanged(); } }
    }

    public int PointsPerRoundWin
    {
        get => _pointsScale.PerRoundWin;
        set { if (_pointsScale.PerRoundWin != value) { _pointsScale.PerRoundWin = value; OnPropertyChanged(); } }
    }

    public int PointsEventWinBonus
    {
        get => _pointsScale.EventWinBonus;
        set { if (_pointsScale.EventWinBonus != value) { _pointsScale.EventWinBonus = value; OnPropertyChanged(); } }
    }

    public int PointsRunnerUpBonus
    {
        get => _pointsScale.RunnerUpBonus;
        set { if (_pointsScale.RunnerUpBonus != value) { _pointsScale.RunnerUpBonus = value; OnPropertyChanged(); } }
    }

    /// <summary>
    /// A null value is stored as "Serial". Since null never equals a stored string, setting null
    /// when the value is already "Serial" still writes "Serial" and raises a change.
    /// </summary>
    public string TransportKind
    {
        get => _config.TransportKind;
        set
        {
            if (_config.TransportKind == value) return;
            _config.TransportKind = value ?? "Serial";
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// A null value is stored as the default model string "P2750".
    /// </summary>
    public string TimerModel
    {
        get => _config.TimerModel;
        set
        {
            if (_config.TimerModel == value) return;
            _config.TimerModel = value ?? "P2750";
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// A null port is stored as the "- none -" placeholder that RefreshPorts puts at the top of the
    /// list.
    /// </summary>
    public string DataCommPort
    {
        get => _config.DataCommPort;
        set
        {
            if (_config.DataCommPort == value) return;
            _config.DataCommPort = value ?? "- none -";
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Second data port, with the same null-to-placeholder rule.
    /// </summary>
    public string DataCommPort2
    {
        get => _config.DataCommPort2;
        set
        {
            if (_config.DataCommPort2 == value) return;
            _config.DataCommPort2 = value ?? "- none -";
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// When Main is null the label reads as online, showing "PRACTICE OFFLINE".
    /// </summary>
    public string PracticeOfflineLabel => (Main?.OfflineMode ?? false) ? "GO ONLINE" : "PRACTICE OFFLINE";

    private string _landavelProbeEventId = string.Empty;
    /// <summary>
    /// Event ID typed for the entries probe; ProbeEntries parses it as a GUID.
    /// </summary>
    public string LandavelProbeEventId
    {
        get => _landavelProbeEventId;
        set { if (_landavelProbeEventId != value) { _landavelProbeEventId = value ?? string.Empty; OnPropertyChanged(); } }
    }
    private string _landavelProbeStatus = string.Empty;
    /// <summary>
    /// Null becomes an empty string, so bindings and string interpolation never see null.
    /// </summary>
    public string LandavelProbeStatus
    {
        get => _landavelProbeStatus;
        set { if (_landavelProbeStatus != value) { _landavelProbeStatus = value ?? string.Empty; OnPropertyChanged(); } }
    }

    // ---- LANDAVEL ComboBox-selected items ----------------------------------

    private LandavelVenue?       _selectedLandavelVenue;
    /// <summary>
    /// Both selections are compared by reference, so picking an equal but different instance still
    /// counts as a change.
    /// </summary>
    private LandavelRaceType?    _selectedLandavelRaceType;

    /// <summary>Picked from the "Set from API" venue ComboBox — same as the Page-1 pick.</summary>
    public LandavelVenue? SelectedLandavelVenue
    {
        get => _selectedLandavelVenue;
        set { if (!ReferenceEquals(_selectedLandavelVenue, value)) { _selectedLandavelVenue = value; OnPropertyChanged(); } }
    }

    /// <summary>
    /// Picking a race type writes its Id into the configuration at once and reports it; clearing
    /// the selection to null leaves the stored race type ID unchanged.
    /// </summary>
    public LandavelRaceType? SelectedLandavelRaceType
    {
        get => _selectedLandavelRaceType;
        set
        {
            if (ReferenceEquals(_selectedLandavelRaceType, value)) return;
            _selectedLandavelRaceType = value;
            OnPropertyChanged();
            if (value is not null)
            {
                // This goes to _config directly, so LandavelApiRaceTypeId is raised by hand on the
                // next line.
                _config.LandavelApiRaceTypeId = value.Id.ToString();
                OnPropertyChanged(nameof(LandavelApiRaceTypeId));
                LandavelProbeStatus = $"Race type set → '{value.Name}' ({value.Id})";
            }
        }
    }

    /// <summary>Page-1 venue picker; picking a venue makes it the selected venue
    /// and applies it right away.</summary>
    private LandavelVenue? _selectedLandavelProbedVenue;
    /// <summary>
    /// Picking a venue on this picker both selects it and applies it; setting null only clears this
    /// picker.
    /// </summary>
    public LandavelVenue? SelectedLandavelProbedVenue
    {
        get => _selectedLandavelProbedVenue;
        set
        {
            if (ReferenceEquals(_selectedLandavelProbedVenue, value)) return;
            _selectedLandavelProbedVenue = value;
            OnPropertyChanged();
            if (value is not null)
            {
                // This must come before ApplySelectedVenue, which reads SelectedLandavelVenue
                // rather than the value passed in.
                SelectedLandavelVenue = value;
                // ApplySelectedVenue copies the venue fields into Track Information and stores the
                // venue ID.
                ApplySelectedVenue();
            }
        }
    }

    /// <summary>One-click-per-row import target on Page 3.</summary>
    private LandavelEventListItem? _selectedLandavelProbedEvent;
    /// <summary>
    /// Selecting a row starts an import. Picking the same row again does nothing because of the
    /// reference check, so a second import needs another row picked in between.
    /// </summary>
    public LandavelEventListItem? SelectedLandavelProbedEvent
    {
        get => _selectedLandavelProbedEvent;
        set
        {
            if (ReferenceEquals(_selectedLandavelProbedEvent, value)) return;
            _selectedLandavelProbedEvent = value;
            OnPropertyChanged();
            // The import runs without being awaited; ImportEventFromGridAsync catches its own
            // failures and writes them to the status lines.
            if (value is not null)
                _ = ImportEventFromGridAsync(value);
        }
    }

    /// <summary>
    /// Imports one Landavel event on the master: it asks for confirmation, runs the import on a
    /// thread-pool thread, then refreshes the active event and the events list. Every failure is
    /// logged and shown on both status lines.
    /// </summary>
    private async Task ImportEventFromGridAsync(LandavelEventListItem landavelEvent)
    {
        // Clients have no local Database, so the import is refused there.
        if (Main?.Database is null)
        {
            LandavelProbeStatus = "LANDAVEL import runs on the master PC only.";
            return;
        }

        // OK/Cancel dialog; anything but OK cancels with no change made.
        var confirm = System.Windows.MessageBox.Show(
            $"Link Event '{landavelEvent.Name}' ({landavelEvent.StartUtc:yyyy-MM-dd}) to PELRITRA?\n\n" +
            $"This creates a local event, imports its classes and driver registrations, " +
            $"and binds it to LANDAVEL event {landavelEvent.Id}.",
            "Link LANDAVEL Event",
            System.Windows.MessageBoxButton.OKCancel,
            System.Windows.MessageBoxImage.Information);
        if (confirm != System.Windows.MessageBoxResult.OK)
        {
            LandavelProbeStatus = $"Link cancelled for '{landavelEvent.Name}'";
            return;
        }

        // Both status lines show progress, since the Landavel group may be out of view.
        LandavelProbeStatus = $"Importing '{landavelEvent.Name}'…";
        StatusMessage   = LandavelProbeStatus;
        try
        {
            // The sync service gets the master database directly.
            var sync = new LandavelSyncService(Main.Database);
            // Task.Run with an async lambda unwraps the inner task, so the await yields the
            // imported event itself.
            var newEvent = await System.Threading.Tasks.Task.Run(() => sync.ImportEventAsync(landavelEvent));
            LandavelProbeStatus = $"Imported '{newEvent.Name}' (local id {newEvent.Id}); LANDAVEL GUID stamped in Notes";
            StatusMessage   = LandavelProbeStatus;
            // The active event and the events list are refreshed so other screens see the new
            // event.
            Main.RefreshActiveEvent();
            Main.Event?.LoadEvents();
        }
        catch (Exception ex)
        {
            // The full exception goes to the log; the status lines show only its message.
            AppLogger.Error("LandavelImport", $"Click-to-import failed for '{landavelEvent.Name}'", ex);
            LandavelProbeStatus = $"Import FAILED — {ex.Message}";
            StatusMessage   = $"LANDAVEL: import failed — {ex.Message}";
        }
    }

    // --- LANDAVEL API settings (override brand defaults) ---
    public bool IsLandavelBrand => Branding.BrandInfo.HasApi;
    /// <summary>
    /// Changing the base URL also re-raises the effective-URL text, which depends on whether an
    /// override is set.
    /// </summary>
    public string LandavelApiBaseUrl
    {
        get => _config.LandavelApiBaseUrl;
        set
        {
            if (_config.LandavelApiBaseUrl == value) return;
            _config.LandavelApiBaseUrl = value ?? string.Empty;
            OnPropertyChanged();
            OnPropertyChanged(nameof(EffectiveLandavelBaseUrl));
        }
    }
    /// <summary>
    /// Changing the key re-raises the preview, which never shows the key itself.
    /// </summary>
    public string LandavelApiKey
    {
        get => _config.LandavelApiKey;
        set
        {
            if (_config.LandavelApiKey == value) return;
            _config.LandavelApiKey = value ?? string.Empty;
            OnPropertyChanged();
            OnPropertyChanged(nameof(EffectiveLandavelApiKeyPreview));
        }
    }
    /// <summary>
    /// Also set by SelectedLandavelRaceType when a race type is picked.
    /// </summary>
    public string LandavelApiRaceTypeId
    {
        get => _config.LandavelApiRaceTypeId;
        set { if (_config.LandavelApiRaceTypeId != value) { _config.LandavelApiRaceTypeId = value ?? string.Empty; OnPropertyChanged(); } }
    }
    /// <summary>
    /// Also set by ApplySelectedVenue, which raises it after writing _config.
    /// </summary>
    public string LandavelApiVenueId
    {
        get => _config.LandavelApiVenueId;
        set { if (_config.LandavelApiVenueId != value) { _config.LandavelApiVenueId = value ?? string.Empty; OnPropertyChanged(); } }
    }
    /// <summary>
    /// Written to _config only; it is persisted by OnSave.
    /// </summary>
    public bool LandavelDataViewerEnabled
    {
        get => _config.LandavelDataViewerEnabled;
        set { if (_config.LandavelDataViewerEnabled != value) { _config.LandavelDataViewerEnabled = value; OnPropertyChanged(); } }
    }
    /// <summary>
    /// Shows only whether an override is in use; a blank or whitespace override falls back to the
    /// brand default address.
    /// </summary>
    public string EffectiveLandavelBaseUrl =>
        !string.IsNullOrWhiteSpace(_config.LandavelApiBaseUrl)
            ? "(override active)"
            : "(brand default: " + Branding.BrandInfo.ApiBaseUrl + ")";
    /// <summary>
    /// Three outcomes: an override key, a brand default key, or neither, in which case the text
    /// warns that API calls will fail.
    /// </summary>
    public string EffectiveLandavelApiKeyPreview =>
        !string.IsNullOrWhiteSpace(_config.LandavelApiKey)
            ? "(override active)"
            : (!string.IsNullOrWhiteSpace(Branding.BrandInfo.ApiKey) ? "(brand default in use)" : "(none — API will fail until set)");

    /// <summary>
    /// Exposes the Landavel result publisher's recent-posts collection; it is null when Main is
    /// null.
    /// </summary>
    public ReadOnlyObservableCollection<LandavelPostEntry>? LandavelRecentPosts
        => Main?.LandavelResultPublisher.Recent;

    /// <summary>
    /// A new command object is built each time the property is read.
    /// </summary>
    public ICommand ClearLandavelHistoryCommand => new RelayCommand(_ => Main?.LandavelResultPublisher.ClearHistory(), _ => Main is not null);
    /// <summary>
    /// Resetting imports is offered only where master-only features are available.
    /// </summary>
    public ICommand ResetLandavelImportsCommand =>
        new RelayCommand(_ => ResetLandavelImports(), _ => Main?.IsMasterOnlyAvailable ?? false);

    /// <summary>Sets every class's RaceLength (feet to top) to the Track Information
    /// setting — one button instead of reopening and saving each class. Classes already
    /// at that length are untouched, and the log entry counts what actually changed.</summary>
    private void OnApplyTrackRaceLengthToAllClasses()
    {
        // Needs a data service and a loaded Config; otherwise nothing happens and nothing is
        // shown.
        var data = Main?.DataService;
        if (data is null || Config is null) return;
        var target = Config.TrackRaceLength;
        // The label is worked out once and reused in the prompt, status and confirmation texts.
        var label  = RaceLengthLabel(target);

        // Only classes whose length differs from the target are counted and listed, so an
        // unchanged run reports that all are already set.
        var classes = data.GetClasses().Where(c => c.RaceLength != target).ToList();
        if (classes.Count == 0)
        {
            StatusMessage = $"All classes are already set to {label}.";
            return;
        }

        // Groups the affected classes by their current length, longest first; for instance 3
        // classes at 1320 and 2 at 660 give one line for each, the 1320 line first.
        var breakdown = string.Join("\n", classes
            .GroupBy(c => c.RaceLength)
            .OrderByDescending(g => g.Key)
            .Select(g => $"  • {g.Count()} currently at {RaceLengthLabel(g.Key)}"));
        // Yes/No dialog that defaults to No, since the change moves each run's finish line.
        var confirm = System.Windows.MessageBox.Show(
            $"Set the race length of {classes.Count} class(es) to {label}?\n\n{breakdown}\n\n" +
            "This changes where each run finishes. Classes already at that distance are left alone.",
            "Apply Track Race Length",
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Warning,
            System.Windows.MessageBoxResult.No);
        if (confirm != System.Windows.MessageBoxResult.Yes)
        {
            StatusMessage = "Race length change cancelled";
            return;
        }

        try
        {
            // The status and log report the count the service returns, not the number of classes
            // listed in the prompt.
            var updated = data.SetRaceLengthForAllClasses(target);
            StatusMessage = $"Set {updated} class(es) to {label}.";
            AppLogger.Info("Settings", $"Applied track race length {target}ft to {updated} class(es)");
        }
        catch (Exception ex)
        {
            AppLogger.Error("Settings", "Failed to apply track race length to all classes", ex);
            StatusMessage = $"Could not apply race length: {ex.Message}";
            // Failures are logged, shown on the status line and shown in a dialog.
            System.Windows.MessageBox.Show($"Could not apply the race length.\n\n{ex.Message}",
                "Apply Failed", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Known lengths get a friendly label: 660 gives "1/8 mile (660 ft)", 1320 gives "1/4 mile
    /// (1320 ft)", and any other value such as 800 gives "800 ft".
    /// </summary>
    private static string RaceLengthLabel(int feet) => feet switch
    {
        660  => "1/8 mile (660 ft)",
        1000 => "1000 ft",
        1320 => "1/4 mile (1320 ft)",
        _    => $"{feet} ft",
    };

    /// <summary>
    /// Imported events are found by the "LANDAVEL Event ID:" marker in Notes. An event whose Notes
    /// lose that text is no longer found here. Drivers and classes are never touched.
    /// </summary>
    private void ResetLandavelImports()
    {
        // Reset needs the master's local database; clients get a status message only.
        var ddd = Main?.Database;
        if (ddd is null)
        {
            StatusMessage = "Available on the master PC only.";
            return;
        }

        // One context is used for the queries, counts and deletes so the removals are saved
        // together.
        var ctx = ddd.GetContext();
        // Matching is a plain substring search of Notes; events with null Notes are skipped.
        var imported = ctx.Events.Where(e => e.Notes != null && e.Notes.Contains("LANDAVEL Event ID:")).ToList();
        if (imported.Count == 0)
        {
            System.Windows.MessageBox.Show("No LANDAVEL-imported events found to reset.",
                "Reset LANDAVEL Imports", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            return;
        }

        // The IDs are gathered once and reused for the counts shown in the prompt and for the
        // deletes.
        var eventIds = imported.Select(e => e.Id).ToList();
        var regCount = ctx.Registrations.Count(r => eventIds.Contains(r.EventId));
        var resCount = ctx.Results.Count(r => eventIds.Contains(r.EventId));

        // Lists at most three event names; with five events, three names are shown followed by an
        // ellipsis.
        var confirm = System.Windows.MessageBox.Show(
            $"Reset {imported.Count} LANDAVEL-imported event(s)?\n\n" +
            $"This will permanently delete:\n" +
            $"  • {imported.Count} event(s): {string.Join(", ", imported.Take(3).Select(e => e.Name))}{(imported.Count > 3 ? "…" : "")}\n" +
            $"  • {regCount} registration(s)\n" +
            $"  • {resCount} race result(s)\n" +
            $"  • All brackets and staging for those events\n\n" +
            $"Drivers and classes are kept (they're shared across events).\n" +
            $"This cannot be undone.",
            "Reset LANDAVEL Imports",
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Warning,
            System.Windows.MessageBoxResult.No);
        // Anything but Yes cancels, and No is the default button.
        if (confirm != System.Windows.MessageBoxResult.Yes)
        {
            StatusMessage = "Reset cancelled";
            return;
        }

        try
        {
            // Deletes, save and audit run in one transaction; if anything throws before Commit,
            // disposing the transaction rolls it back and nothing is deleted.
            using var tx = ctx.Database.BeginTransaction();
            var ids = eventIds.ToList();
            // Rows that point to the events are removed before the events themselves, so nothing
            // is left referring to a missing event.
            ctx.Registrations.RemoveRange(ctx.Registrations.Where(r => ids.Contains(r.EventId)));
            ctx.Results.RemoveRange(ctx.Results.Where(r => ids.Contains(r.EventId)));
            ctx.Brackets.RemoveRange(ctx.Brackets.Where(b => ids.Contains(b.EventId)));
            ctx.StagingSlots.RemoveRange(ctx.StagingSlots.Where(s => ids.Contains(s.EventId)));
            ctx.Events.RemoveRange(imported);
            ctx.SaveChanges();
            // The audit row is written inside the transaction, so it is committed only together
            // with the deletes.
            ddd.Audit("SYS", "Reset", "LandavelImports", 0, $"Cleared {imported.Count} LANDAVEL event(s), {regCount} reg(s), {resCount} result(s)");
            tx.Commit();
            LandavelProbeStatus = $"Reset complete · {imported.Count} event(s), {regCount} reg(s), {resCount} result(s) deleted";
            StatusMessage   = LandavelProbeStatus;
            // After commit, the active event and event list are reloaded because the removed
            // events may have been showing.
            Main.RefreshActiveEvent();
            Main.Event?.LoadEvents();
        }
        catch (Exception ex)
        {
            // The failure is logged, shown on both status lines and shown in a dialog.
            AppLogger.Error("LandavelReset", "Failed to reset LANDAVEL imports", ex);
            LandavelProbeStatus = $"Reset FAILED — {ex.Message}";
            StatusMessage   = LandavelProbeStatus;
            System.Windows.MessageBox.Show($"Reset failed.\n\n{ex.Message}",
                "Reset Failed", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Testing the connection is the same as probing race types: a successful list proves the URL
    /// and key work.
    /// </summary>
    public ICommand TestLandavelConnectionCommand => new RelayCommand(async _ => await ProbeRaceTypes());

    /// <summary>Page-1 Event picker — lists events for the picked race type,
    /// or for all race types when none is picked.</summary>
    public ICommand ProbeLandavelEventsCommand => new RelayCommand(async _ => await ProbeEvents());

    /// <summary>
    /// Each probe command builds a fresh RelayCommand around its async probe method.
    /// </summary>
    public ICommand ProbeLandavelVenuesCommand => new RelayCommand(async _ => await ProbeVenues());
    public ICommand ProbeLandavelClassesCommand => new RelayCommand(async _ => await ProbeClasses());
    public ICommand ProbeLandavelEntriesCommand => new RelayCommand(async _ => await ProbeEntries());

    /// <summary>"Set venue ↑" — applies the picked venue as the LANDAVEL API venue
    /// override and fills Track Information from it.</summary>
    public ICommand SetVenueCommand => new RelayCommand(
        _ => ApplySelectedVenue(),
        _ => SelectedLandavelVenue is not null);

    /// <summary>
    /// Stores the venue ID as the Landavel venue override and fills Track Information from the
    /// venue. It reads SelectedLandavelVenue, not a parameter, so callers must set that first; with
    /// no selection it does nothing.
    /// </summary>
    private void ApplySelectedVenue()
    {
        var v = SelectedLandavelVenue;
        if (v is null) return;
        // The override is stored as the string form of the venue Id.
        _config.LandavelApiVenueId = v.Id.ToString();

        // Fill the Track Information fields from the picked venue. Every write
        // is gated on a non-empty source — an empty string from the API leaves
        // any existing value intact.
        if (!string.IsNullOrWhiteSpace(v.Name))            _config.TrackName          = v.Name;
        if (!string.IsNullOrWhiteSpace(v.StreetAddress))   _config.TrackStreetAddress = v.StreetAddress;
        if (!string.IsNullOrWhiteSpace(v.City))            _config.TrackCity          = v.City;
        if (!string.IsNullOrWhiteSpace(v.StateProvince))   _config.TrackState         = v.StateProvince;
        if (!string.IsNullOrWhiteSpace(v.PostalCode))      _config.TrackPostalCode    = v.PostalCode;
        if (!string.IsNullOrWhiteSpace(v.Country))         _config.TrackCountry       = v.Country;
        if (!string.IsNullOrWhiteSpace(v.Phone))           _config.TrackPhone         = v.Phone;
        if (!string.IsNullOrWhiteSpace(v.Email))           _config.TrackEmail         = v.Email;
        if (!string.IsNullOrWhiteSpace(v.Website))         _config.TrackWebsite       = v.Website;
        if (!string.IsNullOrWhiteSpace(v.TrackLength))     _config.TrackLength        = v.TrackLength;
        if (!string.IsNullOrWhiteSpace(v.TrackType))       _config.TrackType          = v.TrackType;
        if (!string.IsNullOrWhiteSpace(v.Elevation))       _config.TrackElevationFt   = v.Elevation;
        if (!string.IsNullOrWhiteSpace(v.TimeZone))        _config.TrackTimeZone      = v.TimeZone;

        // The Track fields were written to _config directly, so raising Config makes their
        // bindings re-read them.
        OnPropertyChanged(nameof(Config));
        OnPropertyChanged(nameof(LandavelApiVenueId));
        LandavelProbeStatus = $"Set venue → '{v.Name}' ({v.Id}); Track Information populated";
        StatusMessage   = $"LANDAVEL: bound to venue '{v.Name}'";
    }

    /// <summary>
    /// Probe pattern shared by the five probes: PreparePoint pushes the current overrides and sets
    /// a progress text, a short-lived client makes one request, the bound collection is refilled,
    /// and any exception goes to ReportProbeFailure.
    /// </summary>
    private async Task ProbeRaceTypes()
    {
        // Returns false, with a message already set, when no API URL is in effect.
        if (!PreparePoint("race types")) return;
        try
        {
            // The client is disposed at the end of each probe.
            using var api = new LandavelApiClient();
            var types = await api.GetRaceTypesAsync();
            // The list is cleared only after the request has succeeded.
            LandavelProbedRaceTypes.Clear();
            foreach (var t in types) LandavelProbedRaceTypes.Add(t);
            LandavelProbeStatus = $"OK · {types.Count} race type(s)";
            StatusMessage   = $"LANDAVEL: connection OK · {types.Count} race type(s)";
        }
        catch (Exception ex)
        {
            ReportProbeFailure("race types", ex);
        }
    }

    /// <summary>
    /// Like the race-type probe, but an empty venue list triggers a second raw request so the
    /// operator can see what the server sent back.
    /// </summary>
    private async Task ProbeVenues()
    {
        if (!PreparePoint("venues")) return;
        try
        {
            using var api = new LandavelApiClient();
            var venues = await api.GetVenuesAsync();
            LandavelProbedVenues.Clear();
            foreach (var v in venues) LandavelProbedVenues.Add(v);
            // A zero count may come from a body that did not parse, so the raw JSON is fetched for
            // diagnosis.
            if (venues.Count == 0)
            {
                string raw;
                // A failing raw fetch is turned into text instead of reaching the outer catch, so
                // the "OK · 0 venue(s)" status is still shown.
                try { raw = await api.GetRawJsonAsync("api/fans/venues"); }
                catch (Exception rawEx) { raw = "(raw fetch failed: " + rawEx.Message + ")"; }
                // Only the first 400 characters plus an ellipsis go to the status line; the log
                // gets the full body.
                var rawTrimmed = raw.Length > 400 ? raw[..400] + "…" : raw;
                LandavelProbeStatus = $"OK · 0 venue(s) — raw body: {rawTrimmed}";
                StatusMessage = $"LANDAVEL: 0 venues — check status line for raw response";
                AppLogger.Info("LandavelApi", $"GET api/fans/venues raw body (0 parsed): {raw}");
            }
            else
            {
                LandavelProbeStatus = $"OK · {venues.Count} venue(s) — pick one in 'Set from API' to apply";
                StatusMessage   = $"LANDAVEL: {venues.Count} venue(s) returned";
            }
        }
        catch (Exception ex)
        {
            ReportProbeFailure("venues", ex);
        }
    }

    /// <summary>
    /// Lists events for the effective race type, or for all race types when none parses.
    /// </summary>
    private async Task ProbeEvents()
    {
        if (!PreparePoint("events")) return;
        try
        {
            using var api = new LandavelApiClient();
            // The picked race type narrows the event query; with none picked,
            // events of all race types are listed.
            Guid? raceTypeId = Guid.TryParse(LandavelApiClient.EffectiveRaceTypeId, out var rt) ? rt : null;
            var events = await api.GetEventsAsync(raceTypeId);
            LandavelProbedEvents.Clear();
            foreach (var e in events) LandavelProbedEvents.Add(e);
            var scope = raceTypeId.HasValue ? $"race type {raceTypeId}" : "all race types";
            LandavelProbeStatus = $"OK · {events.Count} event(s) [{scope}]";
            StatusMessage   = LandavelProbeStatus;
        }
        catch (Exception ex)
        {
            ReportProbeFailure("events", ex);
        }
    }

    /// <summary>
    /// Classes come from the by-type endpoint when a race type ID parses as a GUID, otherwise from
    /// the unfiltered endpoint; the scope is named in the status.
    /// </summary>
    private async Task ProbeClasses()
    {
        if (!PreparePoint("classes")) return;
        try
        {
            using var api = new LandavelApiClient();
            if (Guid.TryParse(LandavelApiClient.EffectiveRaceTypeId, out var raceType))
            {
                var classes = await api.GetRaceClassesByTypeAsync(raceType);
                LandavelProbedClasses.Clear();
                foreach (var c in classes) LandavelProbedClasses.Add(c);
                LandavelProbeStatus = $"OK · {classes.Count} class(es) [race type {raceType}]";
                StatusMessage   = LandavelProbeStatus;
            }
            else
            {
                var classes = await api.GetRaceClassesAsync();
                LandavelProbedClasses.Clear();
                foreach (var c in classes) LandavelProbedClasses.Add(c);
                LandavelProbeStatus = $"OK · {classes.Count} class(es) [all race types]";
                StatusMessage   = LandavelProbeStatus;
            }
        }
        catch (Exception ex)
        {
            ReportProbeFailure("classes", ex);
        }
    }

    /// <summary>
    /// Lists entries for the event ID typed in LandavelProbeEventId.
    /// </summary>
    private async Task ProbeEntries()
    {
        if (!PreparePoint("entries")) return;
        // The GUID check comes after PreparePoint, so the overrides are applied even when the ID
        // is rejected.
        if (!Guid.TryParse(LandavelProbeEventId, out var eventId))
        {
            LandavelProbeStatus = "Probe Entries needs a valid Event ID (GUID)";
            StatusMessage = LandavelProbeStatus;
            return;
        }
        try
        {
            using var api = new LandavelApiClient();
            var entries = await api.GetEventEntriesAsync(eventId);
            LandavelProbedEntries.Clear();
            foreach (var e in entries) LandavelProbedEntries.Add(e);
            LandavelProbeStatus = $"OK · {entries.Count} entry(ies) for event {eventId}";
            StatusMessage   = LandavelProbeStatus;
        }
        catch (Exception ex)
        {
            ReportProbeFailure($"entries for event {eventId}", ex);
        }
    }

    /// <summary>
    /// Shared guard for the probes. HasEffectiveApi is read before this call's ApplyOverrides, so
    /// it reflects the overrides applied by the last load, save or probe; only then are the current
    /// _config overrides pushed and the progress text set.
    /// </summary>
    private bool PreparePoint(string what)
    {
        if (!LandavelApiClient.HasEffectiveApi)
        {
            LandavelProbeStatus = "no API URL configured (set one in the fields above)";
            StatusMessage   = "LANDAVEL: " + LandavelProbeStatus;
            return false;
        }
        LandavelApiClient.ApplyOverrides(
            _config.LandavelApiBaseUrl, _config.LandavelApiKey,
            _config.LandavelApiRaceTypeId, _config.LandavelApiVenueId);
        LandavelProbeStatus = $"probing {what}…";
        StatusMessage   = $"LANDAVEL: probing {what}…";
        return true;
    }

    /// <summary>
    /// Puts the failing step and the exception message on both status lines; nothing is logged
    /// here.
    /// </summary>
    private void ReportProbeFailure(string what, Exception ex)
    {
        LandavelProbeStatus = $"FAILED ({what}) — {ex.Message}";
        StatusMessage   = $"LANDAVEL: {LandavelProbeStatus}";
    }

    /// <summary>
    /// Reloads the screen. By default the configuration is reloaded from storage, falling back to
    /// defaults when no data service exists; the points scale, ports, DQ reasons, users and roles
    /// follow, Config is pushed to the live components, and every Config-backed property plus the
    /// About card is refreshed.
    /// </summary>
    public void OnLoad(bool forceReload = true)
    {
        // forceReload: false keeps the in-memory configuration and only refreshes
        // the rest of the screen.
        if (forceReload)
            Config = Main?.DataService?.LoadConfiguration() ?? new AppConfiguration();
        // The points scale loads only when a data service exists; otherwise the previous values
        // stay.
        if (Main?.DataService != null)
        {
            _pointsScale = PointsScale.Load(Main.DataService);
            OnPropertyChanged(nameof(PointsParticipation));
            OnPropertyChanged(nameof(PointsPerRoundWin));
            OnPropertyChanged(nameof(PointsEventWinBonus));
            OnPropertyChanged(nameof(PointsRunnerUpBonus));
        }
        // Ports are rebuilt after Config is set so saved but unplugged ports are added to the
        // list.
        RefreshPorts();
        // Apply settings that take effect live the moment Load runs.
        Main?.Scoreboard.ApplyConfig(Config);
        if (Main?.RaceControl is not null)
            Main.RaceControl.Config = Config;
        // Printer and live-timing setup reload their own settings as part of the same load.
        Main?.PrinterSetup?.LoadPrinters();
        Main?.LiveTimingSetup?.LoadSettings();
        ReloadDqReasons();
        ReloadUsersAndRoles();
        // Re-apply saved LANDAVEL overrides into the client so first request already honors them.
        LandavelApiClient.ApplyOverrides(_config.LandavelApiBaseUrl, _config.LandavelApiKey, _config.LandavelApiRaceTypeId, _config.LandavelApiVenueId);
        // Reported as loaded even when the fallback default configuration was used.
        StatusMessage = "Configuration loaded";
        OnPropertyChanged(nameof(Config));
        // Raise the properties that read straight from Config so their
        // bindings pick up the loaded values.
        OnPropertyChanged(nameof(TransportKind));
        OnPropertyChanged(nameof(TimerModel));
        OnPropertyChanged(nameof(DataCommPort));
        OnPropertyChanged(nameof(DataCommPort2));
        OnPropertyChanged(nameof(LandavelApiBaseUrl));
        OnPropertyChanged(nameof(LandavelApiKey));
        OnPropertyChanged(nameof(LandavelApiRaceTypeId));
        OnPropertyChanged(nameof(LandavelApiVenueId));
        OnPropertyChanged(nameof(LandavelDataViewerEnabled));
        OnPropertyChanged(nameof(EffectiveLandavelBaseUrl));
        OnPropertyChanged(nameof(EffectiveLandavelApiKeyPreview));
        OnPropertyChanged(nameof(LandavelRecentPosts));
        // The About card refresh comes last and is skipped inside RefreshAbout when there is no
        // data service.
        RefreshAbout();
    }

    /// <summary>
    /// Clears first, so without a data service the list ends up empty rather than stale.
    /// </summary>
    private void ReloadDqReasons()
    {
        DqReasons.Clear();
        if (Main?.DataService == null) return;
        foreach (var reason in Main.DataService.GetDqReasons(activeOnly: true))
            DqReasons.Add(reason);
    }

    /// <summary>
    /// The new row goes after the highest existing order: with orders 0, 3 and 5 it gets 6, and
    /// with an empty list it gets 0. It exists only in memory until saved.
    /// </summary>
    private void OnAddDqReason()
    {
        var nextOrder = DqReasons.Count == 0 ? 0 : DqReasons.Max(r => r.DisplayOrder) + 1;
        DqReasons.Add(new DqReasonEntity
        {
            Text         = "(new reason)",
            DisplayOrder = nextOrder,
            IsActive     = true
        });
    }

    /// <summary>
    /// Sends the whole list, then reloads so new rows receive their database Ids and inactive ones
    /// drop out.
    /// </summary>
    private void OnSaveDqReasons()
    {
        if (Main?.DataService == null) return;

        // Save current editable surface (text + ordering + active flag are
        // live-bound to the row entities). New rows (Id == 0) round-trip
        // through SaveDqReasons which inserts.
        Main.DataService.SaveDqReasons(DqReasons.ToList());
        // After the reload, rows marked inactive disappear, because only active reasons are
        // fetched.
        ReloadDqReasons();
        StatusMessage = "Disqualification reasons saved";
    }

    /// <summary>
    /// Deletes the selected reason; a row never saved is just dropped from the list.
    /// </summary>
    private void OnDeleteDqReason()
    {
        if (Main?.DataService == null || SelectedDqReason == null) return;

        // Newly-added rows that haven't been persisted yet — just drop them
        // from the in-memory collection without a DB call.
        if (SelectedDqReason.Id == 0)
        {
            DqReasons.Remove(SelectedDqReason);
            return;
        }

        // Saved rows are deleted in storage and the list is reloaded, which also clears the
        // selection.
        Main.DataService.DeleteDqReason(SelectedDqReason.Id);
        ReloadDqReasons();
    }

    // ---- Users & Roles ----

    private void ReloadUsersAndRoles()
    {
        // Users and roles are cleared before the data-service check, so a missing service leaves
        // both lists empty.
        Users.Clear();
        Roles.Clear();
        if (Main?.DataService == null) return;
        foreach (var u in Main.DataService.GetUsers(activeOnly: true)) Users.Add(u);
        foreach (var r in Main.DataService.GetRoles()) Roles.Add(r);
        // The permission rows are rebuilt for whatever SelectedRole holds after the reload.
        RebuildRolePermissionItems();
    }

    /// <summary>
    /// Builds one row per AllScreens entry, ticked when the role's granted keys contain that screen
    /// key; granted keys not in AllScreens get no row.
    /// </summary>
    private void RebuildRolePermissionItems()
    {
        RolePermissionItems.Clear();
        if (SelectedRole == null || Main?.DataService == null) return;
        var granted = Main.DataService.GetRoleScreenKeys(SelectedRole.Id);
        foreach (var (key, label) in AllScreens)
        {
            RolePermissionItems.Add(new RolePermissionItem
            {
                ScreenKey   = key,
                DisplayName = label,
                IsAllowed   = granted.Contains(key)
            });
        }
    }

    /// <summary>
    /// Opens the user editor with no user, meaning a new one; the list reloads only when the dialog
    /// returns true.
    /// </summary>
    private void OnAddUser()
    {
        var data = Main?.DataService;
        if (data == null) return;
        var dlg = new Views.UserEditorDialog(data, null)
        {
            Owner = System.Windows.Application.Current?.MainWindow
        };
        // ShowDialog returns a nullable bool, so cancelling or closing gives false or null and
        // nothing reloads.
        if (dlg.ShowDialog() == true)
        {
            ReloadUsersAndRoles();
            StatusMessage = "User added";
        }
    }

    /// <summary>
    /// Opens the editor on the selected user and reloads the lists when it is accepted.
    /// </summary>
    private void OnEditUser()
    {
        var data = Main?.DataService;
        if (data == null || SelectedUser == null) return;
        var dlg = new Views.UserEditorDialog(data, SelectedUser)
        {
            Owner = System.Windows.Application.Current?.MainWindow
        };
        if (dlg.ShowDialog() == true)
        {
            ReloadUsersAndRoles();
            StatusMessage = "User updated";
        }
    }

    /// <summary>
    /// Asks before deleting a non-built-in user. An InvalidOperationException from the service is
    /// shown as a warning; other exceptions are not caught here.
    /// </summary>
    private void OnDeleteUser()
    {
        if (Main?.DataService == null || SelectedUser == null) return;
        // Repeats the command's built-in check, with a message pointing to deactivation through
        // Edit.
        if (SelectedUser.IsBuiltIn)
        {
            System.Windows.MessageBox.Show(
                "Built-in users cannot be deleted. Deactivate them via Edit instead.",
                "Delete User", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return;
        }
        if (System.Windows.MessageBox.Show(
                $"Delete user '{SelectedUser.Username}'?",
                "Delete User",
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Question) != System.Windows.MessageBoxResult.Yes)
        {
            return;
        }
        try
        {
            Main.DataService.DeleteUser(SelectedUser.Id);
            ReloadUsersAndRoles();
            StatusMessage = "User deleted";
        }
        catch (InvalidOperationException ex)
        {
            System.Windows.MessageBox.Show(ex.Message, "Delete User",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Creates a role from the name typed in a VB InputBox, which returns an empty string on
    /// Cancel, so cancelling or a blank name does nothing.
    /// </summary>
    private void OnAddRole()
    {
        if (Main?.DataService == null) return;
        var name = Microsoft.VisualBasic.Interaction.InputBox("New role name:", "Add Role", "New Role");
        if (string.IsNullOrWhiteSpace(name)) return;
        // The name is trimmed, and the role gets an empty description.
        Main.DataService.CreateRole(name.Trim(), string.Empty);
        ReloadUsersAndRoles();
        StatusMessage = $"Role '{name.Trim()}' added";
    }

    /// <summary>
    /// Saves the ticked screen keys for the selected role; only allowed keys are sent.
    /// </summary>
    private void OnSaveRolePermissions()
    {
        if (Main?.DataService == null || SelectedRole == null) return;
        var allowed = RolePermissionItems.Where(i => i.IsAllowed).Select(i => i.ScreenKey).ToList();
        Main.DataService.SetRolePermissions(SelectedRole.Id, allowed);

        // If the current user just lost or gained screens, refresh their nav.
        if (Main.CurrentUser is { } cu && cu.RoleId == SelectedRole.Id)
        {
            // Re-applying the same user makes the current session pick up the new permissions at
            // once.
            Main.SetCurrentUser(cu);
        }
        StatusMessage = $"Permissions saved for '{SelectedRole.Name}'";
    }

    /// <summary>
    /// Same flow as user deletion: built-in roles are refused, a Yes is required, and service
    /// refusals arrive as InvalidOperationException warnings.
    /// </summary>
    private void OnDeleteRole()
    {
        if (Main?.DataService == null || SelectedRole == null) return;
        if (SelectedRole.IsBuiltIn)
        {
            System.Windows.MessageBox.Show(
                "Built-in roles cannot be deleted.",
                "Delete Role", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return;
        }
        if (System.Windows.MessageBox.Show(
                $"Delete role '{SelectedRole.Name}'?",
                "Delete Role",
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Question) != System.Windows.MessageBoxResult.Yes)
        {
            return;
        }
        try
        {
            Main.DataService.DeleteRole(SelectedRole.Id);
            ReloadUsersAndRoles();
            StatusMessage = "Role deleted";
        }
        catch (InvalidOperationException ex)
        {
            System.Windows.MessageBox.Show(ex.Message, "Delete Role",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Validates first and saves nothing when errors exist. On success it persists the
    /// configuration and the points scale, then pushes the settings live to scoreboard, race
    /// control, results publisher, Landavel client and scoreboard output, in that order.
    /// </summary>
    private void OnSave()
    {
        var errors = _config.Validate();
        if (errors.Count > 0)
        {
            // Refuse to persist a half-broken configuration. Show every issue at once
            // so the operator can fix them in a single round trip rather than play
            // whack-a-mole across save attempts.
            var message = "The configuration has errors and was NOT saved:\n\n  • " +
                          string.Join("\n  • ", errors) +
                          "\n\nFix these and try again.";
            // The blocked save is logged as a warning with its error count.
            AppLogger.Warning("Config", $"SaveConfiguration blocked by {errors.Count} validation error(s)");
            System.Windows.MessageBox.Show(message, "Invalid Configuration",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            StatusMessage = $"Not saved — {errors.Count} error(s)";
            return;
        }

        try
        {
            // If the configuration save throws, none of the later steps run and the live
            // components keep their previous settings.
            Main?.DataService?.SaveConfiguration(_config);
            // The points scale is saved with the rest of the configuration.
            if (Main?.DataService is not null)
                _pointsScale.Save(Main.DataService);
            // Apply settings that take effect live the moment Save runs (rather
            // than waiting on the next Race Control visit).
            Main?.Scoreboard.ApplyConfig(Config);
            if (Main?.RaceControl is not null)
                Main.RaceControl.Config = Config;
            // Apply the results-publish settings live so toggling Enabled
            // lights up the worker without forcing an app restart.
            Main?.ResultsPublisher.Configure(Config.ApiBaseUrl, Config.ApiKey, Config.ApiTrackId);
            // LANDAVEL API overrides: applied at the client level so the next
            // request picks them up.
            LandavelApiClient.ApplyOverrides(_config.LandavelApiBaseUrl, _config.LandavelApiKey, _config.LandavelApiRaceTypeId, _config.LandavelApiVenueId);
            // Apply scoreboard output config changes live (serial port changes
            // take effect on the spot, no app restart needed).
            Main?.ScoreboardOutput.Configure(Config);
            // The audit entry and the success status come only after every step above has
            // succeeded.
            _auditService?.LogSystemEvent("Configuration saved");
            StatusMessage = "Configuration saved";
        }
        catch (Exception ex)
        {
            // Any failure is logged, shown in a dialog and reported on the status line.
            AppLogger.Error("Config", "SaveConfiguration failed", ex);
            StatusMessage = $"Save failed: {ex.Message}";
            System.Windows.MessageBox.Show($"Could not save configuration.\n\n{ex.Message}",
                "Save Failed", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Starts the TCP server on the configured port; the running flag is read back from the server
    /// rather than assumed. The audit entry is written whether or not the server actually started.
    /// </summary>
    private void OnStartTcp()
    {
        _tcpServer?.Start(_config.ServerPort);
        TcpServerRunning = _tcpServer?.IsRunning ?? false;
        _auditService?.LogSystemEvent($"TCP server started on port {_config.ServerPort}");
    }

    /// <summary>
    /// Stops the server and clears the flag unconditionally, which disables StopTcpCommand.
    /// </summary>
    private void OnStopTcp()
    {
        _tcpServer?.Stop();
        TcpServerRunning = false;
        StatusMessage = "TCP server stopped";
    }

    /// <summary>
    /// The chosen logo path is written into the working Config only; it is persisted when Save
    /// runs.
    /// </summary>
    private void OnBrowseLogo()
    {
        var dlg = new OpenFileDialog
        {
            Filter = "Image files|*.png;*.jpg;*.jpeg;*.bmp;*.gif|All files|*.*",
            Title = "Select Logo Image"
        };
        // Only a confirmed pick changes anything; the status shows just the file name.
        if (dlg.ShowDialog() == true)
        {
            Config.LogoImageFile = dlg.FileName;
            OnPropertyChanged(nameof(Config));
            StatusMessage = $"Logo: {Path.GetFileName(dlg.FileName)}";
        }
    }

    /// <summary>
    /// Same flow as the logo picker, for the scoreboard video.
    /// </summary>
    private void OnBrowseVideo()
    {
        var dlg = new OpenFileDialog
        {
            Filter = "Video files|*.mp4;*.wmv;*.avi;*.mkv;*.mov|All files|*.*",
            Title = "Select Scoreboard Video"
        };
        if (dlg.ShowDialog() == true)
        {
            Config.VideoFilePath = dlg.FileName;
            OnPropertyChanged(nameof(Config));
            StatusMessage = $"Video: {Path.GetFileName(dlg.FileName)}";
        }
    }

    /// <summary>
    /// Picks the default extension from the output format: "Json" gives .json, "PlainText" gives
    /// .txt, and any other value gives .xml.
    /// </summary>
    private void OnBrowseScoreboardOutFile()
    {
        var ext = Config.ScoreboardOutFileFormat switch
        {
            "Json"      => ".json",
            "PlainText" => ".txt",
            _           => ".xml",
        };

        // With no saved path the suggested name is "scoreboard" plus that extension;
        // OverwritePrompt is off, so choosing an existing file gives no warning.
        var dlg = new SaveFileDialog
        {
            Filter           = "Scoreboard output|*.xml;*.json;*.txt|All files|*.*",
            DefaultExt       = ext,
            Title            = "Select Scoreboard Output File",
            FileName         = string.IsNullOrWhiteSpace(Config.ScoreboardOutFilePath)
                                  ? "scoreboard" + ext
                                  : Config.ScoreboardOutFilePath,
            OverwritePrompt  = false,
        };
        if (dlg.ShowDialog() == true)
        {
            Config.ScoreboardOutFilePath = dlg.FileName;
            OnPropertyChanged(nameof(Config));
            StatusMessage = "Scoreboard output → " + Path.GetFileName(dlg.FileName);
        }
    }

    /// <summary>
    /// Saves a fresh default ClientConfig; the status asks for a restart, where the Master or
    /// Client choice is offered again.
    /// </summary>
    private void OnResetMode()
    {
        var settings = new ClientConfig();
        settings.Save();
        StatusMessage = "Mode reset — restart the application to choose Master or Client";
    }

    /// <summary>
    /// Flips the theme through IsDarkMode, which applies and persists it, then reports the new
    /// label.
    /// </summary>
    private void OnToggleTheme()
    {
        IsDarkMode = !IsDarkMode;
        StatusMessage = $"Theme: {ThemeLabel}";
    }

    /// <summary>
    /// Creates and initializes a new database in the chosen folder without switching the running
    /// app over to it.
    /// </summary>
    private void OnCreateDatabase()
    {
        var dlg = new SaveFileDialog
        {
            Title = "Create New Database",
            Filter = $"{Branding.BrandInfo.AppName} Database (*.db)|*.db",
            FileName = "pelritra.db",
            InitialDirectory = _fileService.DataDirectory
        };
        if (dlg.ShowDialog() == true)
        {
            // A path with no directory part falls back to the data directory.
            var newDbDir = Path.GetDirectoryName(dlg.FileName) ?? _fileService.DataDirectory;
            // Only the folder of the chosen path is passed to DatabaseService, which names the file
            // itself. The instance is disposed right after Initialize, and the running app keeps
            // its current database.
            var db = new DatabaseService(newDbDir);
            // Initialize is what actually creates the database; the instance is then released at
            // once.
            db.Initialize();
            db.Dispose();
            // DatabasePath is read after Dispose to report where the file ended up.
            StatusMessage = $"New database created: {db.DatabasePath}";
            _auditService?.LogSystemEvent($"New database created: {db.DatabasePath}");
        }
    }

    /// <summary>
    /// Toggles practice offline mode through Main and updates the button label; with no Main it
    /// does nothing.
    /// </summary>
    private void OnPracticeOffline()
    {
        if (Main == null) return;
        if (Main.OfflineMode)
        {
            Main.ExitOfflineMode();
            StatusMessage = "Online mode — timing hardware required for live runs";
        }
        else
        {
            Main.EnterOfflineMode();
            StatusMessage = "Practice Offline mode — no timing hardware required";
        }
        OnPropertyChanged(nameof(PracticeOfflineLabel));
    }

    /// <summary>
    /// Plain flags with no change notification and no use elsewhere in this class.
    /// </summary>
    public bool LTServerEnabled { get; set; }
    public bool StreamEnabled { get; set; }

    /// <summary>
    /// Master-only. It ensures eight sample classes, creates a new sample event, then adds
    /// generated drivers, registrations and two accepted practice runs per driver. Each call adds
    /// another event and more drivers, since only the classes are reused.
    /// </summary>
    private void OnCreateSampleData()
    {
        var data = Main?.Database;
        if (data is null)
        {
            StatusMessage = "Sample data is available on the master PC only.";
            return;
        }

        try
        {
            // Each tuple gives a class's name, ET range, tree type string and class index string.
            var classDefs = new (string Name, decimal MinET, decimal MaxET, string TreeType, string ClassIndex)[]
            {
                ("Top Dragster",    6.00M, 7.99M,  "03", "1"),
                ("Super Pro",       7.00M, 9.99M,  "03", "1"),
                ("Pro",             9.00M, 11.99M, "04", "1"),
                ("Super Street",    10.00M, 12.99M, "04", "1"),
                ("Sportsman",       11.00M, 14.99M, "04", "1"),
                ("Street",          12.00M, 16.99M, "04", "1"),
                ("Junior Dragster", 7.90M, 11.99M, "04", "1"),
                ("Trophy",          13.00M, 19.99M, "04", "0"),
            };

            // Maps class name to its entity so the driver loop below can find each class's Id.
            var createdClasses = new Dictionary<string, ClassEntity>();
            foreach (var c in classDefs)
            {
                // A class with the same name is reused even if soft-deleted: IgnoreQueryFilters
                // lets the lookup see it, and IsDeleted is reset to false.
                var ctx = data.GetContext();
                var existing = ctx.Classes.IgnoreQueryFilters().FirstOrDefault(x => x.Name == c.Name);
                if (existing != null)
                {
                    existing.IsDeleted = false;
                    existing.MinET = c.MinET;
                    existing.MaxET = c.MaxET;
                    existing.TreeType = c.TreeType;
                    existing.ClassIndex = c.ClassIndex;
                    ctx.SaveChanges();
                }
                else
                {
                    existing = data.CreateClass(new ClassEntity
                    {
                        Name = c.Name,
                        MinET = c.MinET,
                        MaxET = c.MaxET,
                        TreeType = c.TreeType,
                        ClassIndex = c.ClassIndex,
                    });
                }
                // Whether found or created, the class is recorded under its name.
                createdClasses[c.Name] = existing;
            }

            // A new event dated today is created on every run.
            var evt = data.CreateEvent("Sample Race Day", "Thunder Valley Dragway", DateTime.Today);

            var firstNames = new[] { "John","Sarah","Mike","Emily","Jake","Lisa","Chris","Amy","Tyler","Katie",
                "Dan","Rachel","Tom","Jessica","Ryan","Nicole","Brandon","Ashley","Kyle","Megan",
                "Steve","Laura","Brian","Samantha","Derek","Heather","Kevin","Amanda","Jason",
                "Brittany","Matt","Tiffany","Jeff","Stephanie","Scott","Christina","Mark","Lauren","Eric","Michelle",
                "Andrew","Kimberly","Josh","Angela","Travis","Melissa","Cody","Andrea","Dustin","Crystal" };
            var lastNames = new[] { "Thunder","Lightning","Blaze","Storm","Nitro","Torque","Gear","Fuel","Speed","Burnout",
                "Hammer","Steel","Flash","Bolt","Rider","Smoke","Power","Turbo","Chrome","Piston",
                "Axle","Clutch","Throttle","Boost","Venom","Rocket","Flame","Drift","Grind","Rush",
                "Stone","Hawk","Wolf","Fox","Bear","Colt","Maverick","Raven","Steele","Cross" };
            var homeCities = new[] { "Dallas", "Austin", "Houston", "Phoenix", "Denver", "Atlanta", "Nashville", "Charlotte",
                "Memphis", "Tulsa", "Tampa", "Orlando", "Miami", "Indianapolis", "Columbus", "Detroit",
                "Chicago", "Milwaukee", "St Louis", "Kansas City", "Oklahoma City", "Las Vegas", "Reno", "Portland" };
            // Indexed together with homeCities (both hold 24 entries), so the same index gives a
            // matching city and state.
            var homeStates = new[] { "TX", "TX", "TX", "AZ", "CO", "GA", "TN", "NC",
                "TN", "OK", "FL", "FL", "FL", "IN", "OH", "MI",
                "IL", "WI", "MO", "MO", "OK", "NV", "NV", "OR" };
            var carMakes = new[] { "Chevrolet", "Ford", "Dodge", "Pontiac", "Plymouth", "Buick", "Oldsmobile", "AMC" };
            var carModels = new[] { "Camaro", "Mustang", "Challenger", "Nova", "Fairlane", "Barracuda", "Firebird", "Corvette",
                "Chevelle", "Dart", "GTO", "442", "Charger", "Roadrunner", "El Camino", "Maverick" };
            var engines = new[] { "LS3 6.2L", "Coyote 5.0L", "Hemi 6.4L", "SBC 383", "FE 427", "440 Six Pack",
                "455 HO", "LS7 7.0L", "BBC 454", "SBF 351W", "Hemi 426", "SBC 350", "BBF 460", "Buick 455", "Olds 455", "AMC 390" };

            // Drivers per class and their dial-in range; the counts add up to 368 drivers,
            // numbered 100 to 467.
            var classDrivers = new[]
            {
                ("Top Dragster", 16, 6.50M, 7.80M),
                ("Super Pro", 32, 7.50M, 9.80M),
                ("Pro", 32, 9.50M, 11.80M),
                ("Super Street", 24, 10.50M, 12.50M),
                ("Sportsman", 200, 11.50M, 14.50M),
                ("Street", 24, 13.00M, 16.00M),
                ("Junior Dragster", 16, 7.90M, 10.50M),
                ("Trophy", 24, 14.00M, 18.00M),
            };

            // A fixed seed gives the same sequence of names and numbers on each run within one
            // runtime.
            var rng = new Random(42);
            int driverNum = 100;
            int totalDrivers = 0;
            // Two practice runs per driver give 736 runs in all.
            const int runsPerDriver = 2;

            var photosDir = Path.Combine(_fileService.DataDirectory, "photos");
            // CreateDirectory does nothing when the folder already exists.
            Directory.CreateDirectory(photosDir);

            // Stock photos shipped beside the executable are copied in turn;
            // without them each driver gets a generated initials card.
            var samplePhotosDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources", "SamplePhotos");
            // Without the folder the list is empty and every driver gets a generated card instead.
            var samplePhotos = Directory.Exists(samplePhotosDir)
                ? Directory.GetFiles(samplePhotosDir, "*.jpg")
                : Array.Empty<string>();

            foreach (var (className, driverCount, minDial, maxDial) in classDrivers)
            {
                // Every name in classDrivers must also be in classDefs, or this dictionary lookup
                // throws.
                var cls = createdClasses[className];
                // Junior Dragster drivers get a fixed make, model and engine instead of random
                // picks.
                var isJunior = className == "Junior Dragster";

                for (int i = 0; i < driverCount; i++)
                {
                    var first = firstNames[rng.Next(firstNames.Length)];
                    var last = lastNames[rng.Next(lastNames.Length)];
                    var name = $"{first} {last}";
                    var num = driverNum.ToString();
                    driverNum++;
                    // A single random index serves both the city and the state.
                    var cityIdx = rng.Next(homeCities.Length);
                    var make = isJunior ? "Half Scale" : carMakes[rng.Next(carMakes.Length)];
                    var model = isJunior ? "Dragster" : carModels[rng.Next(carModels.Length)];
                    var engine = isJunior ? "Briggs 5HP" : engines[rng.Next(engines.Length)];

                    var dialSpread = maxDial - minDial;
                    // Uniform within the class range, rounded to three decimals: with range 11.50
                    // to 14.50 and NextDouble 0.5, dial = 11.50 + 0.5 × 3.00 = 13.000.
                    var dial = Math.Round(minDial + (decimal)rng.NextDouble() * dialSpread, 3);

                    string photoPath;
                    if (samplePhotos.Length > 0)
                    {
                        // The stock photos are used in turn: with 10 photos, the 11th driver gets
                        // the first photo again.
                        var photoSource = samplePhotos[totalDrivers % samplePhotos.Length];
                        photoPath = Path.Combine(photosDir, "driver_" + num + ".jpg");
                        // The copy overwrites an existing file of the same driver number.
                        File.Copy(photoSource, photoPath, true);
                    }
                    else
                    {
                        // The generator reuses an existing PNG for the number and draws a new card
                        // otherwise.
                        photoPath = GenerateDriverPhoto(photosDir, num, first, last, rng);
                    }

                    var driver = data.CreateDriver(new DriverEntity
                    {
                        Number = num, Name = name, ClassId = cls.Id,
                        DialIn = dial,
                        PhotoPath = photoPath,
                        Custom1 = homeCities[cityIdx],
                        Custom2 = homeStates[cityIdx],
                        Custom3 = model,
                        Custom4 = make,
                        Custom5 = engine
                    });

                    // Each driver is registered for the sample event with the class and dial-in
                    // just chosen.
                    data.Register(evt.Id, driver.Id, cls.Id, dial);

                    totalDrivers++;

                    // Practice passes for each sample driver so the Practice
                    // standings have data straight away.
                    for (int run = 0; run < runsPerDriver; run++)
                    {
                        // Each ET lies between dial − 0.2 and dial + 0.4, so some runs break out
                        // and most run over.
                        var et = dial + (decimal)(rng.NextDouble() * 0.6 - 0.2);
                        var rt = 0.010M + (decimal)(rng.NextDouble() * 0.4);
                        // Speed falls as ET rises: ET 12.0 gives 100 + 3 × 8 = 124 mph, plus up to
                        // 5 more.
                        var mph = 100M + (15.0M - et) * 8M + (decimal)(rng.NextDouble() * 5);
                        data.SaveResult(new ResultEntity
                        {
                            EventId        = evt.Id,
                            DriverId       = driver.Id,
                            ClassId        = cls.Id,
                            Mode           = nameof(RunMode.Practice),
                            Lane           = run % 2 == 0 ? nameof(Lane.Left) : nameof(Lane.Right),
                            DriverName     = name,
                            ClassName      = className,
                            ET             = Math.Round(et, 4),
                            Speed          = Math.Round(mph, 2),
                            RT             = Math.Round(rt, 4),
                            DialIn         = dial,
                            Ft60           = Math.Round(1.0M + (decimal)(rng.NextDouble() * 0.4), 4),
                            Ft330          = Math.Round(et * 0.38M, 4),
                            Ft660          = Math.Round(et * 0.65M, 4),
                            Speed660       = Math.Round(mph * 0.82M, 2),
                            IsAccepted     = true,
                            AcceptedAt     = DateTime.Now
                        });
                    }
                }
            }

            // The counts come from the loop totals and the class table, so they match what was
            // written.
            StatusMessage = $"Sample data created: {totalDrivers} drivers, {classDefs.Length} classes, " +
                            $"{totalDrivers * runsPerDriver} practice runs";
            _auditService?.LogSystemEvent("Sample data created");
        }
        catch (Exception ex)
        {
            // Surface the deepest cause — EF SaveChanges wraps real failures
            // (constraint violation, disk full, READONLY file) inside a generic
            // "an error occurred while updating the entries" exception, and the
            // operator has no other way to discover what actually failed.
            var detail = ex.InnerException != null ? ex.Message + " → " + ex.InnerException.Message : ex.Message;
            // The log keeps the whole exception, while the status shows the message with the inner
            // cause, if any.
            AppLogger.Error("Sample", "Sample data creation failed", ex);
            StatusMessage = $"Error creating sample data: {detail}";
        }
    }

    /// <summary>
    /// Master-only. It hard-deletes every row of the listed tables, not only the sample rows, then
    /// deletes the photos folder.
    /// </summary>
    private void OnRemoveSampleData()
    {
        var data = Main?.Database;
        if (data is null)
        {
            StatusMessage = "Sample data is available on the master PC only.";
            return;
        }

        try
        {
            // One context is used for all removals, so they are saved together.
            var ctx = data.GetContext();

            // Physically purge every row rather than soft-deleting, so a fresh
            // sample run can reuse the same driver numbers.
            ctx.BracketPairings.RemoveRange(ctx.BracketPairings);
            ctx.Brackets.RemoveRange(ctx.Brackets);
            ctx.Results.RemoveRange(ctx.Results);
            ctx.StagingSlots.RemoveRange(ctx.StagingSlots);
            ctx.Registrations.RemoveRange(ctx.Registrations);
            ctx.Drivers.RemoveRange(ctx.Drivers);
            ctx.Classes.RemoveRange(ctx.Classes);
            ctx.Events.RemoveRange(ctx.Events);
            // A single SaveChanges applies every removal together.
            ctx.SaveChanges();
            data.Audit("SYS", nameof(AuditAction.Cleared), "Database", null, "All sample data removed");

            // Remove the photos folder too, so the next sample run starts clean.
            var photosDir = Path.Combine(_fileService.DataDirectory, "photos");
            // The whole photos folder is deleted recursively, whatever files it holds.
            if (Directory.Exists(photosDir))
                Directory.Delete(photosDir, true);
            StatusMessage = "All sample data removed";
        }
        catch (Exception ex)
        {
            // Errors are shown only on the status line, without logging.
            StatusMessage = $"Error removing sample data: {ex.Message}";
        }
    }

    /// <summary>
    /// Draws a 200 × 200 PNG card with the driver's initials on a random background and "#number"
    /// along the bottom. An existing file for that number is returned unchanged.
    /// </summary>
    private static string GenerateDriverPhoto(string photosDir, string number, string first, string last, Random rng)
    {
        var photoPath = Path.Combine(photosDir, $"driver_{number}.png");
        if (File.Exists(photoPath)) return photoPath;

        const int size = 200;
        // The background comes from the eight PhotoColors entries, using the shared Random so the
        // sequence is repeatable.
        var bg = PhotoColors[rng.Next(PhotoColors.Length)];
        // The initials are the first character of each name: "Sarah Storm" gives "SS".
        var initials = $"{first[0]}{last[0]}";

        var dv = new System.Windows.Media.DrawingVisual();
        using (var dc = dv.RenderOpen())
        {
            dc.DrawRectangle(new System.Windows.Media.SolidColorBrush(bg), null,
                new System.Windows.Rect(0, 0, size, size));

            var typeface = new System.Windows.Media.Typeface(
                new System.Windows.Media.FontFamily("Segoe UI"),
                System.Windows.FontStyles.Normal,
                System.Windows.FontWeights.Bold,
                System.Windows.FontStretches.Normal);

            var ft = new System.Windows.Media.FormattedText(
                initials, System.Globalization.CultureInfo.InvariantCulture,
                System.Windows.FlowDirection.LeftToRight,
                typeface, 80, System.Windows.Media.Brushes.White,
                96);
            var w = ft.Width;
            var h = ft.Height;
            // The initials are centered: text 100 wide and 60 tall sits at ((200 − 100) / 2, (200
            // − 60) / 2) = (50, 70).
            dc.DrawText(ft, new System.Windows.Point((size - w) / 2, (size - h) / 2));

            var numberFt = new System.Windows.Media.FormattedText(
                "#" + number, System.Globalization.CultureInfo.InvariantCulture,
                System.Windows.FlowDirection.LeftToRight,
                new System.Windows.Media.Typeface(
                    new System.Windows.Media.FontFamily("Segoe UI"),
                    System.Windows.FontStyles.Normal,
                    System.Windows.FontWeights.SemiBold,
                    System.Windows.FontStretches.Normal),
                20, new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromArgb(0xCC, 0xFF, 0xFF, 0xFF)),
                96);
            var nw = numberFt.Width;
            var nh = numberFt.Height;
            // The number is centered horizontally and placed 8 pixels above the bottom edge.
            dc.DrawText(numberFt, new System.Windows.Point((size - nw) / 2, size - nh - 8));
        }

        // At 96 DPI one device-independent unit is one pixel, so the 200-unit drawing fills the
        // 200-pixel bitmap.
        var bmp = new System.Windows.Media.Imaging.RenderTargetBitmap(size, size, 96, 96,
            System.Windows.Media.PixelFormats.Pbgra32);
        bmp.Render(dv);

        var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
        encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bmp));
        // File.Create overwrites any existing file; the stream is disposed when the method
        // returns.
        using var fs = File.Create(photoPath);
        encoder.Save(fs);
        return photoPath;
    }

    /// <summary>
    /// The key is what is stored per role by SetRolePermissions; the label is only shown in the
    /// permissions grid.
    /// </summary>
    private static readonly (string key, string label)[] AllScreens =
    [
        ("RunEvent",            "Run Event"),
        ("RaceControl",         "Race Control"),
        ("Staging",             "Staging Queue"),
        ("Announcer",           "Announcer"),
        ("ClassDriver",         "Classes & Drivers"),
        ("DVR",                 "Driver Registration"),
        ("Practice",            "Practice Standings"),
        ("Qualify",             "Qualify Standings"),
        ("Ladder",              "Ladder Eliminations"),
        ("NoLadder",            "No-Ladder Eliminations"),
        ("ChicagoShootout",     "Chicago Shootout"),
        ("Settings",            "System Settings"),
        ("AlignSensor",         "Align Sensors"),
        ("Tools",               "2750 Diagnostic Tools"),
        ("Event",               "Events"),
        ("PreRegistration",     "Pre-Registrations"),
        ("PrinterSetup",        "Printer Setup"),
        ("ScoreboardControl",   "Scoreboard Control"),
        ("Utilities",           "Utilities"),
        ("RunHistory",          "Run History"),
        ("Reports",             "Reports"),
        ("LiveTimingSetup",     "Live Timing Setup")
    ];

    /// <summary>
    /// Background choices for generated driver cards.
    /// </summary>
    private static readonly System.Windows.Media.Color[] PhotoColors =
    [
        System.Windows.Media.Color.FromRgb(192, 57, 43),
        System.Windows.Media.Color.FromRgb(41, 128, 185),
        System.Windows.Media.Color.FromRgb(39, 174, 96),
        System.Windows.Media.Color.FromRgb(142, 68, 173),
        System.Windows.Media.Color.FromRgb(211, 84, 0),
        System.Windows.Media.Color.FromRgb(22, 160, 133),
        System.Windows.Media.Color.FromRgb(44, 62, 80),
        System.Windows.Media.Color.FromRgb(243, 156, 18)
    ];

    /// <summary>
    /// Rebuilds the port list from the ports found, then adds the configured ports that were not
    /// found, so selectors still show what is set.
    /// </summary>
    public void RefreshPorts()
    {
        AvailablePorts.Clear();
        AvailablePorts.Add("- none -");
        foreach (var port in SerialPortService.GetAvailablePorts())
            AvailablePorts.Add(port);

        // A genuinely configured port can be absent from the enumeration (USB
        // cable unplugged, driver installed after app start) — keep it visible
        // so the operator still sees what's configured. The placeholder "- none -"
        // and any blank value are excluded because the dropdown already covers them.
        var saved = new[]
        {
            _config.DataCommPort,
            _config.DataCommPort2,
            _config.ScoreboardOutSerialPort,
            _config.ScoreboardOutSerialRightPort,
        };
        foreach (var p in saved)
        {
            // Blanks and the placeholder are skipped, and Contains prevents duplicates, such as
            // the same port set in two fields.
            if (string.IsNullOrWhiteSpace(p) || p == "- none -") continue;
            if (!AvailablePorts.Contains(p)) AvailablePorts.Add(p);
        }
    }

    /// <summary>
    /// Opens the log viewer without blocking the app, owned by the main window when there is one.
    /// </summary>
    private void OnOpenLog()
    {
        var viewer = new Views.LogViewerWindow
        {
            Owner = System.Windows.Application.Current?.MainWindow
        };
        viewer.Show();
    }

    // ---- Database backup & restore ----

    private void OnBackupDatabase()
    {
        // Clients don't own the database file (the master does), so the
        // Backup/Restore buttons no-op rather than back up nothing.
        var data = Main?.Database;
        // Clients have no local Database, so the command returns with a message.
        if (data is null)
        {
            StatusMessage = "Backups run on the master PC only.";
            return;
        }

        StatusMessage = "Creating database backup...";
        // A null path means the backup failed; details are in the log.
        var path = data.CreateBackup("manual");
        if (path is null)
        {
            StatusMessage = "Backup FAILED — check log file for details";
            System.Windows.MessageBox.Show("Database backup failed. Check the log file for details.", "Backup Failed",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            return;
        }

        // The status shows just the file name, while the audit entry keeps the full path.
        StatusMessage = $"Backup created: {Path.GetFileName(path)}";
        _auditService?.LogSystemEvent($"Manual database backup: {path}");
    }

    /// <summary>
    /// Picks a backup file, confirms, then asks the database service to restore it; a restart is
    /// advised afterwards so every screen reloads.
    /// </summary>
    private void OnRestoreDatabase()
    {
        var data = Main?.Database;
        if (data is null)
        {
            StatusMessage = "Restore runs on the master PC only.";
            return;
        }

        // Default the picker to the backups folder so operators don't hunt
        // around for the right file.
        var dlg = new OpenFileDialog
        {
            Title = "Restore database from backup",
            Filter = "Database backups|*.db|All files|*.*",
            InitialDirectory = Directory.Exists(data.BackupDirectory) ? data.BackupDirectory : string.Empty
        };
        // Cancelling the picker leaves the status unchanged.
        if (dlg.ShowDialog() != true) return;

        var confirm = System.Windows.MessageBox.Show(
            "Restore the database from:\n\n" + Path.GetFileName(dlg.FileName) +
            "\n\nThis REPLACES all current data with the backup. A 'pre-restore' safety backup is taken first, " +
            "and you should restart the app afterward so every screen reloads.\n\nContinue?",
            "Restore Database",
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Warning,
            System.Windows.MessageBoxResult.No);
        if (confirm != System.Windows.MessageBoxResult.Yes)
        {
            StatusMessage = "Restore cancelled";
            return;
        }

        StatusMessage = "Restoring database...";
        // RestoreFromBackup reports success as a bool; on false the message says current data is
        // unchanged.
        if (data.RestoreFromBackup(dlg.FileName))
        {
            StatusMessage = "Database restored — please restart the application.";
            _auditService?.LogSystemEvent($"Database restored from {dlg.FileName}");
            System.Windows.MessageBox.Show(
                "Database restored successfully.\n\nPlease restart the application so all screens reload the restored data.",
                "Restore Complete",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
        }
        else
        {
            StatusMessage = "Restore FAILED — current data unchanged. Check the log file.";
            System.Windows.MessageBox.Show("Restore failed. Your current data was not changed. Check the log file for details.",
                "Restore Failed", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Disposes the TCP server if one was created.
    /// </summary>
    public void Cleanup()
    {
        _tcpServer?.Dispose();
    }

    // ---- Results cloud (opt-in, Settings → Results Cloud group) ----

    /// <summary>Bound to the CloudPublishEnabled CheckBox; the change goes straight
    /// to the cloud settings.</summary>
    public bool CloudPublishEnabled
    {
        // Reads and writes go through Main.CloudSettings, not Config; with no Main it reads false
        // and ignores writes.
        get => Main?.CloudSettings.PublishEnabled ?? false;
        set
        {
            if (Main is null) return;
            // The getter is compared so an unchanged value raises no notification and no status
            // message.
            if (CloudPublishEnabled == value) return;
            Main.CloudSettings.PublishEnabled = value;
            OnPropertyChanged();
            // CloudStatus depends on the flag, so it is re-raised as well.
            OnPropertyChanged(nameof(CloudStatus));
            StatusMessage = value
                ? "Cloud publishing ENABLED — data will be sent to VelbeTia"
                : "Cloud publishing disabled";
        }
    }

    public string CloudTrackName
    {
        // Null input is stored as an empty string.
        get => Main?.CloudSettings.TrackName ?? string.Empty;
        set
        {
            if (Main is null) return;
            if (CloudTrackName == value) return;
            Main.CloudSettings.TrackName = value ?? string.Empty;
            OnPropertyChanged();
        }
    }

    public string CloudApiBaseUrl
    {
        // When Main is null the getter returns a fixed default address, and writes are ignored.
        get => Main?.CloudSettings.ApiBaseUrl ?? "https://api.velbetia.example";
        set
        {
            if (Main is null) return;
            if (CloudApiBaseUrl == value) return;
            Main.CloudSettings.ApiBaseUrl = value ?? string.Empty;
            OnPropertyChanged();
        }
    }

    /// <summary>First 8 chars + ellipsis once registered (enough to recognize the
    /// install in support tickets without printing the full secret onscreen).</summary>
    public string CloudInstallKeyDisplay
    {
        // Shows "— not registered —" for a blank key, a key shorter than 8 characters as it is,
        // and otherwise its first 8 characters plus an ellipsis.
        get
        {
            var key = Main?.CloudSettings.InstallKey;
            if (string.IsNullOrWhiteSpace(key)) return "— not registered —";
            if (key.Length < 8) return key;
            return key[..8] + "…";
        }
    }

    /// <summary>Operator-facing "are we publishing or stuck?" line: queue depth from
    /// the outbox and the last successful publish time.</summary>
    public string CloudStatus
    {
        // Combines the queue count and the last publish time, for instance "3 pending · last
        // published 5m ago", or just "Disabled" when publishing is off.
        get
        {
            if (Main is null) return "initializing…";
            if (!Main.CloudSettings.PublishEnabled) return "Disabled";
            var pending = Main.CloudPublisher.QueuedCount;
            var last = Main.CloudSettings.LastPublishedUtc;
            var queueText = pending == 0 ? "queue empty" : $"{pending} pending";
            var lastText  = last is null ? "never published" : $"last published {FormatRelative(last.Value)}";
            return queueText + " · " + lastText;
        }
    }

    /// <summary>
    /// Gives a relative time for under a day: 45 seconds gives "45s ago", 90 minutes gives "1h
    /// ago", and 30 hours gives the local date and time.
    /// </summary>
    private static string FormatRelative(DateTime utc)
    {
        var delta = DateTime.UtcNow - utc;
        // The casts truncate, so 119 seconds falls into the minute branch as "1m ago".
        if (delta.TotalSeconds < 60)  return $"{(int)delta.TotalSeconds}s ago";
        if (delta.TotalMinutes < 60)  return $"{(int)delta.TotalMinutes}m ago";
        if (delta.TotalHours   < 24)  return $"{(int)delta.TotalHours}h ago";
        return utc.ToLocalTime().ToString("yyyy-MM-dd HH:mm");
    }

    public ICommand TestCloudConnectionCommand =>
        new RelayCommand(async _ => await OnTestCloudConnection());

    public ICommand ResetCloudIdentityCommand =>
        new RelayCommand(_ => OnResetCloudIdentity());

    /// <summary>
    /// Needs a track name, then registers through the cloud publisher; a blank key means failure,
    /// and on success the key display and status are refreshed.
    /// </summary>
    private async Task OnTestCloudConnection()
    {
        if (Main is null) return;
        if (string.IsNullOrWhiteSpace(CloudTrackName))
        {
            StatusMessage = "Enter a track name before testing the connection";
            return;
        }
        StatusMessage = "Cloud: testing connection…";
        // EnsureRegisteredAsync returns the install key, or a blank value when registration fails.
        var key = await Main.CloudPublisher.EnsureRegisteredAsync();
        if (string.IsNullOrWhiteSpace(key))
        {
            StatusMessage = "Cloud: connection failed — check API URL and network (see log for details)";
            return;
        }
        OnPropertyChanged(nameof(CloudInstallKeyDisplay));
        OnPropertyChanged(nameof(CloudStatus));
        // Only the first 8 characters of the key are shown.
        StatusMessage = $"Cloud: connected · install key registered ({key[..8]}…)";
    }

    /// <summary>
    /// Clears the cloud install identity after a Yes, which defaults to No, so the next publish
    /// registers again.
    /// </summary>
    private void OnResetCloudIdentity()
    {
        if (Main is null) return;
        var confirm = System.Windows.MessageBox.Show(
            "Reset cloud identity?\n\nThis clears the install key and machine identifier so this install re-registers with the cloud on its next publish attempt.\n\nUse this after cloning from a golden image so each machine gets its own identity.",
            "Reset Cloud Identity",
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Warning,
            System.Windows.MessageBoxResult.No);
        if (confirm != System.Windows.MessageBoxResult.Yes) return;

        // The key display and status are refreshed afterwards, so the key shows as not registered.
        Main.CloudSettings.ResetIdentity();
        OnPropertyChanged(nameof(CloudInstallKeyDisplay));
        OnPropertyChanged(nameof(CloudStatus));
        StatusMessage = "Cloud identity reset — will re-register on next publish";
    }

}
