using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using VelbeTia.Contracts;
using VelbeTia.Scoreboard;
using WelriLix.Data;
using WelriLix.Data.Api;
using WelriLix.Helpers;
using WelriLix.Models;
using WelriLix.Services;

namespace WelriLix.ViewModels;

/// <summary>
/// Shell view model. It builds every screen view model, wires them together, gates navigation by
/// role, runs idle logout, and relays results to the web server, cloud, printers and scoreboard
/// outputs. Cloud and Landavel publishers exist only on a master PC.
/// </summary>
public class MainViewModel : ViewModelBase, IDisposable
{
    private bool _disposed;

    // The installed package revision (e.g. "v1.0.31"), resolved once and shown next to the
    // app name so the revision a PC is running is readable at a glance.
    public static readonly string SoftwareRevision = ResolveSoftwareRevision();

    private readonly FileService _fileService;
    private readonly IDataService _database;
    private readonly DatabaseService? _localDb;  // null on a client PC (database accessed remotely)
    private readonly CloudSettings? _cloudSettings;
    private readonly CloudPublisher? _cloudPublisher;
    private readonly CloudLivePublisher? _cloudLivePublisher;
    private readonly CloudRegistrationService? _cloudRegistration;
    private readonly ResultsPublisher _resultsPublisher = new();
    private readonly ScoreboardOutputService _scoreboardOutput = new();
    private readonly LiveTimingService _liveTimingService = new();
    public ResultsPublisher ResultsPublisher => _resultsPublisher;
    public ScoreboardOutputService ScoreboardOutput => _scoreboardOutput;
    public CloudSettings? CloudSettings => _cloudSettings;
    public CloudPublisher? CloudPublisher => _cloudPublisher;
    public CloudLivePublisher? CloudLivePublisher => _cloudLivePublisher;
    public CloudRegistrationService? CloudRegistration => _cloudRegistration;
    private readonly LandavelResultPublisher? _landavelResultPublisher;
    public LandavelResultPublisher? LandavelResultPublisher => _landavelResultPublisher;

    private UserControl? _currentView;
    private bool _webServerRunning;
    private UserEntity? _currentUser;
    private int _liveScreenIndex;
    private System.Windows.Threading.DispatcherTimer? _idleTimer;

    /// <summary>
    /// Reads the packaged app's installed Version from its package full name, falls back to the
    /// assembly version, and finally "v0.0.0" if neither is available.
    /// </summary>
    private static string ResolveSoftwareRevision()
    {
        try
        {
            int length = 512;
            var name = new StringBuilder(length);
            if (GetCurrentPackageFullName(ref length, name) == 0)
            {
                var parts = name.ToString().Split('_');
                if (parts.Length >= 2 && parts[1].Length > 0)
                    return "v" + parts[1];
            }
        }
        catch { /* not running as a packaged app, or the API isn't available */ }

        var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
        return version is not null ? $"v{version.Major}.{version.Minor}.{version.Build}" : "v0.0.0";
    }

    [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern int GetCurrentPackageFullName(ref int packageFullNameLength, System.Text.StringBuilder packageFullName);

    public IDataService DataService => _database;
    public DatabaseService? Database => _localDb;

    /// <summary>True only on a master PC, which holds the database locally. A client PC has no
    /// database of its own, so the master-only screens are not meaningful there.</summary>
    public bool IsMasterOnlyAvailable => _localDb is not null;

    // Detached window management
    private readonly Dictionary<string, Window> _detachedWindows = new();
    private readonly Dictionary<string, UserControl> _viewCache = new();
    private bool _webServerWired;
    private readonly WebServerService _webServer = new();

    // Navigation
    private string _currentScreenKey = string.Empty;
    private string _statusText = "Ready";
    /// <summary>
    /// Starts empty. OnNavigate treats an empty set as no restriction.
    /// </summary>
    private HashSet<string> _allowedScreens = new(StringComparer.OrdinalIgnoreCase);
    private string _currentRoleName = string.Empty;
    public ObservableCollection<string> AvailableScreens { get; } = new();

    // Idle auto-logout
    private DateTime _lastActivityAt = DateTime.Now;

    /// <summary>
    /// Order matters: child view models are built before config is applied to them, and
    /// cross-references and event handlers are wired after both.
    /// </summary>
    public MainViewModel(FileService fileService, IDataService database)
    {
        _fileService = fileService;
        _database = database;
        // The concrete database type alone decides master versus client. Every cloud service below
        // stays null on a client.
        _localDb = database as DatabaseService;  // null on a client PC
        if (_localDb is not null)
        {
            _cloudSettings = new CloudSettings(_localDb);
            _cloudPublisher = new CloudPublisher(_cloudSettings);
            _cloudLivePublisher = new CloudLivePublisher(_cloudSettings);
            _cloudRegistration = new CloudRegistrationService(_cloudSettings, _cloudPublisher, database);
            _landavelResultPublisher = new LandavelResultPublisher(_localDb);
        }

        // Navigation
        NavigateCommand = new RelayCommand(OnNavigate);
        DetachCommand = new RelayCommand(OnDetach);
        OpenInBrowserCommand = new RelayCommand(OnOpenInBrowser);
        QuitCommand = new RelayCommand(_ => OnQuit());
        HelpCommand = new RelayCommand(_ => OnHelp());

        // Initialize child view models with Database service
        RaceControl = new RaceControlViewModel(fileService) { Database = database };
        // Null on a client, so nothing is attached there.
        _landavelResultPublisher?.Attach(RaceControl);
        ClassDriver = new ClassDriverViewModel(fileService) { Database = database };
        DriverRegistration = new DriverRegistrationViewModel(fileService) { Database = database };
        Staging = new StagingViewModel(fileService) { Database = database };
        Scoreboard = new ScoreboardViewModel() { RaceControl = RaceControl };
        Announcer = new AnnouncerViewModel() { RaceControl = RaceControl };
        Announcer.Initialize();
        Announcer.Database = database;
        PracticeStandings = new StandingsViewModel(database, "Practice");
        QualifyStandings = new StandingsViewModel(database, "Qualifying");
        Ladder = new LadderViewModel() { Database = database };
        Ladder.Initialize(fileService);
        NoLadder = new NoLadderViewModel() { Database = database };
        NoLadder.Initialize(fileService);
        Chicago = new ChicagoShootoutViewModel() { Database = database };
        Chicago.Initialize();
        SystemSettings = new SystemSettingsViewModel(fileService);
        SystemSettings.Initialize(new AuditService(fileService.DataDirectory));
        SystemSettings.Main = this;
        SystemSettings.PostInitialize();
        RunEvent = new RunEventViewModel(fileService, this);
        AlignSensor = new AlignSensorViewModel(this);
        Tools = new ToolsViewModel(this);
        Event = new EventViewModel(this);
        PreRegistration = new PreRegistrationViewModel(this);
        PrinterSetup = new PrinterSetupViewModel(this);
        ScoreboardControl = new ScoreboardControlViewModel(this);
        Utilities = new UtilitiesViewModel(this);
        RunHistory = new RunHistoryViewModel(this, database);
        Reports = new ReportsViewModel(this, database);
        LiveTimingSetup = new LiveTimingSetupViewModel(this, fileService);
        QuickStart = new QuickStartViewModel(this);

        // Web server log handler
        _webServer.Log += msg => SetStatusTextOnUi("Web: " + msg);

        // Seed the DB config from the JSON file on first launch
        if (_localDb is not null && !_localDb.GetContext().Config.Any())
        {
            var fileConfig = fileService.LoadConfiguration();
            _localDb.SaveConfiguration(fileConfig);
        }

        // Load config via DataService (routes to DB or JSON as appropriate)
        var config = database.LoadConfiguration();
        Scoreboard.ApplyConfig(config);
        RaceControl.Config = config;
        SystemSettings.Config = config;
        ClassDriver.Config = config;
        SystemSettings.RefreshPorts();

        _resultsPublisher.Configure(config.ApiBaseUrl, config.ApiKey, config.ApiTrackId);
        _scoreboardOutput.Configure(config);

        RefreshScreenList();

        // Wire up cross-component references
        RaceControl.Staging = Staging;
        NoLadder.Staging = Staging;
        NoLadder.RaceControl = RaceControl;
        Chicago.Staging = Staging;
        Chicago.RaceControl = RaceControl;

        // When the 'Next Race' slot is filled, push the matchup to Race Control, put the
        // scoreboard back on its results and force a scoreboard output update.
        Staging.NextUpChanged += slot =>
        {
            // LoadNextUp runs before the snapshots below, which read Race Control's lane fields.
            RaceControl.LoadNextUp(slot);
            Scoreboard.StopVideoAndShowScoreboard();
            // Passes true here. The per-property relay in WireSsePublishing passes false.
            _scoreboardOutput.Publish(SnapshotLane(left: true), SnapshotLane(left: false), SnapshotGeneral(), true);
        };

        // When a run is accepted, the announcer gets FINAL status and the scoreboard video timer starts.
        RaceControl.RunAccepted += () =>
        {
            Announcer.MarkFinal();
            Scoreboard.StartVideoTimer();
        };
        // A race starting brings the scoreboard back onto its results.
        RaceControl.RaceStarting += () => Scoreboard.StopVideoAndShowScoreboard();

        // When results are saved, publish them and print timeslips
        RaceControl.ResultsSaved += OnResultsSaved;
        // Auto-advance eliminations brackets when a run produces an unambiguous winner
        RaceControl.ResultsSaved += (left, right) => TryAutoAdvanceBracket(left, right);

        // Results API log handler
        _resultsPublisher.Log += msg => SetStatusTextOnUi("API: " + msg);

        // Cloud service log handlers
        if (_cloudPublisher != null) _cloudPublisher.Log += msg => SetStatusTextOnUi(msg);
        if (_cloudRegistration != null)
        {
            _cloudRegistration.Log += msg => SetStatusTextOnUi(msg);
            _cloudRegistration.PreRegistrationsReceived += _ =>
            {
                // This fires on a background thread — hop to the UI thread
                // before touching any bound state.
                Application.Current?.Dispatcher.BeginInvoke(() => PreRegistration.RefreshPendingCount());
            };
            // Polling starts from the constructor, and only on a master, since _cloudRegistration
            // exists only there.
            _cloudRegistration.StartOrStopPolling();
        }

        // Live timing push to the cloud.
        Staging.NextUpChanged += slot => _cloudLivePublisher?.Publish(BuildStagedEvent(slot));
        // On a client PC _cloudLivePublisher is null and these pushes do nothing. The
        // NextUpChanged cloud push above runs after the earlier NextUpChanged handler.
        RaceControl.RaceStarting += () => _cloudLivePublisher?.Publish(BuildSimpleEvent("run-started"));
        RaceControl.RunAborted += () => _cloudLivePublisher?.Publish(BuildSimpleEvent("run-aborted"));
        RaceControl.ScoreboardCleared += () => _cloudLivePublisher?.Publish(BuildSimpleEvent("scoreboard-cleared"));
    }

    // Results saved: push the pair to the results API and the cloud, stream it to live timing,
    // and print timeslips on every printer set to print on every run.
    private void OnResultsSaved(ResultEntity left, ResultEntity right)
    {
        // Both calls are fire-and-forget. The tasks are discarded, so neither waits for the other
        // and failures are not observed here.
        if (_resultsPublisher.IsEnabled)
        {
            var evt = _database.GetActiveEvent();
            var eventName = evt?.Name ?? "Unknown Event";
            var venue = evt?.Venue ?? "";
            _ = _resultsPublisher.PublishResultAsync(left, eventName, venue);
            _ = _resultsPublisher.PublishResultAsync(right, eventName, venue);
        }

        // Also not awaited. These cloud and stream pushes happen on every save, whether or not a
        // printer is set.
        _cloudPublisher?.PublishResultAsync(left);
        _cloudPublisher?.PublishResultAsync(right);
        _cloudLivePublisher?.Publish(BuildRunCompleteEvent(left, right));
        PublishResultStream(left, right);

        // Only enabled printers flagged PrintOnEveryRun auto-print. An empty list ends the method
        // here, after all publishing above has already been started.
        var enabledPrinters = _database.GetEnabledPrinters().Where(p => p.PrintOnEveryRun).ToList();
        if (enabledPrinters.Count == 0)
        {
            StatusText = "Run saved — no timeslip printer is set to \"print on every run\", so no slip printed. Enable one in Printer Setup, or reprint from Run History.";
            AppLogger.Info("Print", "Run saved but no enabled timeslip printer; skipped auto-print.");
            return;
        }

        // The slip is built from Race Control's last lane results, not from the entities passed
        // in. If either is missing, printing is skipped.
        var leftResult = RaceControl.GetLastResult("Left");
        var rightResult = RaceControl.GetLastResult("Right");
        if (leftResult is null || rightResult is null)
        {
            StatusText = "Run saved, but the timeslip couldn't be built (missing left/right result).";
            return;
        }

        // Config and the printer list are read on the UI thread before Task.Run. Only the printing
        // itself runs on the thread pool.
        var printConfig = _database.LoadConfiguration();
        _ = Task.Run(() =>
        {
            try
            {
                // A new printer service per run. Its Log events arrive on the pool thread, which
                // is why OnPrintLog goes through the dispatcher.
                var printer = new TimeslipPrinterService();
                printer.Log += OnPrintLog;
                printer.PrintRun(leftResult, rightResult, printConfig, enabledPrinters, true, null);
            }
            catch (Exception ex)
            {
                // Print failures end here and only reach the status bar; nothing is rethrown.
                Application.Current?.Dispatcher.BeginInvoke(() => StatusText = "Print error: " + ex.Message);
            }
        });
    }

    /// <summary>
    /// Raised on the printing pool thread, hence the dispatcher hop. Skipped when there is no
    /// Application.
    /// </summary>
    private void OnPrintLog(string msg)
    {
        Application.Current?.Dispatcher.BeginInvoke(() => StatusText = "Print: " + msg);
    }

    // A finished round of Eliminations: the winner advances in the bracket loaded into Staging
    // (Ladder), else in the loaded Chicago Shootout class, else on the no-ladder sheet.
    // Ladder.TryAutoAdvanceWinner refuses anything ambiguous rather than guessing.
    private void TryAutoAdvanceBracket(ResultEntity left, ResultEntity right)
    {
        // This runs as the second ResultsSaved handler, after OnResultsSaved, because it was
        // subscribed second. Only the left lane's Mode decides; the right's is not looked at.
        if (!string.Equals(left.Mode, "Eliminations", StringComparison.OrdinalIgnoreCase)) return;

        // WinLoss is matched trimmed and case-insensitive, so " win " counts as a win and null
        // does not.
        var leftWins = string.Equals(left.WinLoss?.Trim(), "WIN", StringComparison.OrdinalIgnoreCase);
        var rightWins = string.Equals(right.WinLoss?.Trim(), "WIN", StringComparison.OrdinalIgnoreCase);
        if (leftWins == rightWins) return;  // tie, or a pair where neither side is marked WIN

        var winner = leftWins ? left : right;
        var loser = leftWins ? right : left;

        // Ladder format: the bracket loaded in Staging records which one to advance in.
        var bracket = Staging.LoadedBracketName;
        // The ladder is tried first. When TryAutoAdvanceWinner returns false, control falls
        // through to the Chicago and no-ladder checks instead of stopping.
        if (!string.IsNullOrWhiteSpace(bracket)
            && Ladder.TryAutoAdvanceWinner(left.ClassName, bracket, winner.DriverName, loser.DriverName))
        {
            SetStatusTextOnUi($"{winner.DriverName} advances in bracket '{bracket}'");
            return;
        }

        // Chicago Shootout: record the round on the loaded class.
        if (!string.IsNullOrWhiteSpace(Staging.LoadedChicagoClass))
        {
            if (Chicago.ApplyResult(left.ClassName, winner, loser))
                SetStatusTextOnUi($"{winner.DriverName} wins a round in {left.ClassName} Chicago Shootout");
            return;
        }

        // No-ladder format: skip when a ladder bracket is loaded and no no-ladder class is.
        var bracketLoaded = !string.IsNullOrWhiteSpace(bracket);
        var noLadderLoaded = !string.IsNullOrWhiteSpace(Staging.LoadedNoLadderClass);
        // Reached only after the ladder declined. With a bracket loaded but no no-ladder class,
        // the result is left unapplied.
        if (bracketLoaded && !noLadderLoaded)
            return;

        // With neither a bracket nor a Chicago class loaded, the no-ladder sheet is tried even
        // when no no-ladder class is loaded. The status line changes only when ApplyResult reports
        // success.
        if (NoLadder.ApplyResult(left.ClassName, winner.DriverName, loser.DriverName, winner.ET, loser.ET))
            SetStatusTextOnUi($"{winner.DriverName} advances in {left.ClassName} eliminations");
    }

    /// <summary>Builds the cloud payload for a staged matchup: one LiveEntry per lane, carrying
    /// the dial-in.</summary>
    private LiveEventDto BuildStagedEvent(StagingEntry slot)
        => new(
            Kind: "staged",
            Discipline: "drag",
            Timestamp: DateTime.UtcNow,
            ClassName: slot.ClassName,
            SessionName: RaceControl.OperatingMode,
            Entries: new[]
            {
                new LiveEntryDto(slot.LeftDriver ?? string.Empty, null, "Left", slot.ClassName,
                    null, null, null, null, null, false, false, null,
                    LaneMeasurements(dial: slot.LeftDialIn)),
                new LiveEntryDto(slot.RightDriver ?? string.Empty, null, "Right", slot.ClassName,
                    null, null, null, null, null, false, false, null,
                    LaneMeasurements(dial: slot.RightDialIn)),
            },
            SessionMeasurements: null);

    /// <summary>
    /// Positional arguments in LiveEventDto order. Session label, entries, measurements and payload are null,
    /// so a simple event carries only kind, class and mode.
    /// </summary>
    private LiveEventDto BuildSimpleEvent(string kind)
        => new(kind, "drag", DateTime.UtcNow, RaceControl.CurrentClassName,
            RaceControl.OperatingMode, null, null, null, null);

    /// <summary>Builds the cloud payload for a finished pair (results saved): per-lane ET,
    /// win flag, red-light/breakout flags and measurements.</summary>
    private static LiveEventDto BuildRunCompleteEvent(ResultEntity left, ResultEntity right)
    {
        // Empty array when neither flag is set, never null.
        static string[] Flags(ResultEntity e)
        {
            var flags = new List<string>();
            if (e.RedLight) flags.Add("red-light");
            if (e.Breakout) flags.Add("breakout");
            return flags.ToArray();
        }
        // Same trimmed, case-insensitive WIN test as TryAutoAdvanceBracket.
        static bool Won(ResultEntity e) => string.Equals(e.WinLoss?.Trim(), "WIN", StringComparison.OrdinalIgnoreCase);

        // Class and mode come from the left lane, falling back to the right only when the left
        // value is null.
        return new LiveEventDto(
            Kind: "run-complete",
            Discipline: "drag",
            Timestamp: DateTime.UtcNow,
            ClassName: left.ClassName ?? right.ClassName,
            SessionName: left.Mode ?? right.Mode,
            Entries: new[]
            {
                new LiveEntryDto(left.DriverName, null, "Left", left.ClassName, null, left.ET, null, null, null, Won(left), false, Flags(left), LaneMeasurements(left.DialIn, left.RT, left.Speed)),
                new LiveEntryDto(right.DriverName, null, "Right", right.ClassName, null, right.ET, null, null, null, Won(right), false, Flags(right), LaneMeasurements(right.DialIn, right.RT, right.Speed)),
            },
            SessionMeasurements: null);
    }

    /// <summary>
    /// Builds one lane's measurements for the cloud payload: dial-in, reaction time and trap
    /// speed, each only when it has a value.
    /// </summary>
    private static MeasurementDto[] LaneMeasurements(decimal? dial, decimal? rt = null, decimal? speed = null)
    {
        // Returns an empty array, not null, when no value is present. A staged lane with no
        // dial-in sends no measurements.
        var list = new List<MeasurementDto>();
        // Dial-in and reaction time are in seconds, speed in mph.
        if (dial.HasValue) list.Add(new MeasurementDto("dial-in", dial, null, "s"));
        if (rt.HasValue) list.Add(new MeasurementDto("reaction-time", rt, null, "s"));
        if (speed.HasValue) list.Add(new MeasurementDto("speed", speed, null, "mph"));
        return list.ToArray();
    }

    private void PublishResultStream(ResultEntity left, ResultEntity right)
    {
        // Streams only when SystemSettings.Config exists, streaming is on and a host is set.
        // Otherwise no XML is built.
        var cfg = SystemSettings.Config;
        if (cfg is null || !cfg.StreamEnabled || string.IsNullOrWhiteSpace(cfg.StreamHost))
            return;

        var xml = _liveTimingService.BuildStream(BuildStreamData(left, right));
        // Not awaited and given no cancellation token. Send failures are not observed here.
        _ = _liveTimingService.SendStreamAsync(cfg.StreamHost, cfg.StreamPort, xml, default);
    }

    private static LiveTimingData BuildStreamData(ResultEntity l, ResultEntity r)
    {
        // T writes three decimals and S two, e.g. ET 9.87654 gives "9.877" and speed 142.356 gives
        // "142.36". Null becomes an empty string.
        static string T(decimal? d)  => d is not null ? d.Value.ToString("0.000") : string.Empty;
        static string S(decimal? d)  => d is not null ? d.Value.ToString("0.00")  : string.Empty;
        // Flags go out as "YES"/"NO". The winner field is "WIN" or empty, never a loss marker.
        static string YN(bool b)     => b ? "YES" : "NO";
        static string WIN(string? w) => string.Equals(w?.Trim(), "WIN", StringComparison.OrdinalIgnoreCase) ? "WIN" : string.Empty;

        // TimeOfDay is local time, unlike the UTC timestamps on the cloud events.
        return new LiveTimingData
        {
            ClassName    = l.ClassName ?? r.ClassName ?? string.Empty,
            Round        = l.Mode ?? r.Mode ?? string.Empty,
            LeftNumber   = l.CarNumber,
            LeftName     = l.DriverName,
            RightNumber  = r.CarNumber,
            RightName    = r.DriverName,
            LeftET       = T(l.ET),       RightET       = T(r.ET),
            LeftSpeed    = S(l.Speed),    RightSpeed    = S(r.Speed),
            LeftRT       = T(l.RT),       RightRT       = T(r.RT),
            LeftDialIn   = T(l.DialIn),   RightDialIn   = T(r.DialIn),
            Left60       = T(l.Ft60),     Right60       = T(r.Ft60),
            Left330      = T(l.Ft330),    Right330      = T(r.Ft330),
            Left660      = T(l.Ft660),    Right660      = T(r.Ft660),
            Left660Speed = S(l.Speed660), Right660Speed = S(r.Speed660),
            Left1000      = T(l.Ft1000),  Right1000      = T(r.Ft1000),
            Left1000Speed = S(l.Speed1000), Right1000Speed = S(r.Speed1000),
            LeftRedLight = YN(l.RedLight),
            RightRedLight= YN(r.RedLight),
            LeftBreakout = YN(l.Breakout),
            RightBreakout= YN(r.Breakout),
            LeftWinner   = WIN(l.WinLoss),
            RightWinner  = WIN(r.WinLoss),
            Margin       = l.Margin ?? string.Empty,
            TimeOfDay    = DateTime.Now
        };
    }

    // ========================
    // Status
    // ========================

    private void SetStatusTextOnUi(string text)
    {
        // Status messages are raised from background threads;
        // hop to the UI thread before writing the bound StatusText property.
        var dispatcher = Application.Current?.Dispatcher;
        // With no dispatcher, or on the UI thread, the write is immediate. From other threads it
        // is queued, so it can overwrite a status set on the UI thread before the queue runs.
        if (dispatcher is null || dispatcher.CheckAccess())
            StatusText = text;
        else
            dispatcher.BeginInvoke(() => StatusText = text);
    }


    // ========================
    // Navigation
    // ========================

    public string StatusText
    {
        get => _statusText;
        set => SetProperty(ref _statusText, value);
    }

    public UserControl? CurrentView
    {
        get => _currentView;
        set => SetProperty(ref _currentView, value);
    }

    public bool WebServerRunning
    {
        get => _webServerRunning;
        set => SetProperty(ref _webServerRunning, value);
    }

    private bool _offlineMode;
    /// <summary>True while the app runs in offline practice mode; the header shows a banner.</summary>
    public bool OfflineMode
    {
        get => _offlineMode;
        // The banner notification is raised only when OfflineMode actually changes.
        set { if (SetProperty(ref _offlineMode, value)) OnPropertyChanged(nameof(OfflineBannerVisible)); }
    }

    public bool OfflineBannerVisible => OfflineMode;

    private string _activeEventName = string.Empty;
    public string ActiveEventName
    {
        get => _activeEventName;
        set => SetProperty(ref _activeEventName, value);
    }

    /// <summary>Re-reads the active event from the DB and updates the header display.</summary>
    public void RefreshActiveEvent()
    {
        var evt = _database.GetActiveEvent();
        ActiveEventName = evt is not null ? $"Event: {evt.Name}" : "No Active Event";
    }

    // True on a client PC (database accessed through the master).
    private bool _isClientMode;
    public bool IsClientMode
    {
        get => _isClientMode;
        set => SetProperty(ref _isClientMode, value);
    }

    // QuickStart mode: only the QuickStart screens are reachable and there is no sidebar.
    private bool _isQuickStartMode;
    public bool IsQuickStartMode
    {
        get => _isQuickStartMode;
        set
        {
            // Entering QuickStart mode also marks this session as a QuickStart install.
            if (value) IsQuickStartInstall = true;
            if (!SetProperty(ref _isQuickStartMode, value)) return;
            OnPropertyChanged(nameof(HasSidebar));
            OnPropertyChanged(nameof(ShowReturnToQuickStart));
        }
    }

    // True for the life of a QuickStart session, even after leaving the QuickStart screens,
    // so the shortcut back to QuickStart can be shown.
    private bool _isQuickStartInstall;
    public bool IsQuickStartInstall
    {
        get => _isQuickStartInstall;
        private set
        {
            if (!SetProperty(ref _isQuickStartInstall, value)) return;
            OnPropertyChanged(nameof(ShowReturnToQuickStart));
        }
    }

    public bool ShowReturnToQuickStart => IsQuickStartInstall && !IsQuickStartMode;

    // True when the session was signed in automatically; the header then hides the signed-in user.
    private bool _isAutoSignedIn;
    public bool IsAutoSignedIn
    {
        get => _isAutoSignedIn;
        set { if (SetProperty(ref _isAutoSignedIn, value)) OnPropertyChanged(nameof(ShowSignedInUser)); }
    }
    public bool ShowSignedInUser => !IsAutoSignedIn;

    /// <summary>
    /// A new RelayCommand is built on every read of this property, as with LogoutCommand.
    /// </summary>
    public ICommand ReturnToQuickStartCommand => new RelayCommand(_ =>
    {
        IsQuickStartMode = true;
        // IsQuickStartMode is set first so LandingScreen resolves to a QuickStart screen and
        // OnNavigate's QuickStart gate lets it through.
        OnNavigate(LandingScreen);
        StatusText = "QuickStart";
    });

    /// <summary>Switches the app into offline practice mode.</summary>
    public void EnterOfflineMode()
    {
        OfflineMode = true;
        RaceControl.OfflineMode = true;
        // Offline forces Practice mode. ExitOfflineMode leaves OperatingMode as it is.
        RaceControl.OperatingMode = "Practice";
        StatusText = "OFFLINE MODE — Practice without timing hardware";
    }

    public void ExitOfflineMode()
    {
        OfflineMode = false;
        RaceControl.OfflineMode = false;
        StatusText = "Online mode restored";
    }

    public int LiveScreenIndex
    {
        get => _liveScreenIndex;
        set => SetProperty(ref _liveScreenIndex, value);
    }

    public void RefreshScreenList()
    {
        AvailableScreens.Clear();
        foreach (var desc in ChildWindow.GetScreenDescriptions()) AvailableScreens.Add(desc);
        // Keeps LiveScreenIndex inside the refreshed list. An out-of-range index falls back to 0,
        // including when the list is empty.
        if (LiveScreenIndex >= AvailableScreens.Count) LiveScreenIndex = 0;
    }

    // Commands
    public ICommand NavigateCommand { get; }
    public ICommand DetachCommand { get; }
    public ICommand OpenInBrowserCommand { get; }
    public ICommand QuitCommand { get; }
    public ICommand HelpCommand { get; }
    /// <summary>Set by the LogoutCommand before the main window closes.</summary>
    public bool LogoutRequested { get; set; }
    public ICommand LogoutCommand
    {
        get => new RelayCommand(_ =>
        {
            // Set before Close so the close handling can tell logout from quit. OnQuit closes the
            // same window without setting it.
            LogoutRequested = true;
            Window? win = System.Windows.Application.Current?.MainWindow;
            win?.Close();
        });
    }

    public UserEntity? CurrentUser => _currentUser;
    public string CurrentUserDisplayName => _currentUser?.DisplayName ?? "";
    /// <summary>Name of the logged-in user's role (e.g. "System Admin", "Operator").
    /// Empty string when logged out.</summary>
    public string CurrentRoleName => _currentRoleName;
    /// <summary>True only when the signed-in account's role is "System Admin".</summary>
    public bool IsSystemAdmin =>
        string.Equals(_currentRoleName, "System Admin", StringComparison.OrdinalIgnoreCase);
    /// <summary>True when the logged-in role permits exactly one screen.</summary>
    public bool IsSingleScreenRole => _allowedScreens.Count == 1;

    /// <summary>True when more than one screen is reachable (sidebar should render).</summary>
    public bool HasSidebar => !IsQuickStartMode && _allowedScreens.Count > 1;

    /// <summary>Screen key the single-screen roles open into.</summary>
    public string SingleScreenKey =>
        _allowedScreens.Count == 1 ? _allowedScreens.First() : "RunEvent";

    /// <summary>
    /// After SetCurrentUser the set is whatever GetRoleScreenKeys returned, so matching uses that
    /// set's comparer, not necessarily the case-insensitive one the field starts with.
    /// </summary>
    public bool HasPermission(string screenKey) => _allowedScreens.Contains(screenKey);

    public void SetCurrentUser(UserEntity user)
    {
        _currentUser = user;
        _currentRoleName = user.Role?.Name ?? "";
        // Replaces the whole set. HasSidebar, IsSingleScreenRole and SingleScreenKey all derive
        // from it, hence the notifications below.
        _allowedScreens = _database.GetRoleScreenKeys(user.RoleId);
        _database.CurrentUser = user.Username;
        OnPropertyChanged(nameof(CurrentUser));
        OnPropertyChanged(nameof(CurrentUserDisplayName));
        OnPropertyChanged(nameof(CurrentRoleName));
        OnPropertyChanged(nameof(IsSystemAdmin));
        OnPropertyChanged(nameof(IsSingleScreenRole));
        OnPropertyChanged(nameof(HasSidebar));
        OnPropertyChanged(nameof(SingleScreenKey));
        // A fresh sign-in starts a full idle period instead of inheriting the previous session's
        // last activity.
        ResetIdleClock();
    }

    // Idle auto-logout: a DispatcherTimer drives CheckIdle.
    public void StartIdleTimer()
    {
        // Repeat calls do nothing, so one timer serves the whole process.
        if (_idleTimer is not null) return;
        // Checks every 30 s, so logout lands up to 30 s after the limit. With a 10-minute limit
        // and last activity at 12:00:00, the logging-out tick comes between 12:10:00 and 12:10:30.
        _idleTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        _idleTimer.Tick += (_, _) => CheckIdle();
        _idleTimer.Start();
    }

    /// <summary>Any UI interaction resets the idle clock.</summary>
    public void RegisterUserActivity() => _lastActivityAt = DateTime.Now;

    private void ResetIdleClock() => _lastActivityAt = DateTime.Now;

    private void CheckIdle()
    {
        // Auto-signed-in sessions are never idled out.
        if (IsAutoSignedIn) return;
        // A missing config, or 0 or negative minutes, turns idle logout off. It also needs a
        // signed-in user.
        var minutes = SystemSettings?.Config?.IdleLogoutMinutes ?? 0;
        if (minutes <= 0 || _currentUser is null) return;
        if ((DateTime.Now - _lastActivityAt).TotalMinutes < minutes) return;

        // Time's up — reset the clock first so the next tick doesn't fire again.
        _lastActivityAt = DateTime.Now;
        // Goes through LogoutCommand, so LogoutRequested is set and the main window closes exactly
        // as for a manual logout.
        LogoutCommand.Execute(null);
    }

    // ========================
    // Screen view models
    // ========================

    public RaceControlViewModel RaceControl { get; }
    public ClassDriverViewModel ClassDriver { get; }
    public DriverRegistrationViewModel DriverRegistration { get; }
    public StagingViewModel Staging { get; }
    public ScoreboardViewModel Scoreboard { get; }
    public AnnouncerViewModel Announcer { get; }
    public StandingsViewModel PracticeStandings { get; }
    public StandingsViewModel QualifyStandings { get; }
    public LadderViewModel Ladder { get; }
    public NoLadderViewModel NoLadder { get; }
    public ChicagoShootoutViewModel Chicago { get; }
    public SystemSettingsViewModel SystemSettings { get; }
    public RunEventViewModel RunEvent { get; }
    public AlignSensorViewModel AlignSensor { get; }
    public ToolsViewModel Tools { get; }
    public EventViewModel Event { get; }
    public PreRegistrationViewModel PreRegistration { get; }
    public PrinterSetupViewModel PrinterSetup { get; }
    public ScoreboardControlViewModel ScoreboardControl { get; }
    public UtilitiesViewModel Utilities { get; }
    public RunHistoryViewModel RunHistory { get; }
    public ReportsViewModel Reports { get; }
    public LiveTimingSetupViewModel LiveTimingSetup { get; }
    public QuickStartViewModel QuickStart { get; }

    public bool IsWindowOpen(string key) => _detachedWindows.ContainsKey(key);

    // ========================
    // Navigation
    // ========================

    private void OnNavigate(object? parameter)
    {
        // A null or non-string parameter opens Run Event.
        var screen = parameter as string ?? "RunEvent";

        // Unsaved-edit guard: a screen with unsaved edits can ask before navigating away.
        // Re-navigating to the same screen is never prompted.
        if (!string.Equals(screen, _currentScreenKey, StringComparison.Ordinal)
            && CurrentView?.DataContext is IUnsavedEditGuard guard
            && !guard.ConfirmProceedWithUnsaved())
        {
            return;
        }

        // Role gate: a screen the signed-in role may not open is redirected to the
        // role's single permitted screen (or Run Event). QuickStart screens pass through.
        if (_allowedScreens.Count > 0 && !_allowedScreens.Contains(screen) && !IsQuickStartScreen(screen))
            screen = SingleScreenKey;

        // In QuickStart mode, every non-QuickStart key is replaced by the landing screen, after
        // the role gate has run.
        if (IsQuickStartMode && !IsQuickStartScreen(screen))
            screen = LandingScreen;

        // Data is reloaded on every navigation, cached view or not. A NotSupportedException is
        // reported and the view is still shown.
        LoadScreenData(screen);

        // Reuse a cached view if we've already built one for this screen, rather than
        // constructing a new UserControl on every nav.
        var (view, dc) = GetOrCreateView(screen);
        // An unknown key leaves the current view and screen key unchanged.
        if (view is null) return;
        view.DataContext = dc;

        CurrentView = view;
        _currentScreenKey = screen;
        StatusText = GetScreenTitle(screen);
    }

    private (UserControl? view, object? dc) GetOrCreateView(string screen)
    {
        // Views are built once per key and kept for the life of this object, so a screen keeps its
        // control state between visits. "Practice" and "Qualify" get separate StandingsView
        // instances. Both QuickStart keys get separate views over the same QuickStart view model.
        if (_viewCache.TryGetValue(screen, out var cached))
            return (cached, cached.DataContext);

        var (view, dc) = CreateInlineView(screen);
        if (view is not null)
        {
            view.DataContext = dc;
            _viewCache[screen] = view;
        }
        return (view, dc);
    }

    private (UserControl? view, object? dc) CreateInlineView(string screen)
    {
        return screen switch
        {
            "RunEvent" => (new Views.RunEventView(), RunEvent),
            "RaceControl" => (new Views.RaceControlView(), RaceControl),
            "Staging" => (new Views.StagingView(), Staging),
            "Announcer" => (new Views.AnnouncerView(), Announcer),
            "ClassDriver" => (new Views.ClassDriverView(), ClassDriver),
            "DVR" => (new Views.DriverRegistrationView(), DriverRegistration),
            "Practice" => (new Views.StandingsView(), PracticeStandings),
            "Qualify" => (new Views.StandingsView(), QualifyStandings),
            "Ladder" => (new Views.LadderView(), Ladder),
            "NoLadder" => (new Views.NoLadderView(), NoLadder),
            "ChicagoShootout" => (new Views.ChicagoShootoutView(), Chicago),
            "Settings" => (new Views.SystemSettingsView(), SystemSettings),
            "AlignSensor" => (new Views.AlignSensorView(), AlignSensor),
            "Tools" => (new Views.ToolsView(), Tools),
            "Event" => (new Views.EventView(), Event),
            "PreRegistration" => (new Views.PreRegistrationView(), PreRegistration),
            "PrinterSetup" => (new Views.PrinterSetupView(), PrinterSetup),
            "ScoreboardControl" => (new Views.ScoreboardControlView(), ScoreboardControl),
            "Utilities" => (new Views.UtilitiesView(), Utilities),
            "RunHistory" => (new Views.RunHistoryView(), RunHistory),
            "Reports" => (new Views.ReportsView(), Reports),
            "LiveTimingSetup" => (new Views.LiveTimingSetupView(), LiveTimingSetup),
            "QuickStartSetup" => (new Views.QuickStartSetupView(), QuickStart),
            "QuickStartRace" => (new Views.QuickStartRaceView(), QuickStart),
            _ => (null, null)
        };
    }

    internal static bool IsQuickStartScreen(string screen) =>
        screen is "QuickStartSetup" or "QuickStartRace";

    private static string GetScreenTitle(string screen) => screen switch
    {
        "RunEvent" => "Run Event",
        "RaceControl" => "Race Control",
        "Staging" => "Staging Queue",
        "Announcer" => "Announcer",
        "ClassDriver" => "Classes & Drivers",
        "DVR" => "Driver Registration",
        "Practice" => "Practice Standings",
        "Qualify" => "Qualify Standings",
        "Ladder" => "Ladder Eliminations",
        "NoLadder" => "No-Ladder Eliminations",
        "ChicagoShootout" => "Chicago Shootout",
        "Settings" => "System Settings",
        "AlignSensor" => "Align Sensors",
        "Tools" => "2750 Diagnostic Tools",
        "Event" => "Event Management",
        "PreRegistration" => "Pre-Registrations",
        "PrinterSetup" => "Printer Setup",
        "ScoreboardControl" => "Scoreboard Control",
        "Utilities" => "System Utilities",
        "RunHistory" => "Run History",
        "Reports" => "Reports",
        "LiveTimingSetup" => "Setup Live Timing",
        "QuickStartSetup" => "QuickStart Setup",
        "QuickStartRace" => "QuickStart",
        _ => screen
    };

    // ========================
    // Detached windows
    // ========================

    private void OnDetach(object? parameter)
    {
        var screen = parameter as string ?? "";

        // One window per key. A second detach restores and focuses the existing window.
        if (_detachedWindows.TryGetValue(screen, out var existing))
        {
            if (existing.WindowState == WindowState.Minimized)
                existing.WindowState = WindowState.Normal;
            existing.Activate();
            return;
        }

        // Ensure fresh data before rendering
        LoadScreenData(screen);

        // Create the view and determine a suitable size for the detached window
        var (title, view, dc, minWidth, minHeight) = CreateDetachableScreen(screen);
        if (view is null || dc is null) return;

        // Only the Live scoreboard window receives the selected LiveScreenIndex.
        var child = screen == "Live"
            ? new ChildWindow(screen, title, view, dc, minWidth, minHeight, LiveScreenIndex)
            : new ChildWindow(screen, title, view, dc, minWidth, minHeight);

        child.Closed += (_, _) =>
        {
            // Removing the key lets a later detach build a new window.
            _detachedWindows.Remove(screen);
            StatusText = $"{title} closed";
        };

        _detachedWindows[screen] = child;
        child.Show();
        StatusText = $"{title} detached to window";
    }

    private (string title, UserControl? view, object? dc, double w, double h) CreateDetachableScreen(string screen)
    {
        return screen switch
        {
            // Live scoreboard's minimum detached window size.
            "Live" => ("Live Scoreboard", new Views.ScoreboardView(), Scoreboard, 1680 / 2.5, 672),
            "Tools" => ("2750 Diagnostic Tools", new Views.ToolsView(), Tools, 1100, 750),
            _ => (string.Empty, null, null, 0, 0)
        };
    }

    // ========================
    // Open in Browser
    // ========================

    private void OnOpenInBrowser(object? parameter)
    {
        var screen = parameter as string ?? string.Empty;
        var page = screen switch
        {
            "Announcer" => "announcer.html",
            _ => string.Empty
        };

        if (string.IsNullOrEmpty(page)) return;

        try
        {
            // The browser pages are served on ServerPort + 1, the same port StartWebServer uses.
            // With no config that is 9751.
            var port = (SystemSettings.Config?.ServerPort ?? 9750) + 1;
            var localUrl = $"http://localhost:{port}/{page}";
            // UseShellExecute = true hands the URL to the shell so it opens in the default
            // browser. Without it, .NET tries to start the URL as an executable and throws.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(localUrl) { UseShellExecute = true });
            StatusText = $"Opened {screen} in browser — same view as remote announcers";
        }
        catch (Exception ex)
        {
            StatusText = $"Failed to open browser: {ex.Message}";
        }
    }

    // ========================
    // Remote / cross-PC refresh (DB mode)
    // ========================

    // A write went through the database: notify SSE subscribers and refresh the visible screen.
    private void OnDataWritten(string topic)
    {
        // Publish off the writing thread so it never waits on the SSE client sockets.
        _ = Task.Run(() => { try { _webServer.LiveEvents.Publish("data-changed", new { topic }); } catch (Exception ex) { AppLogger.Warning("Sync", "Publish data-changed failed", ex); } });
        RefreshCurrentScreenOnUi();
    }

    // Background listener thread (client PC): reload the visible screen on the UI thread.
    private void OnRemoteDataChanged() => RefreshCurrentScreenOnUi();

    private void RefreshCurrentScreenOnUi()
    {
        // The key is captured now. If the user navigates before the queued reload runs, the
        // previous screen's data is the one reloaded.
        var screen = _currentScreenKey;
        if (string.IsNullOrEmpty(screen)) return;
        // Exceptions are caught inside the queued call because one thrown there would surface as
        // an unhandled dispatcher exception rather than here.
        System.Windows.Application.Current?.Dispatcher.BeginInvoke(() =>
        {
            try { LoadScreenData(screen); }
            catch (Exception ex) { AppLogger.Warning("Sync", $"Refresh on data-changed failed for '{screen}'", ex); }
        });
    }

    /// <summary>
    /// Per-navigation wrapper around LoadScreenDataCore: a screen that is not supported in the
    /// current PC mode throws NotSupportedException, which is logged and reported in the status
    /// bar instead of escaping into OnNavigate.
    /// </summary>
    private void LoadScreenData(string screen)
    {
        // Only NotSupportedException is handled. Any other exception propagates to the caller.
        try
        {
            LoadScreenDataCore(screen);
        }
        catch (NotSupportedException ex)
        {
            AppLogger.Warning("Nav", $"Screen '{screen}' is unavailable in this mode", ex);
            SetStatusTextOnUi($"'{screen}' isn't available on this PC in {(IsClientMode ? "client" : "master")} mode.");
        }
    }

    /// <summary>
    /// Re-queries the data a screen shows each time it is opened so writes made elsewhere
    /// become visible.
    /// </summary>
    private void LoadScreenDataCore(string screen)
    {
        switch (screen)
        {
            case "Practice": PracticeStandings.LoadData(); break;
            case "Qualify": QualifyStandings.LoadData(); break;
            case "Announcer": Announcer.RefreshDriverDetails(); break;
            case "Ladder": Ladder.LoadClasses(); break;
            case "NoLadder": NoLadder.LoadClasses(); break;
            case "Staging": Staging.LoadData(); break;
            case "ChicagoShootout": Chicago.LoadClasses(); break;
            case "ClassDriver":
                // ClassDriver, DVR, RaceControl and PreRegistration reset the data context before
                // reloading. The other screens reload without a reset.
                _database.ResetContext();
                ClassDriver.LoadData(); break;
            case "DVR":
                _database.ResetContext();
                DriverRegistration.LoadData(); break;
            case "RaceControl":
                _database.ResetContext();
                RaceControl.ReloadClasses(); break;
            case "Settings": SystemSettings.OnLoad(false); break;
            case "RunEvent": RunEvent.LoadCounts(); break;
            case "LiveTimingSetup": LiveTimingSetup.LoadSettings(); break;
            case "Event":
                Event.LoadEvents(); break;
            case "PreRegistration":
                _database.ResetContext();
                PreRegistration.LoadData(); break;
            case "PrinterSetup": PrinterSetup.LoadPrinters(); break;
            case "RunHistory": RunHistory.OnShow(); break;
            case "Reports": Reports.OnShow(); break;
            case "QuickStartSetup": QuickStart.OnShowSetup(); break;
            case "QuickStartRace": QuickStart.OnShowRace(); break;
        }
    }

    // ========================
    // Data Loading
    // ========================

    // Runs the full startup sequence exactly once per process. A second call
    // just re-navigates to the landing screen — re-running the rest would double
    // every event handler and restart the web server.
    private bool _initialLoadComplete;

    public void LoadData()
    {
        if (_initialLoadComplete)
        {
            OnNavigate(LandingScreen);
            return;
        }

        RefreshActiveEvent();
        ClassDriver.LoadData();
        Staging.LoadData();
        // Race Control loads before the next-up notification below, whose handlers hand the first
        // matchup to it.
        RaceControl.LoadData();
        // Announce the current next-up slot so Race Control gets the first matchup.
        Staging.NotifyNextUp();

        // Connect the timing hardware on startup on a master PC that isn't offline.
        if (!IsClientMode && !OfflineMode)
            RaceControl.AutoConnectOnStartup();

        // Started after the hardware connect attempt and before the first navigation.
        StartWebServer();

        OnNavigate(LandingScreen);
        // Set last, so if any step above throws, the flag stays false and the next LoadData
        // repeats the whole sequence.
        _initialLoadComplete = true;
    }

    /// <summary>The screen startup and mode switches direct to: the QuickStart wizard while
    /// QuickStart mode is active (QuickStart Setup until configured, QuickStart race after),
    /// otherwise Run Event.</summary>
    private string LandingScreen =>
        !IsQuickStartMode ? "RunEvent"
        : SystemSettings.Config is { QuickStartConfigured: true } ? "QuickStartRace"
        : "QuickStartSetup";

    // ========================
    // Web Server
    // ========================

    public void StartWebServer()
    {
        // One above ServerPort, so the default config gives 9751.
        var port = (SystemSettings.Config?.ServerPort ?? 9750) + 1;
        var htmlGen = new HtmlGenerator(this);

        // Master PC: serve the data API from the local database and relay every write
        // to the connected clients. Client PC: listen for the master's change notifications.
        if (_localDb is not null)
        {
            _webServer.DataApi = new DataApiServer(new PelritraDbContextFactory(_localDb.DatabasePath), 8);
            // DataWrites.Changed is a static event. Dispose unsubscribes it.
            if (!_webServerWired) DataWrites.Changed += OnDataWritten;
        }
        else if (_database is RemoteDataService remote && !_webServerWired)
        {
            remote.Changed += OnRemoteDataChanged;
            remote.StartChangeListener();
        }

        // DataApi is assigned before Start.
        _webServer.Start(port, htmlGen);
        // Reflects whether Start actually got the server running.
        WebServerRunning = _webServer.IsRunning;

        // Only a master shows this warning.
        if (_localDb is not null && _webServer.IsLoopbackOnly)
        {
            AppLogger.Warning("Web", _webServer.LoopbackOnlyMessage!);
            SetStatusTextOnUi("Web server: THIS PC ONLY — client PCs cannot connect. See System Settings.");
            // Queued through the dispatcher so the message box does not block StartWebServer.
            System.Windows.Application.Current?.Dispatcher.BeginInvoke(
                () => MessageBox.Show(_webServer.LoopbackOnlyMessage!, "Client PCs cannot connect",
                    MessageBoxButton.OK, MessageBoxImage.Warning));
        }

        // Handlers are wired once; a restart (Live Timing Setup) reuses them.
        if (!_webServerWired) WireSsePublishing();
        _webServerWired = true;
    }

    public void StopWebServer()
    {
        _webServer.Stop();
        WebServerRunning = false;
    }

    /// <summary>Subscribes to the view models' property-change events and relays updated
    /// snapshots out through the SSE service to all connected browser clients.</summary>
    private void WireSsePublishing()
    {
        var sse = _webServer.LiveEvents;

        // Scoreboard and announcer: fire whenever a RaceControl property changes
        RaceControl.PropertyChanged += (_, _) =>
        {
            // A snapshot is built only for a channel that has a connected client.
            if (sse.HasClients("scoreboard"))
                sse.Publish("scoreboard", SnapshotScoreboard());
            if (sse.HasClients("announcer"))
                sse.Publish("announcer", SnapshotAnnouncer());
            // The separate left/right table scoreboards (Scoreboard Out tab), gated by their enable.
            if (SystemSettings.Config?.ScoreboardOutRaVisionEnabled ?? true)
            {
                if (sse.HasClients("left"))  sse.Publish("left",  SnapshotLane(left: true));
                if (sse.HasClients("right")) sse.Publish("right", SnapshotLane(left: false));
                if (sse.HasClients("general")) sse.Publish("general", SnapshotGeneral());
            }
            // The scoreboard output gets every Race Control change, regardless of browser clients
            // or the enable above, with force false.
            _scoreboardOutput.Publish(SnapshotLane(left: true), SnapshotLane(left: false), SnapshotGeneral(), false);
        };

        // Announcer: fire whenever AnnouncerViewModel property changes
        Announcer.PropertyChanged += (_, _) =>
        {
            if (sse.HasClients("announcer"))
                sse.Publish("announcer", SnapshotAnnouncer());
        };

        // Staging: fire whenever StagingViewModel property changes (new queue, etc.)
        Staging.PropertyChanged += (_, _) =>
        {
            if (sse.HasClients("staging"))
                sse.Publish("staging", SnapshotStaging());
            if (sse.HasClients("general"))
                sse.Publish("general", SnapshotGeneral());
        };
    }

    private object SnapshotScoreboard()
    {
        var rc = RaceControl;
        return new
        {
            operatingMode    = rc.OperatingMode,
            className        = rc.CurrentClassName,
            leftName         = rc.LeftDriverName,
            rightName        = rc.RightDriverName,
            leftNumber       = rc.LeftCarNumber,
            rightNumber      = rc.RightCarNumber,
            leftRt           = rc.LeftRT,
            rightRt          = rc.RightRT,
            leftDialIn       = rc.LeftDialIn,
            rightDialIn      = rc.RightDialIn,
            left60           = rc.Left60,
            right60          = rc.Right60,
            left330          = rc.Left330,
            right330         = rc.Right330,
            left660          = rc.Left660,
            right660         = rc.Right660,
            left660Speed     = rc.Left660Speed,
            right660Speed    = rc.Right660Speed,
            left1000         = rc.Left1000,
            right1000        = rc.Right1000,
            left1000Speed    = rc.Left1000Speed,
            right1000Speed   = rc.Right1000Speed,
            leftET           = rc.LeftET,
            rightET          = rc.RightET,
            leftSpeed        = rc.LeftSpeed,
            rightSpeed       = rc.RightSpeed,
            leftRedLight     = rc.LeftRedLight,
            rightRedLight    = rc.RightRedLight,
            leftBreakout     = rc.LeftBreakout,
            rightBreakout    = rc.RightBreakout,
            leftWinner       = rc.LeftWinner,
            rightWinner      = rc.RightWinner,
            margin           = rc.Margin,
        };
    }

    // ---- separate left/right table scoreboards (Scoreboard Out tab) ----

    private VelbeTia.Scoreboard.LaneSnapshot SnapshotLane(bool left)
    {
        var rc = RaceControl;
        // Lane flags are derived from Race Control's strings. Red light and breakout are true only
        // for "YES", and winner only for "WIN", case-insensitive.
        return new VelbeTia.Scoreboard.LaneSnapshot(
            (left ? rc.LeftDriverName : rc.RightDriverName) ?? string.Empty,
            left ? rc.LeftDialIn : rc.RightDialIn,
            left ? rc.LeftRT : rc.RightRT,
            left ? rc.Left60 : rc.Right60,
            left ? rc.Left330 : rc.Right330,
            left ? rc.Left660 : rc.Right660,
            left ? rc.Left660Speed : rc.Right660Speed,
            left ? rc.Left1000 : rc.Right1000,
            left ? rc.Left1000Speed : rc.Right1000Speed,
            left ? rc.LeftET : rc.RightET,
            left ? rc.LeftSpeed : rc.RightSpeed,
            string.Equals(left ? rc.LeftRedLight : rc.RightRedLight, "YES", StringComparison.OrdinalIgnoreCase),
            string.Equals(left ? rc.LeftBreakout : rc.RightBreakout, "YES", StringComparison.OrdinalIgnoreCase),
            string.Equals(left ? rc.LeftWinner : rc.RightWinner, "WIN", StringComparison.OrdinalIgnoreCase),
            left ? rc.LeftPhotoPath : rc.RightPhotoPath,
            left ? rc.LeftHometown : rc.RightHometown,
            left ? rc.LeftState : rc.RightState,
            left ? rc.LeftCarNumber : rc.RightCarNumber);
    }

    private VelbeTia.Scoreboard.GeneralSnapshot SnapshotGeneral()
    {
        var rc = RaceControl;
        var evt = _database.GetActiveEvent();

        // Phase precedence: any ET means "complete", else any RT "in-progress", else any driver
        // name "staged", else "idle". A left ET with a blank right ET is already "complete".
        var hasET = !string.IsNullOrWhiteSpace(rc.LeftET) || !string.IsNullOrWhiteSpace(rc.RightET);
        var hasRT = !string.IsNullOrWhiteSpace(rc.LeftRT) || !string.IsNullOrWhiteSpace(rc.RightRT);
        var hasStaging = !string.IsNullOrWhiteSpace(rc.LeftDriverName) || !string.IsNullOrWhiteSpace(rc.RightDriverName);
        var phase = hasET ? "complete" : hasRT ? "in-progress" : hasStaging ? "staged" : "idle";

        // Left is checked first, so if both lanes say WIN the winner reported is "Left".
        string? winner = string.Equals(rc.LeftWinner, "WIN", StringComparison.OrdinalIgnoreCase) ? "Left"
            : string.Equals(rc.RightWinner, "WIN", StringComparison.OrdinalIgnoreCase) ? "Right"
            : null;

        // Slot 0 is the next-up pair. An empty queue or an empty first slot sends no staging pair.
        var nextUp = Staging?.Queue?.Slots is { Count: > 0 } queueSlots ? queueSlots[0] : null;
        VelbeTia.Scoreboard.StagingPair? stagingPair = null;
        if (nextUp is not null && !nextUp.IsEmpty)
        {
            stagingPair = new VelbeTia.Scoreboard.StagingPair(
                nextUp.ClassName,
                nextUp.LeftDriver,
                nextUp.RightDriver,
                nextUp.LeftDialIn.ToString("F3"),
                nextUp.RightDialIn.ToString("F3"));
        }

        return new VelbeTia.Scoreboard.GeneralSnapshot(
            rc.CurrentClassName,
            rc.OperatingMode,
            phase,
            rc.Margin,
            winner,
            evt?.Name,
            evt?.Venue,
            null,
            null,
            stagingPair,
            rc.CurrentRaceLength);
    }

    private object SnapshotAnnouncer()
    {
        var a = Announcer;
        var rc = RaceControl;
        return new
        {
            operatingMode    = rc.OperatingMode,
            className        = rc.CurrentClassName,
            resultStatus      = a.ResultStatus,
            resultStatusColor = a.ResultStatusColor,
            leftName          = a.LeftDriverName,
            rightName         = a.RightDriverName,
            leftNumber        = a.LeftCarNumber,
            rightNumber       = a.RightCarNumber,
            leftClass         = a.LeftClassName,
            rightClass        = a.RightClassName,
            leftRT            = a.LeftRT,
            rightRT           = a.RightRT,
            leftDialIn        = a.LeftDialIn,
            rightDialIn       = a.RightDialIn,
            left60            = a.Left60,
            right60           = a.Right60,
            left330           = a.Left330,
            right330          = a.Right330,
            left660           = a.Left660,
            right660          = a.Right660,
            left660Speed      = a.Left660Speed,
            right660Speed     = a.Right660Speed,
            left1000          = a.Left1000,
            right1000         = a.Right1000,
            left1000Speed      = a.Left1000Speed,
            right1000Speed     = a.Right1000Speed,
            leftET            = a.LeftET,
            rightET           = a.RightET,
            leftSpeed         = a.LeftSpeed,
            rightSpeed        = a.RightSpeed,
            leftWinner        = a.LeftWinner,
            rightWinner       = a.RightWinner,
            leftRedLight      = a.LeftRedLight,
            rightRedLight     = a.RightRedLight,
            leftBreakout      = a.LeftBreakout,
            rightBreakout     = a.RightBreakout,
            margin            = a.Margin,
            leftCustom1       = a.LeftCustom1,
            leftCustom2       = a.LeftCustom2,
            leftCustom3       = a.LeftCustom3,
            leftCustom4       = a.LeftCustom4,
            leftCustom5       = a.LeftCustom5,
            leftCustom6       = a.LeftCustom6,
            leftCustom7       = a.LeftCustom7,
            rightCustom1      = a.RightCustom1,
            rightCustom2      = a.RightCustom2,
            rightCustom3      = a.RightCustom3,
            rightCustom4      = a.RightCustom4,
            rightCustom5      = a.RightCustom5,
            rightCustom6      = a.RightCustom6,
            rightCustom7      = a.RightCustom7,
        };
    }

    private object SnapshotStaging()
    {
        var staging = Staging;
        var queue = new List<object>();
        foreach (var slot in staging.Queue.Slots)
        {
            queue.Add(new
            {
                className  = slot.ClassName,
                leftDriver = slot.LeftDriver,
                rightDriver= slot.RightDriver,
                leftDial   = slot.LeftDialIn,
                rightDial  = slot.RightDialIn,
            });
        }
        return new
        {
            currentQueue = queue
        };
    }

    // ========================
    // Help
    // ========================

    // Opens the help window at the section matching the currently active screen.
    private void OnHelp()
    {
        // Screens without a mapped section, or no current screen, open the overview.
        var anchor = _currentScreenKey switch
        {
            "RaceControl"       => "racecontrol",
            "Staging"           => "staging",
            "ClassDriver"       => "classes",
            "DVR"               => "drivers",
            "AlignSensor"       => "alignment",
            "Tools"             => "diagnostics",
            "ScoreboardControl" => "scoreboard",
            "Settings"          => "settings",
            "Utilities"         => "utilities",
            "Event" or "PreRegistration" => "events",
            "LiveTimingSetup"   => "livetiming",
            "Qualify" or "Practice" => "qualifying",
            "Ladder"            => "ladder",
            _ => "overview",
        };
        var help = new Views.HelpWindow(anchor) { Owner = System.Windows.Application.Current.MainWindow };
        help.Show();
    }

    // ========================
    // Quit
    // ========================

    private void OnQuit()
    {
        // Closing the main window triggers the normal shutdown flow.
        System.Windows.Application.Current.MainWindow?.Close();
    }

    // ========================
    // Cleanup
    // ========================

    public void CloseAllWindows()
    {
        // Stops the web server and closes windows, but unlike Dispose it does not unhook
        // DataWrites or stop the other services.
        _webServer.Stop();
        // Closing a window removes it from the dictionary — close a snapshot of the values so the
        // collection isn't modified mid-enumeration.
        foreach (var window in _detachedWindows.Values.ToList())
            window.Close();
        _detachedWindows.Clear();
    }

    // ========================
    // IDisposable — release all child-VM resources deterministically
    // ========================

    public void Dispose()
    {
        // A second call returns at once.
        if (_disposed) return;
        _disposed = true;

        AppLogger.Info("App", "MainViewModel disposing — tearing down services");

        // Unhook the process-wide data-change subscription first.
        DataWrites.Changed -= OnDataWritten;

        // Close every detached window (scoreboard, tools, etc.).
        foreach (var window in _detachedWindows.Values.ToList())
        {
            // Each window closes in its own try, so one failure does not leave the rest open.
            try { window.Close(); }
            catch (Exception ex) { AppLogger.Warning("App", "Failed to close detached window", ex); }
        }
        _detachedWindows.Clear();

        // Child VMs with serial-port or background-thread ownership.
        TryInvoke(() => RaceControl.Cleanup(), "RaceControl.Cleanup");
        TryInvoke(() => SystemSettings.Cleanup(), "SystemSettings.Cleanup");
        TryInvoke(() => PrinterSetup.Dispose(), "PrinterSetup.Dispose");

        // Finally, background network services owned by this VM.
        TryInvoke(() => _webServer.Stop(), "WebServer.Stop");
        TryInvoke(() => _webServer.Dispose(), "WebServer.Dispose");
        TryInvoke(() => _resultsPublisher.Dispose(), "ResultsPublisher.Dispose");
        TryInvoke(() => _cloudPublisher?.Dispose(), "CloudPublisher.Dispose");
        TryInvoke(() => _cloudLivePublisher?.Dispose(), "CloudLivePublisher.Dispose");
        TryInvoke(() => _cloudRegistration?.Dispose(), "CloudRegistration.Dispose");
        TryInvoke(() => _scoreboardOutput.Dispose(), "ScoreboardOutput.Dispose");

        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// A failing shutdown step is logged and the following steps still run.
    /// </summary>
    private static void TryInvoke(Action action, string label)
    {
        try { action(); }
        catch (Exception ex) { AppLogger.Warning("App", $"Shutdown step '{label}' failed", ex); }
    }
}
