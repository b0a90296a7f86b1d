using WelriLix.Data;
using WelriLix.Helpers;
using WelriLix.Models;
using WelriLix.Services;
using WelriLix.Services.Protocols;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace WelriLix.ViewModels;

/// <summary>
/// Drag-race timer interface ViewModel — handles race controls.
/// </summary>
public class RaceControlViewModel : ViewModelBase
{
	private readonly FileService _fileService;
	private IDataService? _database;

	// Driver name → lookup caches. Built lazily on first lookup, invalidated when classes/drivers change.
	// All fields guarded by _lookupLock since lookups can arrive on either the UI thread or
	// SerialPort's background reader thread.
	private Dictionary<string, int>? _driverIdByName;
	private Dictionary<string, string>? _driverPhotoByName;
	private Dictionary<string, string>? _driverNumberByName;
	private Dictionary<string, string>? _driverHometownByName;
	private Dictionary<string, string>? _driverStateByName;
	private Dictionary<string, int>? _classIdByName;
	/// <summary>
	/// Database queries on a cache miss run outside this lock. Only reads and writes of the
	/// dictionaries run inside it.
	/// </summary>
	private readonly object _lookupLock = new();

	// Track the class currently applied to the controller (tree type, crosstalk, trap distance, etc.).
	// Re-send is skipped when re-selecting the same class so we don't fire redundant writes.
	private string? _lastAppliedClassName;

	// ── Mode flags ──────────────────────────────────────────────────────
	private string _operatingMode = "Practice";

	public string OperatingMode
	{
		get => _operatingMode;
		set { if (SetProperty(ref _operatingMode, value)) RaiseModeFlags(); }
	}

	public bool IsPracticeMode => ModeIs("Practice");
	public bool IsQualifyingMode => ModeIs("Qualifying");
	public bool IsEliminationsMode => ModeIs("Eliminations");
	public bool IsManualMode => ModeIs("Manual");

	/// <summary>
	/// Case-insensitive, so "eliminations" sets the Eliminations flag.
	/// </summary>
	private bool ModeIs(string m) => string.Equals(_operatingMode, m, StringComparison.OrdinalIgnoreCase);

	private void RaiseModeFlags() {
		OnPropertyChanged(nameof(IsPracticeMode));
		OnPropertyChanged(nameof(IsQualifyingMode));
		OnPropertyChanged(nameof(IsEliminationsMode));
		OnPropertyChanged(nameof(IsManualMode));
	}

	// ── Class / session name ────────────────────────────────────────────
	private string _currentClassName = string.Empty;

	public string CurrentClassName
	{
		get => _currentClassName;
		set => SetProperty(ref _currentClassName, value);
	}

	// ── Connection ──────────────────────────────────────────────────────
	private bool _isConnected;

	private bool _isFlashingReds;
	public bool IsFlashingReds {
		get => _isFlashingReds;
		set {
			if (SetProperty(ref _isFlashingReds, value)) {
				OnPropertyChanged(nameof(FlashRedsButtonLabel));
			}
		}
	}
	public string FlashRedsButtonLabel => _isFlashingReds ? "Stop Flashing\nReds (F9)" : "Flash Reds\non Tree (F9)";

	// F4 W live RF / signal-strength telemetry (2750).
	private RfStatusResult? _lastRfStatus;
	public RfStatusResult? LastRfStatus {
		get => _lastRfStatus;
		set => SetProperty(ref _lastRfStatus, value);
	}
	// Live status-strip RF badge. Empty = nothing received yet (don't show "RF —").
	private string _rfSummary = string.Empty;
	public string RfSummary { get => _rfSummary; set => SetProperty(ref _rfSummary, value); }
	// True when no sensor is reporting weak RF.
	private bool _rfHealthy = true;
	public bool RfHealthy { get => _rfHealthy; set => SetProperty(ref _rfHealthy, value); }

	// F4 A alignment-mode response (last decoded block).
	private AlignmentResult? _lastAlignment;
	public AlignmentResult? LastAlignment {
		get => _lastAlignment;
		set => SetProperty(ref _lastAlignment, value);
	}

	private bool _isAlignIntermediate;
	public bool IsAlignIntermediate {
		get => _isAlignIntermediate;
		set => SetProperty(ref _isAlignIntermediate, value);
	}

	private bool _isCheckingSensors;

	// Sensor chips follow live alignment frames until a run's results take over.
	private bool _chipsLiveMode = true;

	private int _treeBrightness = 8; // UI: 1=dim … 8=bright

	/// <summary>Tree brightness (1–8). Setting it sends the 2750 brightness command
	/// (the wire level is inverted: 9 − UI level).</summary>
	public int TreeBrightness {
		get => _treeBrightness;
		set {
			// Out-of-range input is clamped first: 0 becomes 1 and 12 becomes 8.
			int level = Math.Clamp(value, 1, 8);
			// An unchanged level returns here, so re-selecting the current level sends nothing.
			// When disconnected the new level is still stored.
			if (!SetProperty(ref _treeBrightness, level)) return;
			if (!IsConnected) {
				StatusMessage = "Tree brightness — not connected";
				return;
			}
			if (_protocol is not IProtocol2750 p2750) {
				StatusMessage = $"Tree brightness needs Timer Model = 2750 (currently {_config?.TimerModel ?? "unknown"})";
				return;
			}
			// Example: UI 8 (bright) goes out as wire 1, and UI 1 (dim) as wire 8.
			int wire = 9 - level;
			byte[] cmd = p2750.BuildTreeBrightnessCommand(wire);
			_transport.Write(cmd);
			AppLogger.Info("RaceControl", $"Tree brightness UI={level}/8 wire={wire} TX: {BitConverter.ToString(cmd)}");
			StatusMessage = $"Tree brightness set to {level}";
		}
	}

	private int _scoreboardBrightness = 5;
	public int ScoreboardBrightnessLevel {
		get => _scoreboardBrightness;
		set => SetProperty(ref _scoreboardBrightness, value);
	}

	// Auto-start info string for the tree-start status message.
	// Empty when autostart is disabled or not applicable.
	private string _treeStartAutostartNote = string.Empty;

	public ObservableCollection<RaceClass> Classes { get; } = new();

	/// <summary>True when the active protocol is a 2750.</summary>
	public bool Is2750 => _protocol is IProtocol2750;

	/// <summary>Saved ladder brackets available to import into the staging queue. Reloaded with
	/// the other master tables.</summary>
	public ObservableCollection<SavedBracketChoice> SavedBrackets { get; } = new();

	// Active RaceClass.
	private RaceClass? _selectedClass;
	/// <summary>Live race length in feet while racing.
	/// Falls back to 1320 until a class is selected.</summary>
	private int _currentRaceLength = 1320;
	public int CurrentRaceLength
	{
		get => _currentRaceLength;
		private set {
			// Show1000 and ShowQuarterMile are derived from this value, so both are raised with
			// it.
			if (_currentRaceLength == value) return;
			_currentRaceLength = value;
			OnPropertyChanged(nameof(CurrentRaceLength));
			OnPropertyChanged(nameof(Show1000));
			OnPropertyChanged(nameof(ShowQuarterMile));
		}
	}

	public ObservableCollection<string> AvailablePorts { get; } = new();

	// ── Ethernet (TCP) transport state ─────────────────────────────────
	// Persisted via AppConfiguration.TransportKind ("Serial" | "TcpEthernet" | "TcpDual").

	// The active transport. Starts as a SerialPortService; OnConnect() re-creates the right
	// implementation when the configuration asks for Ethernet.
	private ITimingTransport _transport = new SerialPortService();
	public ITimingTransport Transport => _transport;

	/// <summary>Swaps the active transport when Config.TransportKind disagrees with the
	/// current concrete type. Detaches the old service's events and disposes it before
	/// installing the new one so we never leak serial handles on a TCP/Serial switch.</summary>
	private void EnsureTransportKind(string kind)
	{
		// TcpDual counts as TCP here. Every other value, unknown strings included, means serial.
		bool wantsTcp = kind == "TcpEthernet" || kind == "TcpDual";
		bool isTcp = _transport is TcpTimingTransport;
		// The right kind is already installed, so keep it along with its open session and
		// handlers.
		if (wantsTcp == isTcp) return;

		// Tear down the old one cleanly before swapping the reference; otherwise the
		// COM-port reader thread (or the TCP NetworkStream) keeps pumping bytes
		// after we thought we'd closed.
		_transport.DataReceived -= OnSerialData;
		_transport.Error -= OnSerialError;
		_transport.ConnectionStateChanged -= OnSerialConnectionStateChanged;
		_transport.Dispose();

		// The new instance gets the same three handlers the constructor attached, so packet
		// routing survives the swap.
		_transport = wantsTcp ? new TcpTimingTransport() : new SerialPortService();
		_transport.DataReceived += OnSerialData;
		_transport.Error += OnSerialError;
		_transport.ConnectionStateChanged += OnSerialConnectionStateChanged;
		OnPropertyChanged(nameof(Transport));
	}

	// Live protocol instance — replaced on connect once version is detected
	private IProtocol _protocol = new Protocol2700XLW();

	// Public read-only so dialogs that need to send commands outside of this view model
	// can use the active protocol.
	public IProtocol Protocol => _protocol;

	// Fires when an accepted run has been committed.
	public event Action? RunAccepted;

	// Fires after results are saved to the database.
	public event Action<ResultEntity, ResultEntity>? ResultsSaved;

	/// <summary>
	/// Any lane string other than "Left" returns the right lane.
	/// </summary>
	public RaceResult? GetLastResult(string lane) => lane == "Left" ? _lastLeftResult : _lastRightResult;

	// Fires when the tree start command is dispatched (or a staged state is simulated).
	public event Action? RaceStarting;

	// Fires when the operator sends an abort (F4 X).
	public event Action? RunAborted;

	// Fires when the scoreboard is cleared.
	public event Action? ScoreboardCleared;

	/// <summary>Shared staging queue, injected by the host window.</summary>
	public StagingViewModel? Staging { get; set; }

	// ── Scoreboard live-result state ──────────────────────────────────
	// The last ACCEPTED run is preserved in _lastLeftResult/_lastRightResult.

	private TimingResult? _lastResult;
	private TimingResult? LastResult
	{
		get => _lastResult;
		// Raises HasPendingResult only for a different reference. Reassigning the same packet
		// raises nothing.
		set { if (!ReferenceEquals(_lastResult, value)) { _lastResult = value; OnPropertyChanged(nameof(HasPendingResult)); } }
	}

	/// <summary>True while a received run is on the scoreboard un-accepted.</summary>
	public bool HasPendingResult => _lastResult != null;
	private RaceResult? _lastLeftResult;
	private RaceResult? _lastRightResult;

	private bool _offlineMode;

	public bool OfflineMode
	{
		get => _offlineMode;
		set => SetProperty(ref _offlineMode, value);
	}

	private bool _simRunning;
	private static readonly Random _rng = new();

	public RaceControlViewModel(FileService fileService)
	{
		_fileService = fileService;

		// The CanExecute predicates read IsConnected, LastResult, OfflineMode and the bracket
		// selection. WPF re-runs them on CommandManager.RequerySuggested.
		SetModeCommand          = new RelayCommand(OnSetMode);
		SelectClassCommand      = new RelayCommand(OnSelectClass);
		AcceptResultCommand     = new RelayCommand(OnAcceptResult, () => LastResult != null);
		ClearScoreboardCommand  = new RelayCommand(OnClearAll);
		// Connect takes an optional port name; without one it uses SelectedPort, or the
		// configured Ethernet host when the Ethernet transport is selected.
		ConnectCommand          = new RelayCommand(OnConnect);
		DisconnectCommand       = new RelayCommand(OnDisconnect, () => IsConnected);
		ViolationCommand        = new RelayCommand(_ => OnViolation(), _ => IsConnected && LastResult != null);
		StartTreeCommand        = new RelayCommand(OnStartTree, _ => IsConnected);
		ClearTreeCommand        = new RelayCommand(_ => OnClearTree(), _ => IsConnected);
		SetDialInsCommand       = new RelayCommand(_ => OnSetDialIns(), _ => IsConnected);
		RecallResultsCommand    = new RelayCommand(OnRecallResults, _ => IsConnected);
		AutoDetectPortCommand   = new RelayCommand(OnAutoDetectPort);
		SimulateRunCommand      = new RelayCommand(_ => OnSimulateRun(), _ => OfflineMode);
		SimulateStagedCommand   = new RelayCommand(_ => OnSimulateStaged(), _ => OfflineMode);
		AbortRunCommand         = new RelayCommand(_ => OnAbortRun(), _ => IsConnected);
		FlashRedsCommand        = new RelayCommand(_ => OnFlashReds(), _ => IsConnected);
		TreeBrightnessCommand   = new RelayCommand(OnTreeBrightness, _ => IsConnected);
		ScoreboardBrightnessCommand = new RelayCommand(OnScoreboardBrightness, _ => IsConnected);
		AlignmentModeCommand    = new RelayCommand(OnAlignmentMode, _ => IsConnected);
		CheckSensorsCommand     = new RelayCommand(_ => OnCheckSensors(), _ => IsConnected);
		RecallHalfTrackCommand  = new RelayCommand(_ => OnRecallHalfTrack(), _ => IsConnected);
		StartMonitoringCommand  = new RelayCommand(_ => OnStartMonitoring(), _ => IsConnected);
		SetCountdownCommand     = new RelayCommand(OnSetCountdown, _ => IsConnected);
		SetTimeOfDayCommand     = new RelayCommand(_ => OnSetTimeOfDay(), _ => IsConnected);
		AssignLeftDriverCommand  = new RelayCommand(p => AssignDriverToLane("Left",  p as DriverEntity));
		AssignRightDriverCommand = new RelayCommand(p => AssignDriverToLane("Right", p as DriverEntity));
		ByeLeftCommand           = new RelayCommand(_ => SetBye("Left"));
		ByeRightCommand          = new RelayCommand(_ => SetBye("Right"));
		RefreshSavedBracketsCommand = new RelayCommand(_ => RefreshSavedBrackets());
		LoadBracketToQueueCommand   = new RelayCommand(_ => OnLoadBracketToQueue(),
			_ => SelectedSavedBracket != null && Staging != null && _database != null);

		// These handlers are attached to the initial serial transport. EnsureTransportKind moves
		// the same three to any replacement.
		_transport.DataReceived += OnSerialData;
		_transport.Error += OnSerialError;
		_transport.ConnectionStateChanged += OnSerialConnectionStateChanged;
	}

	private void OnSerialError(string msg)
	{
		// Raised on the transport's thread. The status text is assigned on the UI thread.
		Application.Current?.Dispatcher.BeginInvoke(() => StatusMessage = msg);
	}

	private void OnSerialConnectionStateChanged(SerialConnectionState state)
	{
		// Map transport state → ViewModel state so the UI button bindings + status line update
		// live when the background reconnect succeeds or fails.
		Application.Current?.Dispatcher.BeginInvoke(() => {
			// Disconnected leaves StatusMessage as it is. The text set by whoever closed the link
			// remains.
			switch (state)
			{
				case SerialConnectionState.Connected:
					IsConnected = true;
					StatusMessage = $"Connected to {_transport.EndpointName}";
					break;
				case SerialConnectionState.Reconnecting:
					IsConnected = false;
					StatusMessage = $"Connection lost — reconnecting to {_transport.EndpointName}...";
					break;
				case SerialConnectionState.Disconnected:
					IsConnected = false;
					break;
			}
			// Makes the CanExecute predicates bound to IsConnected run again now, instead of on
			// the next input event.
			CommandManager.InvalidateRequerySuggested();
		});
	}

	public bool IsConnected {
		get => _isConnected;
		set
		{
			// Runs only on a real change. A repeated true, for example from OnConnect followed by
			// the transport's Connected event, pushes the configuration only once.
			if (SetProperty(ref _isConnected, value))
			{
				// Reset so re-selecting a class after reconnect re-applies it.
				_lastAppliedClassName = null;
				// Dropping the link clears the flashing-reds flag, so after a reconnect the button
				// offers Flash Reds again.
				if (!value)
					IsFlashingReds = false;
				// Connect edge: push the active class, or the bare configuration, to the controller.
				else if (_selectedClass != null)
					ApplyClassSettingsToTree(_selectedClass);
				else
					SendConfigPreamble(Array.Empty<string>());
			}
		}
	}

	// ── Backing fields ────────────────────────────────────────────────
	private string _chipRevision = string.Empty;
	private string _systemType = string.Empty;
	private string _statusMessage = "Not connected";
	private string _selectedPort = string.Empty;
	private string _leftET = string.Empty;
	private string _rightET = string.Empty;
	private string _leftSpeed = string.Empty;
	private string _rightSpeed = string.Empty;
	private string _leftRT = string.Empty;
	private string _rightRT = string.Empty;
	private string _left60 = string.Empty;
	private string _right60 = string.Empty;
	private string _left330 = string.Empty;
	private string _right330 = string.Empty;
	private string _left660 = string.Empty;
	private string _right660 = string.Empty;
	private string _left660Speed = string.Empty;
	private string _right660Speed = string.Empty;
	private string _left1000 = string.Empty;
	private string _right1000 = string.Empty;
	private string _left1000Speed = string.Empty;
	private string _right1000Speed = string.Empty;
	private string _leftDialIn = "0.000";
	private string _rightDialIn = "0.000";
	private string _leftRedLight = "NO";
	private string _rightRedLight = "NO";
	private string _leftBreakout = "NO";
	private string _rightBreakout = "NO";
	private string _leftWinner = string.Empty;
	private string _rightWinner = string.Empty;
	private string _margin = string.Empty;
	private string _leftDriverName = "Next Up - Left";
	private string _rightDriverName = "Next Up - Right";
	private string _leftPhotoPath = string.Empty;
	private string _rightPhotoPath = string.Empty;
	private string _leftLaneSearch = string.Empty;
	private string _rightLaneSearch = string.Empty;
	private List<DriverEntity> _leftLaneMatches = new();
	private List<DriverEntity> _rightLaneMatches = new();
	private string _alignLeftStage = "Gray";
	private string _alignRightStage = "Gray";
	private string _alignLeft60 = "Gray";
	private string _alignRight60 = "Gray";
	private string _sensorLeftStage = "Gray";
	private string _sensorRightStage = "Gray";
	private string _sensorLeft60 = "Gray";
	private string _sensorRight60 = "Gray";
	private string _sensorLeft330 = "Gray";
	private string _sensorRight330 = "Gray";
	private string _sensorLeft660 = "Gray";
	private string _sensorRight660 = "Gray";
	private string _sensorLeft1000 = "Gray";
	private string _sensorRight1000 = "Gray";
	private string _sensorLeftSpeed = "Gray";
	private string _sensorRightSpeed = "Gray";
	private string _sensorLeftFinish = "Gray";
	private string _sensorRightFinish = "Gray";

	public string ChipRevision
	{
		get => _chipRevision;
		set => SetProperty(ref _chipRevision, value);
	}

	public string SystemType
	{
		get => _systemType;
		set => SetProperty(ref _systemType, value);
	}

	public string StatusMessage
	{
		get => _statusMessage;
		set => SetProperty(ref _statusMessage, value);
	}

	public void SetStatus(string msg) { StatusMessage = msg; }

	/// <summary>
	/// Setting it does not touch the lookup caches. Call InvalidateLookupCaches when the rows
	/// behind them change.
	/// </summary>
	public IDataService? Database
	{
		get => _database;
		set => _database = value;
	}

	public string SelectedPort
	{
		get => _selectedPort;
		set => SetProperty(ref _selectedPort, value);
	}

	// Timing values
	public string LeftET   { get => _leftET;   set => SetProperty(ref _leftET, value); }
	public string RightET  { get => _rightET;  set => SetProperty(ref _rightET, value); }
	public string LeftSpeed { get => _leftSpeed; set => SetProperty(ref _leftSpeed, value); }
	public string RightSpeed { get => _rightSpeed; set => SetProperty(ref _rightSpeed, value); }
	public string LeftRT   { get => _leftRT;   set => SetProperty(ref _leftRT, value); }
	public string RightRT  { get => _rightRT;  set => SetProperty(ref _rightRT, value); }
	public string Left60   { get => _left60;   set => SetProperty(ref _left60, value); }
	public string Right60  { get => _right60;  set => SetProperty(ref _right60, value); }
	public string Left330  { get => _left330;  set => SetProperty(ref _left330, value); }
	public string Right330 { get => _right330; set => SetProperty(ref _right330, value); }
	public string Left660  { get => _left660;  set => SetProperty(ref _left660, value); }
	public string Right660 { get => _right660; set => SetProperty(ref _right660, value); }
	public string Left660Speed  { get => _left660Speed;  set => SetProperty(ref _left660Speed, value); }
	public string Right660Speed { get => _right660Speed; set => SetProperty(ref _right660Speed, value); }
	public string Left1000 { get => _left1000; set => SetProperty(ref _left1000, value); }
	public string Right1000 { get => _right1000; set => SetProperty(ref _right1000, value); }
	public string Left1000Speed  { get => _left1000Speed;  set => SetProperty(ref _left1000Speed, value); }
	public string Right1000Speed { get => _right1000Speed; set => SetProperty(ref _right1000Speed, value); }
	public string LeftDialIn  { get => _leftDialIn;  set => SetProperty(ref _leftDialIn, value); }
	public string RightDialIn { get => _rightDialIn; set => SetProperty(ref _rightDialIn, value); }
	public string LeftRedLight  { get => _leftRedLight;  set => SetProperty(ref _leftRedLight, value); }
	public string RightRedLight { get => _rightRedLight; set => SetProperty(ref _rightRedLight, value); }
	public string LeftBreakout  { get => _leftBreakout;  set => SetProperty(ref _leftBreakout, value); }
	public string RightBreakout { get => _rightBreakout; set => SetProperty(ref _rightBreakout, value); }
	public string LeftWinner  { get => _leftWinner;  set => SetProperty(ref _leftWinner, value); }
	public string RightWinner { get => _rightWinner; set => SetProperty(ref _rightWinner, value); }
	public string Margin { get => _margin; set => SetProperty(ref _margin, value); }

	// Display names — updated from NextUp or direct entry
	public string LeftDriverName
	{
		get => _leftDriverName;
		set
		{
			if (!SetProperty(ref _leftDriverName, value)) return;
			OnPropertyChanged(nameof(LeftCarNumber));
			OnPropertyChanged(nameof(LeftDriverDisplay));
			OnPropertyChanged(nameof(LeftHometown));
			OnPropertyChanged(nameof(LeftState));
		}
	}

	public string RightDriverName
	{
		get => _rightDriverName;
		set
		{
			if (!SetProperty(ref _rightDriverName, value)) return;
			OnPropertyChanged(nameof(RightCarNumber));
			OnPropertyChanged(nameof(RightDriverDisplay));
			OnPropertyChanged(nameof(RightHometown));
			OnPropertyChanged(nameof(RightState));
		}
	}

	// Car number and driver display — derived from driver name matches in DB
	public string LeftCarNumber  => LookupDriverNumber(LeftDriverName);
	public string RightCarNumber => LookupDriverNumber(RightDriverName);

	// Hometown + state for the banner, matched by driver name. Blank when unknown.
	public string LeftHometown  => LookupDriverHometown(LeftDriverName);
	public string RightHometown => LookupDriverHometown(RightDriverName);
	public string LeftState     => LookupDriverState(LeftDriverName);
	public string RightState    => LookupDriverState(RightDriverName);

	// "#number playerName" formatted display string
	public string LeftDriverDisplay  =>
		!string.IsNullOrEmpty(LeftCarNumber) ? $"#{LeftCarNumber} {LeftDriverName}" : LeftDriverName;
	public string RightDriverDisplay =>
		!string.IsNullOrEmpty(RightCarNumber) ? $"#{RightCarNumber} {RightDriverName}" : RightDriverName;

	// Photo paths (for DataTemplate Image bindings)
	public string LeftPhotoPath
	{
		get => _leftPhotoPath;
		set => SetProperty(ref _leftPhotoPath, value);
	}

	public string RightPhotoPath
	{
		get => _rightPhotoPath;
		set => SetProperty(ref _rightPhotoPath, value);
	}

	// Per-lane driver search. Filters the drivers of the selected class as you type a
	// name or car number in that lane; ResolveLaneByNumber assigns an exact or single match.
	public string LeftLaneSearch {
		get => _leftLaneSearch;
		set { SetProperty(ref _leftLaneSearch, value); UpdateLaneMatches("Left", value); }
	}
	public string RightLaneSearch {
		get => _rightLaneSearch;
		set { SetProperty(ref _rightLaneSearch, value); UpdateLaneMatches("Right", value); }
	}
	public List<DriverEntity> LeftLaneMatches {
		get => _leftLaneMatches;
		set => SetProperty(ref _leftLaneMatches, value);
	}
	public List<DriverEntity> RightLaneMatches {
		get => _rightLaneMatches;
		set => SetProperty(ref _rightLaneMatches, value);
	}
	public ICommand AssignLeftDriverCommand { get; private set; } = null!;
	public ICommand AssignRightDriverCommand { get; private set; } = null!;
	public ICommand ByeLeftCommand { get; private set; } = null!;
	public ICommand ByeRightCommand { get; private set; } = null!;

	// ── Commands ──────────────────────────────────────────────────────
	public ICommand SetModeCommand { get; }
	public ICommand SelectClassCommand { get; }
	public ICommand AcceptResultCommand { get; }
	public ICommand ClearScoreboardCommand { get; }
	public ICommand ConnectCommand { get; }
	public ICommand DisconnectCommand { get; }
	public ICommand ViolationCommand { get; }
	public ICommand StartTreeCommand { get; }
	public ICommand ClearTreeCommand { get; }
	public ICommand SetDialInsCommand { get; }
	public ICommand RecallResultsCommand { get; }
	public ICommand AutoDetectPortCommand { get; }
	public ICommand SimulateRunCommand { get; }
	public ICommand SimulateStagedCommand { get; }
	public ICommand AbortRunCommand { get; }
	public ICommand FlashRedsCommand { get; }
	public ICommand TreeBrightnessCommand { get; }
	public ICommand ScoreboardBrightnessCommand { get; }
	public ICommand AlignmentModeCommand { get; }
	public ICommand CheckSensorsCommand { get; }

	public bool IsCheckingSensors {
		get => _isCheckingSensors;
		private set {
			if (SetProperty(ref _isCheckingSensors, value)) {
				OnPropertyChanged(nameof(CheckSensorsButtonLabel));
			}
		}
	}
	public string CheckSensorsButtonLabel => _isCheckingSensors ? "Stop Check" : "Check Sensors";

	public ICommand RecallHalfTrackCommand { get; }
	public ICommand StartMonitoringCommand { get; }
	public ICommand SetCountdownCommand { get; }
	public ICommand SetTimeOfDayCommand { get; }
	public ICommand RefreshSavedBracketsCommand { get; }
	public ICommand LoadBracketToQueueCommand { get; }

	private SavedBracketChoice? _selectedSavedBracket;
	public SavedBracketChoice? SelectedSavedBracket {
		get => _selectedSavedBracket;
		set {
			if (SetProperty(ref _selectedSavedBracket, value)) {
				CommandManager.InvalidateRequerySuggested();
			}
		}
	}

	// Alignment indicators: gray until the first alignment frame arrives.
	public string AlignLeftStage  { get => _alignLeftStage;  set => SetProperty(ref _alignLeftStage, value); }
	public string AlignRightStage { get => _alignRightStage; set => SetProperty(ref _alignRightStage, value); }
	public string AlignLeft60     { get => _alignLeft60;     set => SetProperty(ref _alignLeft60, value); }
	public string AlignRight60    { get => _alignRight60;    set => SetProperty(ref _alignRight60, value); }

	// Sensor Information panel indicators (Launch / 60-ft / 330-ft / Speed / 660-ft /
	// 1000-ft / finish), per-lane. Gray until a sensor reports; live alignment frames and
	// run results update them.
	public string SensorLeftStage   { get => _sensorLeftStage;   set => SetProperty(ref _sensorLeftStage, value); }
	public string SensorRightStage  { get => _sensorRightStage;  set => SetProperty(ref _sensorRightStage, value); }
	public string SensorLeft60      { get => _sensorLeft60;      set => SetProperty(ref _sensorLeft60, value); }
	public string SensorRight60     { get => _sensorRight60;     set => SetProperty(ref _sensorRight60, value); }
	public string SensorLeft330     { get => _sensorLeft330;     set => SetProperty(ref _sensorLeft330, value); }
	public string SensorRight330    { get => _sensorRight330;    set => SetProperty(ref _sensorRight330, value); }
	public string SensorLeft660     { get => _sensorLeft660;     set => SetProperty(ref _sensorLeft660, value); }
	public string SensorRight660    { get => _sensorRight660;    set => SetProperty(ref _sensorRight660, value); }
	public string SensorLeft1000    { get => _sensorLeft1000;    set => SetProperty(ref _sensorLeft1000, value); }
	public string SensorRight1000   { get => _sensorRight1000;   set => SetProperty(ref _sensorRight1000, value); }
	public string SensorLeftSpeed   { get => _sensorLeftSpeed;   set => SetProperty(ref _sensorLeftSpeed, value); }
	public string SensorRightSpeed  { get => _sensorRightSpeed;  set => SetProperty(ref _sensorRightSpeed, value); }
	public string SensorLeftFinish  { get => _sensorLeftFinish;  set => SetProperty(ref _sensorLeftFinish, value); }
	public string SensorRightFinish { get => _sensorRightFinish; set => SetProperty(ref _sensorRightFinish, value); }

	/// <summary>Push the active class + run state to the timer (run info / payout label,
	/// round into the Run Message). Fire-and-forget: no ACK/retry.</summary>
	public void SendRunInfo(string leftDriver, string rightDriver, string winBy,
		string className, string roundName)
	{
		// Dropped without notice when disconnected. There is no queue or retry.
		if (!IsConnected || _transport == null) return;
		// Two spaces between date and time, on a 12-hour clock with no AM/PM marker.
		string dateTime = System.DateTime.Now.ToString("MM/dd/yy  hh:mm:ss");
		foreach (byte[] frame in _protocol.BuildRunInfoCommands(leftDriver, rightDriver, winBy,
				className, roundName, dateTime))
			_transport.Write(frame);
	}

	// Config — the VM gets a reference when the view loads so the configuration preamble
	// can read trap distance, scoreboard options, etc.
	private AppConfiguration? _config;
	public AppConfiguration? Config
	{
		get => _config;
		set {
			// Every assignment resends the preamble, even of the same object. SendConfigPreamble
			// returns early when not connected.
			_config = value;
			OnPropertyChanged(nameof(Config));
			OnPropertyChanged(nameof(Show1000));
			OnPropertyChanged(nameof(ShowQuarterMile));
			// Rebind: tab order can change with board layout
			OnPropertyChanged(nameof(TabLeftSearch));
			OnPropertyChanged(nameof(TabRightSearch));
			OnPropertyChanged(nameof(TabLeftDialIn));
			OnPropertyChanged(nameof(TabRightDialIn));
			// Resend the configuration preamble so the controller matches the new settings.
			SendConfigPreamble(Array.Empty<string>());
		}
	}

	// Operator tab config: false = stacked, true = per-lane board layout.
	private bool TabByLane => _config?.RaceControlTabByLane ?? false;
	/// <summary>
	/// Stacked order is left search 1, right search 2, left dial-in 3, right dial-in 4. By lane it
	/// is left search 1, left dial-in 2, right search 3, right dial-in 4.
	/// </summary>
	public int TabLeftSearch => TabByLane ? 1 : 1;
	public int TabRightSearch => TabByLane ? 3 : 2;
	public int TabLeftDialIn => TabByLane ? 2 : 3;
	public int TabRightDialIn => 4;

	// Track race length = the track's finish line (1320 / 1000 / 660), independent of any
	// class's race length. Falls back to 1320 when unset or out of range.
	private int TrackRaceLength => _config?.TrackRaceLength is >= 60 and <= 1320 ? _config.TrackRaceLength : 1320;

	// Sensor Info layout: which half-track columns to show for the race length.
	public bool Show1000 => CurrentRaceLength >= 1000;
	/// <summary>
	/// Together with Show1000: 660 ft shows neither column, 1000 ft shows only the 1000 column,
	/// 1320 shows both.
	/// </summary>
	public bool ShowQuarterMile => CurrentRaceLength >= 1320;

	private DispatcherTimer? _autoAcceptTimer;
	private DispatcherTimer? _blankTimer;

	private void TryAutoAccept()
	{
		CancelAutoAccept();
		// Armed before the AutoAccept check. That timer only arms when AutoAccept is off, so at
		// most one of the two timers is ever pending.
		ArmBlankAfterTimer();
		if (_config == null || !_config.AutoAccept || LastResult == null) return;

		// The accepted run stays on the board this many seconds before clearing. A value of 0 or
		// less clears at once.
		int holdSeconds = _config.ScoreboardHoldTime;

		if (_config.AutoAcceptDelay <= 0)
		{
			OnAcceptResult(holdSeconds); // delay 0 → immediate, optionally clear after hold
			return;
		}

		// DispatcherTimer fires on the UI thread, so OnAcceptResult is safe to call directly.
		_autoAcceptTimer = new System.Windows.Threading.DispatcherTimer
			{ Interval = TimeSpan.FromSeconds(_config.AutoAcceptDelay) };
		_autoAcceptTimer.Tick += (_, _) =>
		{
			_autoAcceptTimer!.Stop();
			// If the result was accepted or cleared by hand during the delay, the tick does
			// nothing.
			if (LastResult != null) OnAcceptResult(holdSeconds);
		};
		_autoAcceptTimer.Start();
		StatusMessage = $"Auto-accept in {_config.AutoAcceptDelay}s...";
	}

	private void CancelAutoAccept()
	{
		_autoAcceptTimer?.Stop();
		_autoAcceptTimer = null;
	}

	private void ArmBlankAfterTimer()
	{
		CancelBlankTimer();
		// Arms only when blanking is enabled, auto-accept is off and a result is pending.
		if (_config?.ScoreboardBlankAfter30Sec != true || _config.AutoAccept || LastResult == null) return;
		// Only blank results nobody accepted — and only if THIS result is still on screen.
		var armed = LastResult;
		// The 30 s is fixed and does not depend on ScoreboardHoldTime.
		_blankTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
		_blankTimer.Tick += (_, _) =>
		{
			CancelBlankTimer();
			if (ReferenceEquals(LastResult, armed)) OnClearScoreboard();
		};
		_blankTimer.Start();
	}

	private void CancelBlankTimer()
	{
		_blankTimer?.Stop();
		_blankTimer = null;
	}

	/// <summary>End-of-run clock for a bye run: with AutoAccept on, the run is saved after the
	/// scoreboard hold time (at least 3 s); otherwise the operator reviews and accepts.</summary>
	private DispatcherTimer? _byeAcceptTimer;
	/// <summary>Starts (or restarts) the short end-of-run clock for the COMPLETE bye frame.</summary>
	private void StartByeAcceptTimer()
	{
		// A new complete frame restarts the clock, so repeated frames delay the save instead of
		// saving twice.
		_byeAcceptTimer?.Stop(); _byeAcceptTimer = null;
		string why = _byeRunAutoEnded ? "Bye run complete" : "Bye run — press End Race to close the run on the console";
		if (Config == null || !Config.AutoAccept)
		{
			StatusMessage = why + " — review and Accept to save";
			return;
		}
		// Examples: hold time 1 gives 3 s, hold time 10 gives 10 s.
		int holdSeconds = Math.Max(Config?.ScoreboardHoldTime ?? 10, 3);
		_byeAcceptTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(holdSeconds) };
		_byeAcceptTimer.Tick += (_, _) => { _byeAcceptTimer!.Stop(); _byeAcceptTimer = null;
			// Pass 0 so the scoreboard clears as soon as the result is saved.
			OnAcceptResult(0); };
		_byeAcceptTimer.Start();
		StatusMessage = $"{why} — auto-accepting in {holdSeconds}s";
	}

	/// <summary>Set once the bye racing lane has crossed the line and we've sent the
	/// controller F4 X to close the run. Stops duplicate sends until next run.</summary>
	private bool _byeRunAutoEnded = false;
	/// <summary>Logs once per run when the bye auto-end (F4 X) was not sent.</summary>
	private bool _byeAutoEndSuppressionLogged = false;

	/// <summary>True if the ACTIVE (non-BYE) lane has actually crossed the finish line.</summary>
	private bool HasByeLaneCrossedFinish(TimingResult r) => ByeRun.RunningLaneFinished(
		LeftDriverName, RightDriverName, r.LeftFinishTripped, r.RightFinishTripped,
		r.LeftSpeed, r.RightSpeed, r.LeftET, r.RightET);

	/// <summary>Sends F4 X to close the bye run on the console.
	/// Once only — guarded by _byeRunAutoEnded.</summary>
	private void EndByeRunOnce()
	{
		// The flag is set before the write, so every later frame of this run returns here. Only
		// OnStartTree clears it.
		if (_byeRunAutoEnded) return;
		_byeRunAutoEnded = true;
		// Built from ProtocolCommon rather than _protocol, the same as the operator's abort
		// button.
		_transport.Write(ProtocolCommon.BuildAbortRunCommand());
		AppLogger.Info("RaceControl", "Bye run: running lane crossed the finish — auto-ending (F4 X) to release splits");
	}

	/// <summary>Diagnostic: log why the auto-end condition rejected this frame.</summary>
	private void LogByeAutoEndSuppressed(TimingResult r)
	{
		// Logged at most once per run, whether or not the run is later auto-ended.
		if (_byeRunAutoEnded || _byeAutoEndSuppressionLogged) return;
		_byeAutoEndSuppressionLogged = true;
		// Both finish flags set on a bye is reported as junk. Otherwise the racing lane simply
		// hasn't shown a finish yet.
		string why = r.LeftFinishTripped && r.RightFinishTripped
			? "status byte claims BOTH lanes finished (junk — impossible on a bye)"
			: "no finish evidence on the racing lane yet";
		AppLogger.Info("RaceControl", $"Bye run: auto-end (F4 X) NOT sent — {why}. " +
			$"finishTripped L={r.LeftFinishTripped} R={r.RightFinishTripped}; " +
			$"ET L='{r.LeftET}' R='{r.RightET}'; speed L='{r.LeftSpeed}' R='{r.RightSpeed}'. " +
			"The console is still waiting for a second car — press End Race if the run doesn't close.");
	}

	private int _treeStartRetryCount;
	/// <summary>
	/// With the 500 ms ACK window, a console that never answers gets three writes before the start
	/// is reported as failed.
	/// </summary>
	private const int MaxTreeRetries = 3;

	// ── Command ACK tracking ───────────────────────────────────────────
	// Tree-start is tracked with a retry loop; any inbound frame counts as the ACK.
	private DispatcherTimer? _ackTimer;
	private bool _awaitingAck;
	private byte[]? _pendingTreeCommand;

	/// <summary>
	/// Written on the reader thread and read by the UI-thread startup check. It is reset on every
	/// successful open, so only bytes from the current session count.
	/// </summary>
	private bool _inboundSinceConnect;

	/// <summary>
	/// Reload the master class list, the port list and the saved brackets.
	/// </summary>
	public void LoadData()
	{
		// Master tables only — NEVER touch the staging queue / dial-in fields here.
		Classes.Clear();
		if (_database != null)
			foreach (var c in DatabaseModelMapper.LoadClasses(_database))
				Classes.Add(c);

		RefreshPorts();
		RefreshSavedBrackets();
	}

	/// <summary>
	/// Re-query the class list from the database and update the dropdown, so a newly
	/// added class shows up without restarting the app.
	/// </summary>
	public void ReloadClasses()
	{
		if (_database == null) return;

		// The reload builds new RaceClass objects, so the selection is found again by name.
		var selectedName = _selectedClass?.Name;

		Classes.Clear();
		foreach (var c in DatabaseModelMapper.LoadClasses(_database))
			Classes.Add(c);

		RaceClass? match = null;
		if (selectedName != null)
			match = Classes.FirstOrDefault(c => string.Equals(c.Name, selectedName, StringComparison.OrdinalIgnoreCase));

  		// Cleared so the re-found class, a new object whose settings may have changed, is sent to
  		// the controller again.
  		_lastAppliedClassName = null;

		// If nothing matches, for example because the class was renamed or deleted, the selection
		// becomes null and nothing is sent.
		SelectedClass = match;
		// Saved brackets may reference a class/event that changed — refresh too.
		RefreshSavedBrackets();
	}

	/// <summary>Rebuild the saved-brackets list from the database (saved ladder brackets for
	/// the active event). No-op when no database.</summary>
	public void RefreshSavedBrackets()
	{
		SavedBrackets.Clear();
		if (_database == null) return;
		var ev = _database.GetActiveEvent();
		var brackets = _database.GetSavedLadderBrackets(ev?.Id);
		foreach (var b in brackets)
		{
			// Example display: "Super Pro — Round 2 (16)". The class shows as "?" when the bracket
			// has none.
			string display = $"{b.Class?.Name ?? "?"} — {b.Name} ({b.BracketSize})";
			SavedBrackets.Add(new SavedBracketChoice(b.Id, display, b.BracketSize, b.UpdatedAt));
		}
	}

	/// <summary>Deserialize the selected saved bracket's BracketSnapshot and push it into the
	/// staging queue via StagingViewModel.LoadBracketToQueue, then switch to Eliminations
	/// and refresh the NextUp panel.</summary>
	private void OnLoadBracketToQueue()
	{
		if (_database == null || Staging == null || SelectedSavedBracket == null) return;
		var entity = _database.LoadLadderBracket(SelectedSavedBracket.Id);
		if (entity == null) { StatusMessage = "Bracket not found in database"; return; }

		var snap = BracketSnapshot.FromJson(entity.StateJson);
		if (snap == null) { StatusMessage = "Saved bracket has no state to load"; return; }

		int loaded = Staging.LoadBracketToQueue(snap,
			className: entity.Class?.Name ?? string.Empty,
			bracketName: entity.Name);

		// Mode and class change only when something was queued. An empty bracket leaves both as
		// they were.
		if (loaded > 0)
		{
			Staging.NotifyNextUp();
			PrepareForEliminations(entity.Class?.Name);
			StatusMessage = $"Loaded bracket '{entity.Name}' — {loaded} pairing(s) into queue";
		}
		else
		{
			StatusMessage = $"Bracket '{entity.Name}' had nothing to stage";
		}
	}
	public void RefreshPorts()
	{
		AvailablePorts.Clear();
		// "- none -" is always the first entry. Connect and auto-connect both refuse it.
		AvailablePorts.Add("- none -");
		foreach (var p in SerialPortService.GetAvailablePorts())
			AvailablePorts.Add(p);
	}

	/// <summary>
	/// Any other value, null included, maps to P2750.
	/// </summary>
	private ProtocolFamily UserConfiguredFamily() => _config?.TimerModel switch {
		"P2700" => ProtocolFamily.P2700,
		"P2900XLP" => ProtocolFamily.P2900XLP,
		_ => ProtocolFamily.P2750
	};
	private IProtocol ProtocolFromUserSetting() => ProtocolFactory.Create(UserConfiguredFamily());
	// ── Connect / Disconnect ──────────────────────────────────────────

	private void OnConnect(object? param)
	{
		// Swap in the right transport implementation BEFORE we call Open() — the user's
		// choice in Settings is read from Config.TransportKind.
		EnsureTransportKind(_config?.TransportKind ?? "Serial");

		// Ethernet: the endpoint is "host:port" from Config. Serial: the explicit port name
		// passed in, else SelectedPort.
		string endpoint;
		string cfgTransport = _config?.TransportKind ?? "Serial";
		if (cfgTransport is "TcpEthernet" or "TcpDual")
		{
			string host = _config?.EthernetHost ?? string.Empty;
			int    port = _config?.EthernetPort ?? 5000;
			if (string.IsNullOrWhiteSpace(host))
			{
				StatusMessage = "Configure the Ethernet host in System Settings before connecting";
				return;
			}
			endpoint = $"{host}:{port}";
			if (cfgTransport == "TcpDual")
				Services.AppLogger.Info("Connect", "TransportKind=TcpDual selected but RedundantTransport is not yet implemented; using primary endpoint only");
		}
		else
		{
			// An explicit port name wins over SelectedPort. Auto-detect and startup auto-connect
			// both pass one.
			endpoint = (param as string) ?? SelectedPort;
			if (string.IsNullOrEmpty(endpoint) || endpoint == "- none -")
			{
				StatusMessage = "Select a COM port";
				return;
			}
		}

		if (_transport.Open(endpoint))
		{
			// Race control uses the settings-chosen generation; version query confirms it. Set
			// before IsConnected, whose connect edge builds the class settings with it.
			_protocol = ProtocolFromUserSetting();
			OnPropertyChanged(nameof(Protocol));
			OnPropertyChanged(nameof(Is2750));
			IsConnected = true;
			StatusMessage = $"Connected to {endpoint}";
			// Remember a changed serial port in the configuration.
			if (cfgTransport == "Serial" && _config != null && _config.DataCommPort != endpoint)
				_config.DataCommPort = endpoint;

			// Blanked so the recovery timer and the startup check treat the console as unanswered
			// until a new version response arrives.
			ChipRevision = string.Empty;
			_inboundSinceConnect = false;

			// Perfect-RT reset + version query to confirm protocol and chip revision.
			// Held as a local — _protocol can be replaced by a later connect before this runs.
			var handshakeProtocol = _protocol;
			// Runs off the UI thread so the pauses don't block it. Failures are only logged, and
			// the connection stays marked as open.
			Task.Run(() =>
			{
				try
				{
					if (handshakeProtocol is Protocol2900XLP)
					{
						SendXLscoreInitConfig(); // F4 T init — no version query, XLscore has no version command
					}
					else
					{
						// The Perfect-RT reset goes first, and the 20 ms pause separates it from
						// the version query.
						_transport.Write(handshakeProtocol.BuildPerfectRtCommand(0));
						Thread.Sleep(20);
						_transport.Write(handshakeProtocol.BuildVersionCommand());
					}
				}
				catch (Exception ex) { Services.AppLogger.Warning("Connect", "Post-connect handshake failed", ex); }
			});

			// Stuck-mode recovery: a console latched in ALIGN mode never answers F4 V. If no
			// version response arrives within 600ms, send '5' CR as a reset and re-try F4 V.
			var recoveryTimer = new System.Windows.Threading.DispatcherTimer
			{
				Interval = TimeSpan.FromMilliseconds(600),
			};
			// This is a one-shot recovery: a single '5' CR and a single F4 V retry. If that also
			// goes unanswered, nothing further is tried here.
			recoveryTimer.Tick += (_, _) =>
			{
				recoveryTimer.Stop();
				if (!IsConnected) return;
				// A version response has already set ChipRevision, so there is nothing to recover.
				if (!string.IsNullOrEmpty(ChipRevision)) return;
				AppLogger.Info("Connect", "No F4 V response after 600ms; sending '5' CR to recover from possible stuck ALIGN mode, then re-trying F4 V.");
				// Capture the protocol NOW — it may be reassigned before the delayed re-try.
				var recoveryProtocol = _protocol;
				_ = Task.Run(async () =>
				{
					try
					{
						_transport.Write(new byte[] { (byte)'5', 0x0D });
						// 120 ms gap between the reset byte and the repeated version query.
						await Task.Delay(120);
						_transport.Write(recoveryProtocol.BuildVersionCommand());
					}
					catch (Exception ex) { AppLogger.Warning("Connect", "ALIGN-recovery probe failed", ex); }
				});
			};
			recoveryTimer.Start();
		}
		else
		{
			StatusMessage = $"Failed to connect to {endpoint}";
		}
	}

	/// <summary>
	/// Only called from the post-connect worker task, so the Thread.Sleep pauses never run on the
	/// UI thread.
	/// </summary>
	private void SendXLscoreInitConfig()
	{
		// XLscore console responds ONLY to F4 T named config.
		void Pause() => Thread.Sleep(20);
		_transport.Write(new byte[] { 244, 54, 42, 13 });             // F4 6*
		Pause();
		_transport.Write(new byte[] { 244, 86, 74, 13 });             // F4 VJ
		Pause();
		_transport.Write(new byte[] { 57, 16, 16, 13 });
		Pause();
		// Frames go out in array order, each followed by the 20 ms pause. The R0 line is written
		// last.
		byte[][] frames = {
			[244, 84, 49, 32, 32, 32, 32, 32, 32, 88, 76, 115, 99, 111, 114, 101, 32, 80, 82, 79, 32, 97, 110, 48, 48, 49, 12, 49, 48, 247, 13],
			[244, 84, 50, 100, 32, 88, 76, 115, 99, 111, 114, 101, 32, 73, 73, 32, 32, 32, 32, 32, 32, 32, 32, 48, 48, 49, 12, 49, 48, 110, 13],
			[244, 84, 51, 32, 82, 97, 99, 101, 32, 77, 97, 110, 97, 103, 101, 109, 101, 110, 116, 32, 83, 111, 102, 48, 48, 49, 12, 49, 48, 121, 13],
			[244, 84, 52, 116, 119, 97, 114, 101, 32, 32, 32, 32, 32, 32, 32, 32, 32, 32, 32, 102, 111, 114, 32, 48, 48, 49, 12, 49, 48, 100, 13],
			[244, 84, 53, 50, 55, 48, 48, 32, 115, 101, 114, 105, 101, 115, 32, 88, 76, 32, 87, 105, 114, 101, 108, 48, 48, 49, 12, 49, 48, 214, 13],
			[244, 84, 54, 101, 115, 115, 32, 32, 32, 32, 32, 32, 97, 110, 100, 32, 50, 57, 48, 48, 32, 115, 101, 48, 48, 49, 12, 49, 48, 157, 13],
			[244, 84, 55, 114, 105, 101, 115, 32, 88, 76, 32, 80, 114, 111, 102, 101, 115, 115, 105, 111, 110, 97, 108, 48, 48, 49, 12, 49, 48, 9, 13],
			[244, 84, 56, 17, 17, 54, 48, 70, 84, 17, 17, 17, 51, 51, 48, 70, 84, 17, 17, 17, 54, 54, 48, 32, 70, 84, 17, 48, 48, 255, 13],
			[244, 84, 57, 17, 49, 48, 48, 48, 70, 84, 17, 48, 48, 49, 48, 48, 48, 49, 48, 48, 48, 48, 48, 48, 48, 48, 48, 48, 48, 96, 13],
		};
		foreach (var f in frames) { _transport.Write(f); Pause(); }
		_transport.Write(new byte[] { 82, 48, 13 }); // R0
	}

	/// <summary>
	/// Startup auto-connect, using the configured Ethernet endpoint or the saved COM port.
	/// Skipped silently when:
	///   - a session is already open
	///   - no Ethernet host / DataCommPort is saved (fresh install / first-run)
	///   - the saved port is no longer in AvailablePorts (cable removed, driver unloaded)
	/// </summary>
	public void AutoConnectOnStartup()
	{
		// Never replaces a session that is already open.
		if (IsConnected) return;

		string cfgTransport = _config?.TransportKind ?? "Serial";
		bool isTcp = cfgTransport is "TcpEthernet" or "TcpDual";
		if (isTcp)
		{
			if (string.IsNullOrWhiteSpace(_config?.EthernetHost))
			{
				StatusMessage = "Auto-connect skipped — no Ethernet host configured";
				return;
			}
			// _config is non-null here, because a null config makes the host test above true and
			// returns.
			var endpoint = $"{_config.EthernetHost}:{_config.EthernetPort}";
			Services.AppLogger.Info("Connect", $"Startup auto-connect (master): TCP {endpoint}");
			OnConnect(null);
			// Only startup auto-connect gets this liveness check. A manual connect stays open even
			// if the console is silent.
			if (IsConnected) StartStartupConnectVerification(endpoint);
			return;
		}

		// Serial path.
		string port = _config?.DataCommPort ?? "- none -";
		if (string.IsNullOrWhiteSpace(port) || port == "- none -")
		{
			StatusMessage = "Auto-connect skipped — no data COM port saved in settings";
			return;
		}

		// AvailablePorts must already be filled (LoadData or RefreshPorts). With an empty list
		// every saved port is skipped as missing.
		if (!AvailablePorts.Contains(port))
		{
			StatusMessage = $"Auto-connect skipped — saved port {port} not present";
			Services.AppLogger.Warning("Connect", $"Startup auto-connect: saved DataCommPort {port} not in available ports");
			return;
		}

		Services.AppLogger.Info("Connect", $"Startup auto-connect (master): Serial {port}");
		// Set before connecting so the port list shows the port being opened.
		SelectedPort = port;
		OnConnect(port);
		if (IsConnected) StartStartupConnectVerification(port);
	}

	/// <summary>
	/// Opening the saved endpoint is no proof the controller is powered on. After a grace
	/// window, if neither a version response nor any inbound byte arrived, drop the
	/// connection and say the controller isn't responding, so the operator knows to power it on.
	/// </summary>
	private void StartStartupConnectVerification(string endpoint)
	{
		var timer = new System.Windows.Threading.DispatcherTimer
			{ Interval = TimeSpan.FromMilliseconds(1500) };
		// One-shot 1.5 s window. Either a version reply (ChipRevision set) or any inbound byte
		// counts as the controller being alive.
		timer.Tick += (_, _) =>
		{
			timer.Stop();
			if (!IsConnected) return; // user or watchdog already dealt with it
			if (!string.IsNullOrEmpty(ChipRevision) || _inboundSinceConnect) return; // it answered
			Services.AppLogger.Warning("Connect", $"Startup auto-connect: no controller response " +
				$"from {endpoint} within 1.5s — treating as disconnected.");
			// OnDisconnect sets its own status text, which the message below then replaces.
			OnDisconnect();
			StatusMessage = $"Auto-connect: no response from controller on {endpoint} — disconnected";
		};
		timer.Start();
	}

	private void OnDisconnect()
	{
		// The retry loop is stopped before closing, so a pending 500 ms tick can't write the tree
		// command to the closed transport.
		CancelAckTimer();
		_transport.Close();
		IsConnected = false;
		StatusMessage = "Disconnected";
	}

	private void OnAutoDetectPort()
	{
		var ports = SerialPortService.GetAvailablePorts();
		if (ports.Length == 0) { StatusMessage = "No COM ports found"; return; }

		StatusMessage = "Auto-detecting COM port...";
		// Every listed port is probed at the same time. Each probe has its own SerialPortService
		// with AutoReconnect off and its own protocol instance, so probes never touch the live
		// transport or its handlers.
		foreach (var portName in ports)
		{
			var testPort = new SerialPortService { AutoReconnect = false };
			var probe = ProtocolFromUserSetting();
			bool found = false;

			// Runs on that port's reader thread. Only the connect itself is moved to the UI
			// thread.
			testPort.DataReceived += (data) =>
			{
				if (probe.ClassifyPacket(data) == PacketType.PortAckReply)
				{
					// Set before closing, so the 500 ms tick below leaves an answering port alone.
					found = true;
					testPort.Close();
					testPort.Dispose();
					Application.Current?.Dispatcher.BeginInvoke(() =>
					{
						SelectedPort = portName;
						OnConnect(portName);  // explicit — don't fall back to stale SelectedPort
					});
				}
			};

			if (testPort.Open(portName))
			{
				testPort.Write(probe.BuildPortCheckCommand());
				// A port has 500 ms to answer the port check. A silent port is then closed and
				// disposed.
				var timer = new System.Windows.Threading.DispatcherTimer
					{ Interval = TimeSpan.FromMilliseconds(500) };
				timer.Tick += (_, _) =>
				{
					timer.Stop();
					if (!found) { testPort.Close(); testPort.Dispose(); }
				};
				timer.Start();
			}
			else
			{
				// A port that failed to open is disposed at once, with no timer.
				testPort.Dispose();
			}
		}
	}

	// ── Serial data processing ────────────────────────────────────────

	private void OnSerialData(byte[] data)
	{
		// Set on the transport's reader thread, before the frame is handed to the UI thread. The
		// startup liveness check therefore sees traffic even while the dispatcher queue is still
		// behind.
		_inboundSinceConnect = true;
		// All packet handling, and every property change it causes, runs on the UI thread through
		// BeginInvoke.
		Application.Current?.Dispatcher.BeginInvoke(() => ProcessPacket(data));
	}

	/// <summary>
	/// Packet routing: the protocol classifies each frame and decodes its payload.
	/// </summary>
	private void ProcessPacket(byte[] data)
	{
		// Frames are handled in arrival order on the UI thread. A frame queued behind a version
		// response is classified with the protocol that response just installed, not the one in
		// force when the bytes arrived.
		var type = _protocol.ClassifyPacket(data);

		// Any response confirms the pending tree start
		if (_awaitingAck) OnAckReceived();

		switch (type)
		{
		case PacketType.Ack:
			OnAckReceived();
			break;

		case PacketType.PortAckReply:
			StatusMessage = "Port ACK received";
			break;

		case PacketType.FinalResults:
		case PacketType.FinalResultsPcOnly:
			// Only exactly 31 bytes counts as a complete results frame. For any other length the
			// partial frame is dropped and a recall is sent, so the scoreboard keeps its current
			// readings. Example: a 19-byte frame causes a recall and changes nothing.
			if (data.Length != 31) {
				// Incomplete packet — recall the results from the controller's memory.
				_transport.Write(_protocol.BuildRecallCommand());
				StatusMessage = $"Incomplete results ({data.Length}B) — recalled";
				break;
			}
			var result = _protocol.DecodeResultPacket(data);
			if (result != null)
			{
				if (CurrentRaceLength != 1320) {
					// RAW finish-frame bytes at a short race length, for diagnosis.
					AppLogger.Info("RaceControl", $"Finish RAW @ {CurrentRaceLength}ft [{data.Length}B]: {BitConverter.ToString(data)}");
				}

				// LastResult is latched before the display update. FlagMissedSensors, run later
				// from the half-track frame, reads it to tell which lanes ran.
				LastResult = result;
				UpdateScoreboard(result);
				UpdateSensorIndicators(result);
				StatusMessage = type == PacketType.FinalResultsPcOnly
					? "Results received (PC only — scoreboard blanked)"
					: "Results received";

				// A bye run never takes the normal auto-accept path. It gets the bye end-of-run
				// clock, which a later complete frame restarts.
				if (IsByeRun)
				{
					if (HasByeLaneCrossedFinish(result)) EndByeRunOnce();
					else LogByeAutoEndSuppressed(result);
					StartByeAcceptTimer();
				}
				else
				{
					TryAutoAccept();
				}
			}
			break;

		case PacketType.RtDuringRun:
			var rtRes = _protocol.DecodeResultPacket(data);
			if (rtRes != null)
			{
				UpdateScoreboard(rtRes);
				UpdateSensorIndicators(rtRes);
				// Outside a bye, live frames only update the display. LastResult stays unset, and
				// Accept stays disabled, until the final results frame.
				if (IsByeRun && HasByeLaneFinished(rtRes)) {
					LastResult = rtRes;            // bye result latched → pending accept
					// Close the run on the console once the racing lane has crossed the finish.
					if (HasByeLaneCrossedFinish(rtRes)) EndByeRunOnce();
					StartByeAcceptTimer();         // full frame is complete → end clock
				} else {
					StatusMessage = "Race in progress";
				}
			}
			break;

		case PacketType.DialInResponse:
			var dial = _protocol.DecodeResultPacket(data);
			if (dial != null)
			{
				// The console's echo overwrites both dial-in fields.
				LeftDialIn = dial.LeftDialIn;
				RightDialIn = dial.RightDialIn;
				StatusMessage = "Dial-ins confirmed";
			}
			break;

		case PacketType.ClearScoreboard:
			// OnClearScoreboard also sends a clear command back to the console while connected.
			OnClearScoreboard();
			StatusMessage = "Scoreboard cleared by console";
			break;

		case PacketType.VersionResponse:
			if (data.Length < 8) break; // defensive: chip-rev parser indexes data[5]..data[7]
			ChipRevision = ProtocolFactory.ParseChipRevision(data);
			// A length of 4 or more keeps both Substring calls in range. Examples: "A.35…" gives
			// 35 (XLW), "1204" gives 12 (XLP), "0905" gives 9 (XL). Text that is not numeric
			// leaves SystemType as it was.
			if (ChipRevision.Length >= 4)
			{
				if (int.TryParse(
						ChipRevision.StartsWith("A.") ? ChipRevision.Substring(2, 2) : ChipRevision.Substring(0, 2),
						out var chipMajor))
				{
					// XL if chip <= 9, XLW if >= 33, otherwise XLP (10-32).
					SystemType = chipMajor is >= 33 ? "XLW" : chipMajor is > 9 ? "XLP" : "XL";
				}
			}

			// Sync protocol with detected hardware. The chip version decides the real generation
			// and overrides the configured TimerModel, except between the two generations that
			// share a family group — there the setting is kept.
			var configured = UserConfiguredFamily();
			// With no detection result the configured family is kept. Examples: configured P2700,
			// detected P2900XLP keeps P2700 (same group). Configured P2750, detected P2700
			// switches to P2700, and the status line shows the override note.
			var detected = ProtocolFactory.DetectFamilyFromVersion(ChipRevision, configured);
			var family = configured;
			string overrideNote = "";
			if (detected is { } d)
			{
				bool sameGroup = (d is ProtocolFamily.P2700 or ProtocolFamily.P2900XLP)
					&& (configured is ProtocolFamily.P2700 or ProtocolFamily.P2900XLP);
				if (d != configured && !sameGroup)
				{
					family = d;
					overrideNote = $"  (timer reports {d}, settings say {configured} — using {d})";
				}
			}
			_protocol = ProtocolFactory.Create(family);
			OnPropertyChanged(nameof(Protocol));
			OnPropertyChanged(nameof(Is2750));

			// Reflect the detected generation back into Config so the UI + persisted
			// setting stay consistent with what this console actually is. No-op when the
			// detection agreed with the configured value.
			if (_config != null && family != configured)
			{
				string newModel = family switch {
					ProtocolFamily.P2700    => "P2700",
					ProtocolFamily.P2750    => "P2750",
					ProtocolFamily.P2900XLP => "P2900XLP",
					_ => _config.TimerModel,
				};
				// Persisted only when the model string actually changes. If the save fails it is
				// logged, and the in-memory Config still holds the detected model.
				if (_config.TimerModel != newModel)
				{
					_config.TimerModel = newModel;
					try { Database?.SaveConfiguration(_config); }
					catch (Exception ex) { AppLogger.Warning("Config", "Auto-save of detected TimerModel failed", ex); }
				}
			}

			string chipLabel = family switch {
				ProtocolFamily.P2750    => "2750",
				ProtocolFamily.P2900XLP => "2900",
				_ => "2700",
			};
			StatusMessage = $"Connected — {chipLabel} Chip: {ChipRevision} ({SystemType}){overrideNote}";

			// 2750-only: start PC monitoring.
			if (_protocol is IProtocol2750 monitor2750)
			{
				// Sent after every version response that resolves to a 2750, including the retry
				// from the ALIGN-recovery probe.
				_transport.Write(monitor2750.BuildPcMonitorCommand());
			}
			break;

	case PacketType.StartButton:
		StatusMessage = "Start button pressed — starting tree";
		// The console's start button takes the same path as the on-screen Start Tree, including
		// the sensor-check exit, the bye reset and the ACK retries.
		OnStartTree(null);
		break;

	case PacketType.NoTree:
		// A no-tree reply ends the retry loop at once instead of waiting out the remaining
		// attempts.
		CancelAckTimer();
		StatusMessage = "NO TREE CONNECTED";
		break;

	case PacketType.Alignment:
		ProcessAlignment(data);
		break;

	case PacketType.AlignError:
		StatusMessage = "ALIGNMENT ERROR";
		break;

	case PacketType.AlignFrame:
			// Only protocols with wired alignment decode this frame. Others ignore it.
			if (_protocol is IProtocolWiredAlign wiredP)
				LastAlignment = wiredP.DecodeAlignFrame(data, IsAlignIntermediate);
			break;

	case PacketType.PcInquiry:
		StatusMessage = "PC inquiry received";
		break;

	case PacketType.RfStatus:
			if (_protocol is IProtocol2750 p2750Rf)
			{
				// Levels maps each T-Link letter to its level, and 0 means no signal. Example:
				// {C:3, D:0} gives "RF ⚠ D no signal". A not-healthy status with no zero level
				// shows "weak link".
				LastRfStatus = p2750Rf.DecodeRfStatus(data);
				// Healthy = all sensors report adequate link strength.
				if (LastRfStatus.AllHealthy)
				{
					RfHealthy = true;
					RfSummary = $"RF {LastRfStatus.Levels.Count}/{LastRfStatus.Levels.Count} OK";
				}
				else
				{
					var weak = LastRfStatus.Levels.Where(kv => kv.Value == 0)
						.Select(kv => kv.Key).ToList();
					RfHealthy = false;
					RfSummary = weak.Count > 0
						? $"RF ⚠ {string.Join(",", weak)} no signal"
						: "RF ⚠ weak link";
				}
			}
			break;

		case PacketType.HalfTrackResults:
			var ht = _protocol.DecodeHalfTrackPacket(data);
			if (ht != null)
			{
				// The order here matters. Every field is overwritten first, blanks included. Then
				// the chips that reported turn green. Then FlagMissedSensors reds only chips still
				// Gray and reads these fields. Then the recall-probe outcome is logged. Last comes
				// the finish-speed rule.
				Left330 = ht.Left330; Right330 = ht.Right330;
				Left660 = ht.Left660ET; Right660 = ht.Right660ET;
				Left660Speed = ht.Left660Speed; Right660Speed = ht.Right660Speed;
				Left1000 = ht.Left1000ET; Right1000 = ht.Right1000ET;
				Left1000Speed = ht.Left1000Speed; Right1000Speed = ht.Right1000Speed;
				// Each reporting bit trips its matching sensor light (330 / 660 / 1000).
				if (IsRealEt(ht.Left330))  SensorLeft330  = "Green";
				if (IsRealEt(ht.Right330)) SensorRight330 = "Green";
				if (IsRealEt(ht.Left660ET))  SensorLeft660  = "Green";
				if (IsRealEt(ht.Right660ET)) SensorRight660 = "Green";
				if (IsRealEt(ht.Left1000ET))  SensorLeft1000  = "Green";
				if (IsRealEt(ht.Right1000ET)) SensorRight1000 = "Green";
				// A lane that ran but shows a blank intermediate time missed that sensor —
				// flag it red in the Sensor Information panel.
				FlagMissedSensors();
				// RAW F5 I bytes + per-field decode.
				AppLogger.Info("RaceControl", $"HalfTrack RAW @ {CurrentRaceLength}ft [{data.Length}B]: {BitConverter.ToString(data)}");
				AppLogger.Info("RaceControl", $"HalfTrack decode @ {CurrentRaceLength}ft — " +
					$"L: 330=\'{ht.Left330}\' 660ET=\'{ht.Left660ET}\' 660MPH=\'{ht.Left660Speed}\' 1000ET=\'{ht.Left1000ET}\' 1000MPH=\'{ht.Left1000Speed}\'; " +
					$"R: 330=\'{ht.Right330}\' 660ET=\'{ht.Right660ET}\' 660MPH=\'{ht.Right660Speed}\' 1000ET=\'{ht.Right1000ET}\' 1000MPH=\'{ht.Right1000Speed}\'");
				// Settle the one-shot F4 I recall probe (logs whether the recall recovered a missed beam).
			if (_recallProbeOutstanding) LogRecallProbeOutcome(ht);
			// Short races: carry the trap speed into the finish speed.
				ApplyRaceLengthFinishSpeed();
				StatusMessage = "Half-track results received";
			}
			break;
		}
	}

	private void ProcessAlignment(byte[] data)
	{
		// Short frames and protocols other than 2750 fall through, and only the two stage
		// indicators are forced green.
		if (data.Length >= 8 && _protocol is IProtocol2750 p2750)
		{
			var align = p2750.DecodeAlignment(data);
			LastAlignment = align;
			AlignLeftStage  = align.LeftStage  ? "Green" : "Red";
			AlignRightStage = align.RightStage ? "Green" : "Red";
			AlignLeft60     = align.Left60     ? "Green" : "Red";
			AlignRight60    = align.Right60    ? "Green" : "Red";
			// Once run results own the chips, alignment frames update only the Align indicators. A
			// scoreboard clear or a sensor check hands the chips back.
			if (!_chipsLiveMode && !_isCheckingSensors) return;
			ApplyLiveSensorChips(align);
			return;
		}
		AlignLeftStage  = "Green";
		AlignRightStage = "Green";
	}

	// ── Commands ──────────────────────────────────────────────────────

	/// <summary>
	/// Tree byte for the selected class (tree type + crosstalk); 0 when no class is selected.
	/// </summary>
	private int ComputeTreeByte()
	{
		var rc = SelectedClass;
		// With no class selected the tree and dial-in commands carry 0.
		if (rc == null) return 0;
		return TreeConfig.TreeByte(rc.TreeType, rc.Crosstalk);
	}

	private void OnStartTree(object? param)
	{
		if (!IsConnected) return;
		// A running sensor check is ended first, so the console leaves alignment before it gets
		// the tree command.
		StopCheckSensorsIfActive();

		// A previous bye run's pending clock must never leak through.
		_byeAcceptTimer?.Stop(); _byeAcceptTimer = null;
		// Bye state is per run and is reset only here, at tree start.
		_byeRunAutoEnded = false; _byeAutoEndSuppressionLogged = false;
		int treeByte = ComputeTreeByte();
		var (leftDial, rightDial) = ByeRun.EqualizeDialIns(
			LeftDriverName, RightDriverName, LeftDialIn, RightDialIn);

		// Tree-start autostart — per-class wall time, sent along with the tree command.
		var rc = SelectedClass;
		var (autostartEnabled, autostartHour, autostartMinute, autostartSecond) = AutostartConfig.ForClass(rc);

		_pendingTreeCommand = _protocol.BuildTreeCommand(
			treeByte, leftDial, rightDial,
			autostartEnabled, autostartHour, autostartMinute, autostartSecond, false);
		AppLogger.Info("StartTree", $"class='{rc?.Name ?? "(none)"}' ttCode='{rc?.TreeType ?? "(none)"}' " +
			$"xtalk={rc?.Crosstalk ?? false} treeByte={treeByte} " +
			$"autoStart={autostartEnabled}({autostartHour}/{autostartMinute}/{autostartSecond}) " +
			$"F4 2 = {BitConverter.ToString(_pendingTreeCommand).Replace('-', ' ')}");
		// Kept for the retry and ACK status messages, which append it.
		_treeStartAutostartNote = autostartEnabled
			? $" · autostart {rc!.AutostartDisplay}"
			: string.Empty;
		// Reset for each start. SendTreeWithRetry counts up before every write.
		_treeStartRetryCount = 0;
		SendTreeWithRetry();

		// The race is go: pending/display blanking is irrelevant for the whole run.
		CancelBlankTimer();
		// Raised right after the first write, not after the ACK. Listeners see the start even if
		// every attempt later fails.
		RaceStarting?.Invoke();
	}

	private void SendTreeWithRetry()
	{
		if (_pendingTreeCommand == null) return;

		// The limit is checked before incrementing. Writes happen on attempts 1, 2 and 3, and the
		// tick after the third attempt reports failure. With the 500 ms window a silent console
		// gets about 1.5 s.
		if (_treeStartRetryCount >= MaxTreeRetries)
		{
			CancelAckTimer();
			StatusMessage = $"Tree start FAILED after {MaxTreeRetries} attempts — no ACK";
			_pendingTreeCommand = null;
			return;
		}

		_treeStartRetryCount++;
		// Cleared by any inbound frame, by a NoTree reply, by abort, and by disconnect.
		_awaitingAck = true;

		_transport.Write(_pendingTreeCommand);

		StatusMessage = $"Tree start sent (attempt {_treeStartRetryCount}/{MaxTreeRetries})...{_treeStartAutostartNote}";
		// Only one ACK timer lives at a time. The previous one is stopped before it is replaced,
		// so its tick can't trigger a second resend.
		_ackTimer?.Stop();
		_ackTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
		_ackTimer.Tick += (_, _) =>
		{
			_ackTimer.Stop();
			if (_awaitingAck)
			{
				// No ACK received — re-send
				SendTreeWithRetry();
			}
		};
		_ackTimer.Start();
	}

	private void OnAckReceived()
	{
		// The pending command is dropped, so a late timer tick can't resend it.
		if (_awaitingAck)
		{
			CancelAckTimer();
			_pendingTreeCommand = null; // Command succeeded
			StatusMessage = $"Tree started — ACK received{_treeStartAutostartNote}";
		}
		else
		{
			StatusMessage = "ACK received";
		}
	}

	private void CancelAckTimer()
	{
		_awaitingAck = false;
		_ackTimer?.Stop();
		_ackTimer = null;
	}

	private void OnViolation()
	{
		if (!IsConnected) return;
		_transport.Write(_protocol.BuildViolationCommand());
		StatusMessage = "Violation sent — toggling winner";
	}

	private void OnClearTree()
	{
		if (!IsConnected) return;
		_transport.Write(_protocol.BuildClearCommand());
		StatusMessage = "Clear tree & display sent";
	}

	private void OnSetDialIns()
	{
		if (!IsConnected) return;
		int treeByte = ComputeTreeByte();
		_transport.Write(_protocol.BuildSetDialInCommand(treeByte, LeftDialIn, RightDialIn, false));
		StatusMessage = "Dial-ins sent (no tree start)";
	}

	private void OnRecallResults(object? param)
	{
		if (!IsConnected) return;

		// Any other parameter, null included, recalls to the PC and the scoreboards.
		if (param is "PcOnly")
		{
			// Recall results to the PC only, without the scoreboards.
			_transport.Write(_protocol.BuildRecallPcOnlyCommand());
			StatusMessage = "Recall results (PC only)";
		}
		else
		{
			// Standard recall to PC + scoreboards.
			_transport.Write(_protocol.BuildRecallCommand());
			StatusMessage = "Recall results (PC + scoreboards)";
		}
	}

	/// <summary>Write raw bytes to the controller when connected.</summary>
	public void WriteRaw(byte[] data)
	{
		// Dropped without notice when disconnected. Nothing is queued.
		if (!IsConnected) return;
		_transport.Write(data);
	}

	/// <summary>Send the full configuration preamble (with the given header lines) to the console.</summary>
	public void SendConfiguration(string[] headerLines)
	{
		if (!IsConnected) return;
		SendConfigPreamble(headerLines);
		StatusMessage = "Configuration sent to console";
	}

	// Maps the configured scoreboard brightness index to the 2750 brightness level.
	private static int BrightnessLevelFromIndex(int index) => index switch {
		1 => 6,
		2 => 5,
		3 => 3,
		4 => 1,
		_ => 8,
	};

	private void SendConfigPreamble(string[] headerLines)
	{
		// Skipped while disconnected. The connect edge in IsConnected sends it again.
		if (!IsConnected) return;
		// Where the clock stops for this class on this track (MHTEND).
		int halfTrackEnd = ProtocolCommon.HalfTrackEndByte(CurrentRaceLength, TrackRaceLength);
		// reds is sent as a binary 0/1, while perfectRt is the ASCII digit '0' or '1'. The two
		// encodings differ.
		byte reds = (byte)((Config?.RedsEnabled ?? false) ? 1 : 0);
		byte perfectRt = (byte)((Config?.PerfectRT ?? false) ? '1' : '0');
		foreach (byte[] frame in _protocol.BuildConfigCommands(headerLines, reds, perfectRt, 3, 1, "60FT",
				Config?.ScoreboardShowRT ?? true, Config?.ScoreboardShowDialIns ?? true,
				Config?.ScoreboardShowET ?? true, Config?.ScoreboardShowSpeed ?? true,
				Config?.PrestageMode ?? 0, Config?.TrapDistance ?? 1, Config?.SpeedUnit ?? 0, halfTrackEnd))
			_transport.Write(frame);

		string stopBeams = halfTrackEnd switch {
			1 => "660 T-Links E/F",
			2 => "1000 T-Links I/J",
			_ => "finish-line T-Links C/D",
		};
		AppLogger.Info("Config", $"Config sent — class={CurrentRaceLength}ft, track finish={TrackRaceLength}ft " +
			$"=> MHTEND {halfTrackEnd} (stop the clock on {stopBeams}), " +
			$"trap={Config?.TrapDistance ?? 1} speedUnit={Config?.SpeedUnit ?? 0} " +
			$"prestage={Config?.PrestageMode ?? 0}");
		// Index mapping: 1→6, 2→5, 3→3, 4→1. Index 0 or any unmapped value gives 8.
		if (_protocol is IProtocol2750 p2750)
			_transport.Write(p2750.BuildScoreboardBrightnessCommand(BrightnessLevelFromIndex(Config?.ScoreboardBrightness ?? 0)));
	}

	private void OnAbortRun()
	{
		if (!IsConnected) { StatusMessage = "Not connected — cannot abort"; return; }
		_transport.Write(ProtocolCommon.BuildAbortRunCommand());
		// Any tree-start retry is cancelled after the abort, so the start command is not resent
		// into an aborted run.
		CancelAckTimer();
		StatusMessage = "ABORT RUN sent";
		RunAborted?.Invoke();
	}

	/// <summary>Returns the 2750 protocol for a 2750-only action, or null (with a status
	/// message and, on a model mismatch, a warning dialog).</summary>
	private IProtocol2750? Require2750(string action)
	{
		if (!IsConnected)
		{
			StatusMessage = $"{action} — not connected";
			return null;
		}
		if (_protocol is IProtocol2750 p2750) return p2750;
		StatusMessage = $"{action} needs Timer Model = 2750";
		// The warning dialog appears on every attempt while the model is wrong.
		MessageBox.Show($"“{action}” is a 2750-only command, but this PC is set to a different timer " +
			$"model (currently {_config?.TimerModel ?? "unknown"}).\n\n" +
			"Fix: Settings → Timer Hardware → Model = 2750 → Save, then reconnect.",
			"Timer Model mismatch", MessageBoxButton.OK, MessageBoxImage.Warning);
		return null;
	}

	private void OnFlashReds()
	{
		var p2750 = Require2750("Flash Reds");
		if (p2750 == null) return;
		// The toggle follows the local flag, which a disconnect resets to false.
		if (_isFlashingReds)
		{
			_transport.Write(p2750.BuildStopFlashRedsCommand());
			IsFlashingReds = false;
			StatusMessage = "Stop flashing reds sent";
			return;
		}
		_transport.Write(p2750.BuildFlashRedsCommand());
		IsFlashingReds = true;
		StatusMessage = "Flash reds sent";
	}

	private void OnTreeBrightness(object? param)
	{
		// Parameters that are not int are ignored. The setter clamps the value and sends it.
		if (param is int level) TreeBrightness = level;
	}

	private void OnScoreboardBrightness(object? param)
	{
		var p2750 = Require2750("Scoreboard brightness");
		if (p2750 == null) return;
		int level = param is int requested ? requested : ScoreboardBrightnessLevel;
		_transport.Write(p2750.BuildScoreboardBrightnessCommand(level));
		ScoreboardBrightnessLevel = level;
		StatusMessage = $"Scoreboard brightness set to {level}";
	}

	private void OnAlignmentMode(object? param)
	{
		var p2750 = Require2750("Alignment mode");
		if (p2750 == null) return;
		// No parameter means mode 0. Any other int is passed to the console unchanged.
		int mode = param is int requested ? requested : 0;
		_transport.Write(p2750.BuildAlignmentModeCommand(mode));
		StatusMessage = mode == 0
			? "Alignment mode: tree display only"
			: "Alignment mode: 330/660/1000 speed traps on tree";
	}

	private void OnCheckSensors()
	{
		var p2750 = Require2750("Check Sensors");
		if (p2750 == null) return;
		if (_isCheckingSensors)
		{
			_transport.Write(p2750.BuildExitAlignmentCommand());
			IsCheckingSensors = false;
			StatusMessage = "Sensor check ended — tree race-ready";
			return;
		}
		// Hands the chips back to live alignment frames even if a run's results currently own
		// them.
		_chipsLiveMode = true;
		_transport.Write(p2750.BuildAlignmentModeCommand(0));
		IsCheckingSensors = true;
		StatusMessage = "Checking sensors — green = aligned, red = no signal (blocked/dead/misaligned). Stop before racing.";
	}

	private void StopCheckSensorsIfActive()
	{
		if (!_isCheckingSensors) return;
		if (_protocol is IProtocol2750 p2750)
			_transport.Write(p2750.BuildExitAlignmentCommand());
		// Cleared even when the protocol is no longer a 2750 and no exit command was sent.
		IsCheckingSensors = false;
	}

	private void OnRecallHalfTrack()
	{
		var p2750 = Require2750("Recall half-track");
		if (p2750 == null) return;
		_transport.Write(p2750.BuildRecallHalfTrackCommand());
		StatusMessage = "Recall half-track results";
	}

	// ── Lane driver search ────────────────────────────────────────────

	private void UpdateLaneMatches(string lane, string search)
	{
		// An empty search, or no database, empties that lane's suggestions.
		if (string.IsNullOrWhiteSpace(search) || _database == null)
		{
			if (lane == "Left") LeftLaneMatches = new List<DriverEntity>();
			else RightLaneMatches = new List<DriverEntity>();
			return;
		}
		string query = search.Trim();
		var drivers = _database.GetDrivers();
		string className = SelectedClass?.Name ?? string.Empty;
		// With no class selected, every driver is searched.
		var pool = string.IsNullOrEmpty(className)
			? drivers
			: drivers.Where(d => d.Class != null && string.Equals(d.Class.Name, className, StringComparison.OrdinalIgnoreCase)).ToList();
		// At most 8 suggestions, matched case-insensitively on a substring of the number or the
		// name.
		var matches = pool
			.Where(d => d.Number.Contains(query, StringComparison.OrdinalIgnoreCase)
				|| d.Name.Contains(query, StringComparison.OrdinalIgnoreCase))
			.Take(8)
			.ToList();
		if (lane == "Left") LeftLaneMatches = matches;
		else RightLaneMatches = matches;
	}

	/// <summary>Assign the lane from its search text: an exact car-number match within the
	/// selected class, else the only name/number match.</summary>
	public void ResolveLaneByNumber(string lane)
	{
		if (_database == null) return;
		string query = (lane == "Left" ? LeftLaneSearch : RightLaneSearch)?.Trim() ?? string.Empty;
		if (query.Length == 0) return;
		var drivers = _database.GetDrivers();
		string className = SelectedClass?.Name ?? string.Empty;
		if (!string.IsNullOrEmpty(className))
			drivers = drivers.Where(d => d.Class != null && string.Equals(d.Class.Name, className, StringComparison.OrdinalIgnoreCase)).ToList();
		// An exact number wins. Example: the search "7" with drivers #7 and #17 picks #7.
		var match = drivers.FirstOrDefault(d => string.Equals(d.Number, query, StringComparison.OrdinalIgnoreCase));
		if (match == null)
		{
			var candidates = drivers
				.Where(d => d.Number.Contains(query, StringComparison.OrdinalIgnoreCase)
					|| d.Name.Contains(query, StringComparison.OrdinalIgnoreCase))
				.Take(2)
				.ToList();
			// Two candidates are enough to tell one from many. Example: "1" matching #17 and #21
			// assigns nobody.
			if (candidates.Count == 1) match = candidates[0];
		}
		if (match != null)
		{
			AssignDriverToLane(lane, match);
			return;
		}
		StatusMessage = $"No driver found for \"{query}\" in this class";
	}

	private void AssignDriverToLane(string lane, DriverEntity? driver)
	{
		if (driver == null) return;
		if (lane == "Left")
		{
			LeftDriverName = driver.Name;
			// The dial-in is formatted with three decimals in the current culture. Example: 8.9
			// gives "8.900".
			LeftDialIn = driver.DialIn.ToString("0.000");
			LeftLaneSearch = string.Empty;
			LeftLaneMatches = new List<DriverEntity>();
		}
		else
		{
			RightDriverName = driver.Name;
			RightDialIn = driver.DialIn.ToString("0.000");
			RightLaneSearch = string.Empty;
			RightLaneMatches = new List<DriverEntity>();
		}
		if (driver.Class != null)
		{
			// Switching to the driver's class through the setter sends that class's settings when
			// it differs.
			var rc = Classes.FirstOrDefault(c => string.Equals(c.Name, driver.Class.Name, StringComparison.OrdinalIgnoreCase));
			if (rc != null) SelectedClass = rc;
		}
		// Sent even when the class didn't change.
		SendConfigPreamble(Array.Empty<string>());
		StatusMessage = $"{driver.Name} (#{driver.Number}) assigned to {lane} lane";
	}

	private void SetBye(string lane)
	{
		if (lane == "Left")
		{
			// "BYE" is the marker every bye check compares against, case-insensitively.
			LeftDriverName = "BYE";
			LeftDialIn = "0.000";
			LeftLaneSearch = string.Empty;
			LeftLaneMatches = new List<DriverEntity>();
		}
		else
		{
			RightDriverName = "BYE";
			RightDialIn = "0.000";
			RightLaneSearch = string.Empty;
			RightLaneMatches = new List<DriverEntity>();
		}
		SendConfigPreamble(Array.Empty<string>());
		StatusMessage = $"BYE set on {lane} lane";
	}

	private void OnStartMonitoring()
	{
		var p2750 = Require2750("PC monitoring");
		if (p2750 == null) return;
		_transport.Write(p2750.BuildPcMonitorCommand());
		StatusMessage = "PC monitoring started";
	}

	private void OnSetCountdown(object? param)
	{
		if (!IsConnected) return;
		int minutes = 5;
		int seconds = 0;
		// Example: "3:30" gives 3 min 30 s. A part that fails to parse becomes 0, and anything
		// after a second colon is ignored. An int parameter sets minutes with 0 seconds. Any other
		// parameter gives 5:00.
		if (param is string text && text.Contains(':'))
		{
			var parts = text.Split(':');
			int.TryParse(parts[0], out minutes);
			int.TryParse(parts[1], out seconds);
		}
		else if (param is int requested)
		{
			minutes = requested;
		}
		_transport.Write(_protocol.BuildCountdownTimerCommand(minutes, seconds));
		StatusMessage = $"Countdown set: {minutes:D2}:{seconds:D2}";
	}

	private void OnSetTimeOfDay()
	{
		if (!IsConnected) return;
		var now = DateTime.Now;
		// Examples: hour 0 gives 12, 13 gives 1, and 12 stays 12.
		int hour12 = now.Hour > 12 ? now.Hour - 12 : now.Hour == 0 ? 12 : now.Hour;
		_transport.Write(_protocol.BuildTimeOfDayCommand(hour12, now.Minute));
		StatusMessage = $"Time of day set: {hour12:D2}:{now.Minute:D2}";
	}

	// ── Offline simulation ────────────────────────────────────────────

	private void OnSimulateStaged()
	{
		// Only status text and the RaceStarting event. Nothing is sent to hardware.
		StatusMessage = "STAGED — cars are staged";
		CancelBlankTimer();
		RaceStarting?.Invoke();
	}

	private void OnSimulateRun()
	{
		// Blocks a second run until the final step of this one clears the flag.
		if (!OfflineMode || _simRunning) return;
		_simRunning = true;
		OnClearScoreboard();
		StatusMessage = "SIMULATING — Tree fired...";

		// An unparseable dial-in reads as 0.
		decimal.TryParse(LeftDialIn, out var leftDial);
		decimal.TryParse(RightDialIn, out var rightDial);

		// Any length other than 660 or 1000 simulates as 1320.
		int length = CurrentRaceLength is 660 or 1000 ? CurrentRaceLength : 1320;
		// Share of the quarter-mile ET that the race length takes.
		decimal lengthShare = length switch { 660 => 0.55m, 1000 => 0.78m, _ => 1.0m };
		bool has1000 = length >= 1000;

		// The random offset is between −0.1 and +0.2 s around the dial-in. A zero or unparseable
		// dial-in uses a random default ET instead.
		decimal leftEt  = leftDial  > 0 ? leftDial  + (decimal)(_rng.NextDouble() * 0.3 - 0.1) : DefaultFinishEt(length);
		decimal rightEt = rightDial > 0 ? rightDial + (decimal)(_rng.NextDouble() * 0.3 - 0.1) : DefaultFinishEt(length);
		// Example at 1000 ft: an ET of 7.800 gives a quarter-mile equivalent of 10.000. That makes
		// 60 ft 1.300, 330 ft 3.500, 660 ft 5.500 and 1000 ft 7.800. Speeds come out at 140.00 for
		// the quarter, 98.00 at 660 and 123.20 at 1000.
		decimal leftQuarter  = leftEt  / lengthShare;
		decimal rightQuarter = rightEt / lengthShare;

		// Each lane red-lights with 15% probability.
		bool lRedlight = _rng.NextDouble() < 0.15;
		bool rRedlight = _rng.NextDouble() < 0.15;
		// A red light gives an RT from −0.001 to −0.051. Otherwise the RT is from 0.010 to 0.260,
		// rounded to 3 places.
		decimal leftRt = lRedlight
			? Math.Round((decimal)(-0.001 - _rng.NextDouble() * 0.05), 3)
			: Math.Round((decimal)(0.01 + _rng.NextDouble() * 0.25), 3);
		decimal rightRt = rRedlight
			? Math.Round((decimal)(-0.001 - _rng.NextDouble() * 0.05), 3)
			: Math.Round((decimal)(0.01 + _rng.NextDouble() * 0.25), 3);

		bool leftBreakout  = BracketScoring.IsBreakout(leftEt, leftDial);
		bool rightBreakout = BracketScoring.IsBreakout(rightEt, rightDial);
		bool leftWins = BracketScoring.LeftWins(leftRt, rightRt, leftEt, rightEt, leftDial, rightDial, lRedlight, rRedlight);
		// The right lane wins whenever the left doesn't, so the simulation never produces a tie.
		bool rightWins = !leftWins;

		decimal left60    = Math.Round(leftQuarter  * 0.13m, 3);
		decimal right60   = Math.Round(rightQuarter * 0.13m, 3);
		decimal left330   = Math.Round(leftQuarter  * 0.35m, 3);
		decimal right330  = Math.Round(rightQuarter * 0.35m, 3);
		decimal left660   = Math.Round(leftQuarter  * 0.55m, 3);
		decimal right660  = Math.Round(rightQuarter * 0.55m, 3);
		decimal left1000  = Math.Round(leftQuarter  * 0.78m, 3);
		decimal right1000 = Math.Round(rightQuarter * 0.78m, 3);

		// Quarter speed is 1400 divided by the quarter ET. Example: 10.000 s gives 140.00.
		decimal leftQuarterMph  = leftQuarter  > 0 ? Math.Round(1400m / leftQuarter, 2)  : 0m;
		decimal rightQuarterMph = rightQuarter > 0 ? Math.Round(1400m / rightQuarter, 2) : 0m;
		decimal left660Mph   = Math.Round(leftQuarterMph  * 0.70m, 2);
		decimal right660Mph  = Math.Round(rightQuarterMph * 0.70m, 2);
		decimal left1000Mph  = Math.Round(leftQuarterMph  * 0.88m, 2);
		decimal right1000Mph = Math.Round(rightQuarterMph * 0.88m, 2);
		decimal leftFinishMph  = length switch { 660 => left660Mph,  1000 => left1000Mph,  _ => leftQuarterMph };
		decimal rightFinishMph = length switch { 660 => right660Mph, 1000 => right1000Mph, _ => rightQuarterMph };

		var result = new TimingResult
		{
			Command = '3',
			ScoreboardVisible = true,
			LeftET = leftEt.ToString("F3"),
			RightET = rightEt.ToString("F3"),
			LeftSpeed = leftFinishMph.ToString("F2"),
			RightSpeed = rightFinishMph.ToString("F2"),
			LeftRT = leftRt.ToString("F3"),
			RightRT = rightRt.ToString("F3"),
			Left60 = left60.ToString("F3"),
			Right60 = right60.ToString("F3"),
			Left330 = left330.ToString("F3"),
			Right330 = right330.ToString("F3"),
			Left660 = left660.ToString("F3"),
			Right660 = right660.ToString("F3"),
			Left660Speed = left660Mph.ToString("F2"),
			Right660Speed = right660Mph.ToString("F2"),
			Left1000 = has1000 ? left1000.ToString("F3") : string.Empty,
			Right1000 = has1000 ? right1000.ToString("F3") : string.Empty,
			Left1000Speed = has1000 ? left1000Mph.ToString("F2") : string.Empty,
			Right1000Speed = has1000 ? right1000Mph.ToString("F2") : string.Empty,
			LeftDialIn = LeftDialIn,
			RightDialIn = RightDialIn,
			LeftWin = leftWins,
			RightWin = rightWins,
			LeftRedLight = lRedlight,
			RightRedLight = rRedlight,
			LeftBreakout = leftBreakout,
			RightBreakout = rightBreakout,
		};
		result.CalculateMargin();

		// Replay the run in real time, one split at a time.
		const int msPerSecond = 1000;
		// All timers start now, and each delay counts from tree start. Both lanes are revealed at
		// the left lane's split times.
		Schedule(200, () =>
		{
			LeftRT = result.LeftRT;
			RightRT = result.RightRT;
			if (lRedlight) LeftRedLight = "YES";
			if (rRedlight) RightRedLight = "YES";
			StatusMessage = lRedlight || rRedlight ? "SIMULATING — REDLIGHT!" : "SIMULATING — Launched...";
		});
		Schedule((int)(left60 * msPerSecond), () =>
		{
			Left60 = result.Left60;
			Right60 = result.Right60;
			StatusMessage = "SIMULATING — 60ft...";
		});
		Schedule((int)(left330 * msPerSecond), () =>
		{
			Left330 = result.Left330;
			Right330 = result.Right330;
			StatusMessage = "SIMULATING — 330ft...";
		});
		Schedule((int)(left660 * msPerSecond), () =>
		{
			Left660 = result.Left660;
			Right660 = result.Right660;
			Left660Speed = result.Left660Speed;
			Right660Speed = result.Right660Speed;
			StatusMessage = "SIMULATING — 660ft (half track)...";
		});
		if (has1000)
		{
			Schedule((int)(left1000 * msPerSecond), () =>
			{
				Left1000 = result.Left1000;
				Right1000 = result.Right1000;
				Left1000Speed = result.Left1000Speed;
				Right1000Speed = result.Right1000Speed;
				StatusMessage = "SIMULATING — 1000ft...";
			});
		}
		Schedule((int)(leftEt * msPerSecond), () =>
		{
			LeftET = result.LeftET;
			RightET = result.RightET;
			LeftSpeed = result.LeftSpeed;
			RightSpeed = result.RightSpeed;
			LeftBreakout = result.LeftBreakout ? "YES" : "NO";
			RightBreakout = result.RightBreakout ? "YES" : "NO";
			LeftWinner = result.LeftWin ? "WIN" : string.Empty;
			RightWinner = result.RightWin ? "WIN" : string.Empty;
			Margin = result.Margin;
			// LastResult is set only at the finish step, so Accept stays disabled during the
			// replay.
			LastResult = result;
			_simRunning = false;
			StatusMessage = "SIMULATED RUN COMPLETE — click Accept Run to save";
			CommandManager.InvalidateRequerySuggested();
			TryAutoAccept();
		});
	}

	/// <summary>
	/// Default ET ranges: 660 ft 5.5–7.0 s, 1000 ft 7.0–9.0 s, anything else 8.5–11.5 s.
	/// </summary>
	private decimal DefaultFinishEt(int length) => length switch
	{
		660  => (decimal)(5.5 + _rng.NextDouble() * 1.5),
		1000 => (decimal)(7.0 + _rng.NextDouble() * 2.0),
		_    => (decimal)(8.5 + _rng.NextDouble() * 3.0),
	};

	/// <summary>
	/// One-shot timer on the calling thread's dispatcher. It isn't stored anywhere, so it always
	/// runs to its tick.
	/// </summary>
	private static void Schedule(int delayMs, Action action)
	{
		var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(delayMs) };
		timer.Tick += (_, _) =>
		{
			timer.Stop();
			action();
		};
		timer.Start();
	}

	// ── Live result display ───────────────────────────────────────────

	private bool IsByeRun =>
		string.Equals(LeftDriverName, "BYE", StringComparison.OrdinalIgnoreCase)
		|| string.Equals(RightDriverName, "BYE", StringComparison.OrdinalIgnoreCase);

	/// <summary>True when the racing lane of a bye run has finished: it crossed the line, or it
	/// shows a real ET while the other lane is the bye.</summary>
	private bool HasByeLaneFinished(TimingResult r)
	{
		// The racing lane counts as finished once it crossed the line, or once it shows a real ET
		// while the other lane is the bye.
		if (HasByeLaneCrossedFinish(r)) return true;
		bool leftIsBye = ByeRun.IsByeLane(LeftDriverName);
		bool rightIsBye = ByeRun.IsByeLane(RightDriverName);
		if (leftIsBye && HasRealFinishEt(r.RightET)) return true;
		if (rightIsBye && HasRealFinishEt(r.LeftET)) return true;
		return false;
	}

	/// <summary>
	/// "0.000" counts as no time, the same as blank.
	/// </summary>
	internal static bool HasRealFinishEt(string? et) => !string.IsNullOrEmpty(et) && et != "0.000";

	/// <summary>Merge a live/final packet onto the scoreboard, keeping the last good reading
	/// when the packet carries a blank field.</summary>
	private void UpdateScoreboard(TimingResult r)
	{
		// A blank field keeps the value already shown. TimingReadings decides when the incoming
		// value replaces it.
		LeftET = TimingReadings.KeepBestEt(r.LeftET, LeftET);
		RightET = TimingReadings.KeepBestEt(r.RightET, RightET);
		LeftSpeed = TimingReadings.KeepBestSpeed(r.LeftSpeed, LeftSpeed);
		RightSpeed = TimingReadings.KeepBestSpeed(r.RightSpeed, RightSpeed);
		Left60 = TimingReadings.KeepBestEt(r.Left60, Left60);
		Right60 = TimingReadings.KeepBestEt(r.Right60, Right60);
		if (!string.IsNullOrEmpty(r.LeftRT)) LeftRT = r.LeftRT;
		if (!string.IsNullOrEmpty(r.RightRT)) RightRT = r.RightRT;
		// Dial-ins are copied from every frame, blank included.
		LeftDialIn = r.LeftDialIn;
		RightDialIn = r.RightDialIn;

		bool leftIsBye = string.Equals(LeftDriverName, "BYE", StringComparison.OrdinalIgnoreCase);
		bool rightIsBye = string.Equals(RightDriverName, "BYE", StringComparison.OrdinalIgnoreCase);
		// On a bye the margin from the packet is not shown, and the win flags are ignored in
		// favour of the racing lane.
		if (leftIsBye || rightIsBye)
		{
			// On a bye the racing lane always wins.
			if (!leftIsBye)
			{
				if (r.LeftRedLight) LeftRedLight = "YES";
				if (r.LeftBreakout) LeftBreakout = "YES";
				LeftWinner = "WIN";
			}
			if (!rightIsBye)
			{
				if (r.RightRedLight) RightRedLight = "YES";
				if (r.RightBreakout) RightBreakout = "YES";
				RightWinner = "WIN";
			}
		}
		else
		{
			// Red-light, breakout and win marks only ever go to YES or WIN here. Only the clear
			// methods set them back.
			if (r.LeftRedLight) LeftRedLight = "YES";
			if (r.RightRedLight) RightRedLight = "YES";
			if (r.LeftBreakout) LeftBreakout = "YES";
			if (r.RightBreakout) RightBreakout = "YES";
			if (r.LeftWin) LeftWinner = "WIN";
			if (r.RightWin) RightWinner = "WIN";
			if (!string.IsNullOrWhiteSpace(r.Margin)) Margin = r.Margin;
		}
		// Applied after the merge, so the race-length rule sees the newest speeds.
		ApplyRaceLengthFinishSpeed();
	}

	private void ApplyLiveSensorChips(AlignmentResult a)
	{
		// A set alignment flag shows Red and a clear one Green.
		SensorLeftStage  = a.LeftStage  ? "Red" : "Green";
		SensorLeft60     = a.Left60     ? "Red" : "Green";
		SensorLeft330    = a.Left330    ? "Red" : "Green";
		SensorLeft660    = a.Left660    ? "Red" : "Green";
		SensorLeft1000   = a.Left1000   ? "Red" : "Green";
		SensorLeftSpeed  = a.LeftSpeed  ? "Red" : "Green";
		SensorLeftFinish = a.LeftFinish ? "Red" : "Green";
		SensorRightStage  = a.RightStage  ? "Red" : "Green";
		SensorRight60     = a.Right60     ? "Red" : "Green";
		SensorRight330    = a.Right330    ? "Red" : "Green";
		SensorRight660    = a.Right660    ? "Red" : "Green";
		SensorRight1000   = a.Right1000   ? "Red" : "Green";
		SensorRightSpeed  = a.RightSpeed  ? "Red" : "Green";
		SensorRightFinish = a.RightFinish ? "Red" : "Green";
	}

	private void UpdateSensorIndicators(TimingResult r)
	{
		// Run results take over the chips from live alignment frames.
		_chipsLiveMode = false;
		// Stage, speed and finish follow each frame both ways, so a clear flag turns a chip back
		// to Gray. 60 ft only ever turns Green. The 330/660/1000 chips are left to half-track
		// frames.
		SensorLeftStage  = r.LeftStageTripped  ? "Green" : "Gray";
		SensorRightStage = r.RightStageTripped ? "Green" : "Gray";
		if (IsRealEt(r.Left60))  SensorLeft60  = "Green";
		if (IsRealEt(r.Right60)) SensorRight60 = "Green";
		SensorLeftSpeed  = r.LeftSpeedTripped  ? "Green" : "Gray";
		SensorRightSpeed = r.RightSpeedTripped ? "Green" : "Gray";
		SensorLeftFinish  = r.LeftFinishTripped  ? "Green" : "Gray";
		SensorRightFinish = r.RightFinishTripped ? "Green" : "Gray";
	}

	private static bool IsRealEt(string? value) => TimingReadings.IsRealEt(value);

	// ── Missed-sensor diagnostics ─────────────────────────────────────
	private bool _halfTrackRecallProbed;
	private bool _recallProbeOutstanding;
	private List<(string Position, string? TLink, Func<HalfTrackResult, string>? Read)>? _recallProbeMissed;

	/// <summary>A lane that ran but never tripped a mid-track sensor gets that sensor flagged red.</summary>
	private void FlagMissedSensors()
	{
		static string Label(int distance, string lane) => $"{distance}ft {lane}";

		if (LastResult == null) return;
		// Live half-track fields count too, so a lane with only a 330 time still counts as having
		// run.
		bool leftRan = TimingReadings.LaneRan(new[] { LastResult.LeftRT, LastResult.Left60, LastResult.LeftET, LastResult.LeftSpeed, Left330, Left660, Left1000 });
		bool rightRan = TimingReadings.LaneRan(new[] { LastResult.RightRT, LastResult.Right60, LastResult.RightET, LastResult.RightSpeed, Right330, Right660, Right1000 });
		if (!leftRan && !rightRan) return;

		// A 330/660/1000 beam is checked only when the test against the track's finish length
		// passes.
		bool mid330 = TimingReadings.BeamIsMidTrack(330, TrackRaceLength);
		bool mid660 = TimingReadings.BeamIsMidTrack(660, TrackRaceLength);
		bool mid1000 = TimingReadings.BeamIsMidTrack(1000, TrackRaceLength);
		var missed = new List<(string Position, string? TLink, Func<HalfTrackResult, string>? Read)>();

		if (leftRan)
		{
			// Only chips still Gray turn Red. A Green chip, or one already Red from an earlier
			// frame, is neither changed nor logged again.
			if (SensorLeft60 == "Gray") { SensorLeft60 = "Red"; missed.Add(("60ft LEFT", null, null)); }
			if (mid330 && SensorLeft330 == "Gray") { SensorLeft330 = "Red"; missed.Add((Label(330, "LEFT"), "G", h => h.Left330)); }
			if (mid660 && SensorLeft660 == "Gray") { SensorLeft660 = "Red"; missed.Add((Label(660, "LEFT"), "E", h => h.Left660ET)); }
			if (mid1000 && SensorLeft1000 == "Gray") { SensorLeft1000 = "Red"; missed.Add((Label(1000, "LEFT"), "J", h => h.Left1000ET)); }
			// The speed positions carry a T-Link letter for the RF lookup but have no half-track
			// field for the recall probe. 60 ft has neither.
			if (SensorLeftSpeed == "Gray") { SensorLeftSpeed = "Red"; missed.Add(("Speed LEFT", "C", null)); }
		}
		if (rightRan)
		{
			if (SensorRight60 == "Gray") { SensorRight60 = "Red"; missed.Add(("60ft RIGHT", null, null)); }
			if (mid330 && SensorRight330 == "Gray") { SensorRight330 = "Red"; missed.Add((Label(330, "RIGHT"), "H", h => h.Right330)); }
			if (mid660 && SensorRight660 == "Gray") { SensorRight660 = "Red"; missed.Add((Label(660, "RIGHT"), "F", h => h.Right660ET)); }
			if (mid1000 && SensorRight1000 == "Gray") { SensorRight1000 = "Red"; missed.Add((Label(1000, "RIGHT"), "L", h => h.Right1000ET)); }
			if (SensorRightSpeed == "Gray") { SensorRightSpeed = "Red"; missed.Add(("Speed RIGHT", "D", null)); }
		}
		if (missed.Count == 0) return;
		LogMissedSensorDiagnostics(missed);
	}

	private void LogMissedSensorDiagnostics(List<(string Position, string? TLink, Func<HalfTrackResult, string>? Read)> missed)
	{
		// Without a 2750 there is no RF telemetry and no recall probe, so each miss is only
		// logged.
		if (_protocol is not IProtocol2750)
		{
			foreach (var (position, tLink, _) in missed)
				AppLogger.Warning("MissedSensor", $"{position} blank after finish (T-Link {tLink ?? "?"}) — that beam never reported a time. " +
					"RF link level is not queryable on a 2700 (F4 W is 2750-only), so this can't tell a dropped radio link from a dead or misaligned sensor — check the T-Link itself.");
			return;
		}

		var rf = LastRfStatus;
		foreach (var (position, tLink, _) in missed)
		{
			string level, verdict;
			if (tLink == null)
			{
				level = "n/a";
				verdict = "no RF telemetry for this position";
			}
			else if (rf != null && rf.Levels.TryGetValue(tLink, out byte rfLevel))
			{
				level = rfLevel.ToString();
				// Level 0 means the T-Link was not heard. Any other level means the 2750 was in
				// contact with it.
				verdict = rfLevel == 0
					? "RF LINK suspect — T-Link not heard by 2750 (likely RF loss / dead T-Link)"
					: "RF link healthy — 2750 was in contact; suspect SERIAL/decode loss or untripped beam";
			}
			else
			{
				level = "unknown";
				verdict = "no RF status received yet this session";
			}
			AppLogger.Warning("MissedSensor", $"{position} blank after finish (T-Link {tLink ?? "?"}, RF={level}) — {verdict}");
		}

		// One recall probe per run: tells serial loss apart from a beam that never reported.
		if (!_halfTrackRecallProbed && _protocol is IProtocol2750 p2750)
		{
			_halfTrackRecallProbed = true;
			_recallProbeOutstanding = true;
			_recallProbeMissed = missed;
			_transport.Write(p2750.BuildRecallHalfTrackCommand());
			AppLogger.Info("MissedSensor", "Fired F4 I half-track recall probe — if the next F5 I fills the blanks the 2750 had the data (serial loss); if still blank it never arrived (RF loss / dead beam).");
		}
	}

	private void LogRecallProbeOutcome(HalfTrackResult ht)
	{
		// Settled by the first half-track frame after the probe was sent, whatever caused that
		// frame.
		_recallProbeOutstanding = false;
		var missed = _recallProbeMissed;
		_recallProbeMissed = null;
		if (missed == null) return;
		foreach (var (position, _, read) in missed)
		{
			// Positions without a half-track field (60 ft, speed) can't be checked by the recall.
			if (read == null) continue;
			string value = read(ht);
			AppLogger.Warning("MissedSensor", IsRealEt(value)
				? $"RECALL PROBE: {position} RECOVERED as '{value}' — 2750 had it stored → SERIAL/decode loss on the original F5 I."
				: $"RECALL PROBE: {position} STILL BLANK after recall — 2750 never received it → RF loss / dead beam.");
		}
	}

	// ── Clearing ──────────────────────────────────────────────────────

	private void OnClearAll()
	{
		// The placeholder names make IsByeRun false and the driver lookups return blank.
		LeftDriverName = "Next Up - Left";
		RightDriverName = "Next Up - Right";
		LeftDialIn = RightDialIn = "0.000";
		LeftPhotoPath = RightPhotoPath = string.Empty;
		LeftLaneSearch = RightLaneSearch = string.Empty;
		OnClearScoreboard();
		StatusMessage = "Cleared — scoreboard, staged lanes & tree reset";
	}

	/// <summary>Clears the times, the sensors and the pending result; the lane names and dial-ins stay.</summary>
	public void OnClearScoreboard()
	{
		CancelAutoAccept();
		CancelBlankTimer();
		// The console is told to clear only while connected. The screen clears either way.
		if (IsConnected)
			_transport.Write(_protocol.BuildClearCommand());
		LeftET = RightET = string.Empty;
		LeftSpeed = RightSpeed = string.Empty;
		LeftRT = RightRT = string.Empty;
		Left60 = Right60 = string.Empty;
		Left330 = Right330 = string.Empty;
		Left660 = Right660 = string.Empty;
		Left660Speed = Right660Speed = string.Empty;
		Left1000 = Right1000 = string.Empty;
		Left1000Speed = Right1000Speed = string.Empty;
		LeftRedLight = RightRedLight = "NO";
		LeftBreakout = RightBreakout = "NO";
		LeftWinner = RightWinner = string.Empty;
		Margin = string.Empty;
		SensorLeftStage = SensorRightStage = "Gray";
		SensorLeft60 = SensorRight60 = "Gray";
		SensorLeft330 = SensorRight330 = "Gray";
		SensorLeft660 = SensorRight660 = "Gray";
		SensorLeft1000 = SensorRight1000 = "Gray";
		SensorLeftSpeed = SensorRightSpeed = "Gray";
		SensorLeftFinish = SensorRightFinish = "Gray";
		_chipsLiveMode = true;
		// Dropping the pending result disables Accept and makes any running blank or auto-accept
		// tick do nothing.
		LastResult = null;
		ResetMissedSensorProbe();
		StatusMessage = "Scoreboard cleared";
		ScoreboardCleared?.Invoke();
	}

	/// <summary>Blank the on-screen result fields only (no controller command, no pending result reset).</summary>
	private void ClearResultDisplayFields()
	{
		CancelBlankTimer();
		LeftET = RightET = string.Empty;
		LeftSpeed = RightSpeed = string.Empty;
		LeftRT = RightRT = string.Empty;
		Left60 = Right60 = string.Empty;
		Left330 = Right330 = string.Empty;
		Left660 = Right660 = string.Empty;
		Left660Speed = Right660Speed = string.Empty;
		Left1000 = Right1000 = string.Empty;
		Left1000Speed = Right1000Speed = string.Empty;
		LeftRedLight = RightRedLight = "NO";
		LeftBreakout = RightBreakout = "NO";
		LeftWinner = RightWinner = string.Empty;
		Margin = string.Empty;
		// Sensor chips keep their colours and LastResult is kept, so a pending run can still be
		// accepted.
		_chipsLiveMode = true;
		ResetMissedSensorProbe();
	}

	private void ResetMissedSensorProbe()
	{
		_halfTrackRecallProbed = false;
		_recallProbeOutstanding = false;
		_recallProbeMissed = null;
	}

	// ── Mode switching ────────────────────────────────────────────────

	private void OnSetMode(object? param)
	{
		if (param is not string mode) return;

		// Switching off Eliminations while a round is loaded would record the runs as
		// the new mode and never advance the bracket — confirm first.
		bool leavingBracketMode = !string.Equals(mode, "Eliminations", StringComparison.OrdinalIgnoreCase)
			&& string.Equals(OperatingMode, "Eliminations", StringComparison.OrdinalIgnoreCase);
		// A loaded round is either a named bracket or a class loaded without a ladder.
		bool loaded = Staging != null
			&& (!string.IsNullOrWhiteSpace(Staging.LoadedBracketName)
			    || !string.IsNullOrWhiteSpace(Staging.LoadedNoLadderClass));
		if (leavingBracketMode && loaded)
		{
			// The dialog defaults to No.
			var answer = MessageBox.Show(
				$"An elimination round is loaded in the staging queue.\n\n" +
				$"Switching to {mode} will record runs as {mode} (not Eliminations), and they won't advance the bracket.\n\n" +
				$"Switch anyway?",
				"Elimination round loaded",
				MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
			if (answer != MessageBoxResult.Yes)
			{
				// Re-raise the current flags so the mode buttons re-render.
				RaiseModeFlags();
				StatusMessage = $"Stayed in Eliminations — round still loaded";
				return;
			}
		}
		OperatingMode = mode;
		StatusMessage = $"Mode: {mode}";
	}

	/// <summary>Called when bracket pairs load into the queue. Always switches the mode to
	/// Eliminations and optionally selects the bracket's RaceClass.</summary>
	public void PrepareForEliminations(string? className = null)
	{
		// Assigned even when the mode is unchanged, which raises nothing.
		bool changed = !string.Equals(OperatingMode, "Eliminations", StringComparison.OrdinalIgnoreCase);
		OperatingMode = "Eliminations";

		if (!string.IsNullOrWhiteSpace(className))
		{
			var rc = Classes.FirstOrDefault(c =>
				string.Equals(c.Name, className, StringComparison.OrdinalIgnoreCase));
			if (rc != null) SelectedClass = rc;
		}

		// The status line changes only on an actual mode switch. A class change alone keeps the
		// previous message.
		StatusMessage = changed ? $"Mode → Eliminations{(string.IsNullOrWhiteSpace(className) ? "" : " · " + className)} (round loaded)" : StatusMessage;
	}

	// ── Class & conditions selection ──────────────────────────────────

	/// <summary>Active RaceClass — drives every per-class setting (tree type, crosstalk,
	/// race length, auto-start). Setter triggers the same downstream sync as
	/// <see cref="OnSelectClass"/> so a programmatic assignment behaves the same.</summary>
	public RaceClass? SelectedClass
	{
		get => _selectedClass;
		set
		{
			// Compares references, so reassigning the same object does nothing and a reloaded copy
			// of the same class runs the full selection again.
			if (ReferenceEquals(_selectedClass, value)) return;
			SetProperty(ref _selectedClass, value);
			OnPropertyChanged(nameof(TreeTypeDisplay));
			// Null clears the selection without sending anything to the controller.
			if (value != null) OnSelectClass(value);
		}
	}

	public string TreeTypeDisplay => SelectedClass?.TreeTypeDisplay ?? "PRO .400";

	private void OnSelectClass(object? param)
	{
		// RaceClass is the single source of truth for tree type, crosstalk, race length, etc.
		if (param is RaceClass rc)
		{
			CurrentClassName = rc.Name + " Class";
			// A class with a race length of 0 or less uses the track length. Example: 0 on a
			// 1000-ft track gives 1000.
			CurrentRaceLength = rc.RaceLength > 0 ? rc.RaceLength : TrackRaceLength;
			// Keep the SelectedClass property bound to this object, since OnSelectClass
			// is also called from the command path.
			if (!ReferenceEquals(_selectedClass, rc)) SetProperty(ref _selectedClass, rc);
			OnPropertyChanged(nameof(TreeTypeDisplay));
			StatusMessage = $"Class: {rc.Name} ({rc.TreeTypeDisplay})";
			ApplyClassSettingsToTree(rc);
		}
	}

	private void ApplyClassSettingsToTree(RaceClass rc)
	{
		if (!IsConnected) return;

		// Skip redundant resend on same-class reselect.
		if (string.Equals(_lastAppliedClassName, rc.Name, StringComparison.OrdinalIgnoreCase))
			return;
		// Recorded before sending, so reselecting the same class name skips the send until a
		// reconnect or ReloadClasses clears it.
		_lastAppliedClassName = rc.Name;

		// Full configuration preamble, then the current dial-ins with the class's tree byte.
		SendConfiguration(Array.Empty<string>());
		// The dial-ins follow the preamble and carry the new class's tree byte.
		_transport.Write(_protocol.BuildSetDialInCommand(ComputeTreeByte(), LeftDialIn, RightDialIn, false));

		StatusMessage = $"Applied {rc.Name}: {rc.TreeTypeDisplay}{(rc.Crosstalk ? " + crosstalk" : "")}, {CurrentRaceLength}ft";
	}

	// ── Scoreboard accept ─────────────────────────────────────────────

	private void OnAcceptResult()
	{
		// The UI accept passes 0, so the scoreboard clears and the queue advances immediately.
		OnAcceptResult(0);
	}

	// True when the controller supplied a real, non-blank finish speed.
	private static bool HasRealSpeed(string? s) => TimingReadings.IsRealSpeed(s);

	// On a short class, prefer the half-track trap speed when the setting asks for it and
	// the trap reported a real speed; otherwise keep the finish packet's speed.
	private string EffectiveFinishSpeed(string packetSpeed, string trapSpeed) =>
		TimingReadings.PreferHalfTrackTrapSpeed(CurrentRaceLength, TrackRaceLength) && HasRealSpeed(trapSpeed) ? trapSpeed : packetSpeed;

	// Apply the race-length rule to the shared live speeds on 660/1000 races.
	private void ApplyRaceLengthFinishSpeed()
	{
		// Any length over 1000 leaves the speeds untouched.
		if (CurrentRaceLength > 1000) return;
		if (TimingReadings.PreferHalfTrackTrapSpeed(CurrentRaceLength, TrackRaceLength))
		{
			// A real 1000-ft trap speed becomes the finish speed and is also copied into the 660
			// speed column.
			if (HasRealSpeed(Left1000Speed))
			{
				LeftSpeed = Left1000Speed;
				Left660Speed = Left1000Speed;
			}
			if (HasRealSpeed(Right1000Speed))
			{
				RightSpeed = Right1000Speed;
				Right660Speed = Right1000Speed;
			}
		}
		// At 660 ft the finish speed fills the 660 columns. Any other short length fills the 1000
		// columns.
		if (CurrentRaceLength == 660)
		{
			if (HasRealSpeed(LeftSpeed)) Left660Speed = LeftSpeed;
			if (HasRealSpeed(RightSpeed)) Right660Speed = RightSpeed;
		}
		else
		{
			if (HasRealSpeed(LeftSpeed)) Left1000Speed = LeftSpeed;
			if (HasRealSpeed(RightSpeed)) Right1000Speed = RightSpeed;
		}
	}

	private void OnAcceptResult(int holdSeconds)
	{
		// Stops a pending auto-accept first, so a manual accept and the timer can't both save the
		// same run.
		CancelAutoAccept();    // manual accept (or accepting from AutoAccept delay) — stop the timer
		if (LastResult == null) return;

		// Includes the AM/PM marker, unlike the run-info time sent to the console.
		var now = DateTime.Now.ToString("MM/dd/yy  hh:mm:ss tt");
		var cls = CurrentClassName.Replace(" Class", "");

		// Merge the accepted packet onto the last good live readings so a blank frame can't
		// erase a time.
		string leftPacketSpeed  = TimingReadings.KeepBestSpeed(LastResult.LeftSpeed, LeftSpeed);
		string rightPacketSpeed = TimingReadings.KeepBestSpeed(LastResult.RightSpeed, RightSpeed);
		string leftEt  = TimingReadings.KeepBestEt(LastResult.LeftET, LeftET);
		string rightEt = TimingReadings.KeepBestEt(LastResult.RightET, RightET);
		string left60  = TimingReadings.KeepBestEt(LastResult.Left60, Left60);
		string right60 = TimingReadings.KeepBestEt(LastResult.Right60, Right60);
		// On short classes the 1000-ft trap speed may replace the finish packet's speed. For other
		// lengths the merged packet speed is used.
		string leftSpeed  = EffectiveFinishSpeed(leftPacketSpeed, Left1000Speed);
		string rightSpeed = EffectiveFinishSpeed(rightPacketSpeed, Right1000Speed);
		if (CurrentRaceLength != 1320)
		{
			AppLogger.Info("RaceControl", $"Finish MPH @ {CurrentRaceLength}ft — " +
				$"L: trap='{Left1000Speed}' pkt='{LastResult.LeftSpeed}' => '{leftSpeed}'; " +
				$"R: trap='{Right1000Speed}' pkt='{LastResult.RightSpeed}' => '{rightSpeed}'");
		}

		var left = new RaceResult
		{
			DateTime = now, ClassName = cls, Lane = "Left Lane",
			Number = LookupDriverNumber(LeftDriverName), DriverName = LeftDriverName,
			ET = leftEt, Speed = leftSpeed, RT = LastResult.LeftRT,
			RedLight = LastResult.LeftRedLight ? "YES" : "NO",
			DialIn = LastResult.LeftDialIn,
			Breakout = LastResult.LeftBreakout ? "YES" : "NO",
			Ft60 = left60, Ft330 = Left330,
			Speed660 = Left660Speed, Ft660 = Left660,
			Speed1000 = Left1000Speed, Ft1000 = Left1000,
			RaceLength = CurrentRaceLength,
			WinLoss = LastResult.LeftWin ? "WIN" : " ",
			Margin = LastResult.Margin,
		};
		var right = new RaceResult
		{
			DateTime = now, ClassName = cls, Lane = "Right Lane",
			Number = LookupDriverNumber(RightDriverName), DriverName = RightDriverName,
			ET = rightEt, Speed = rightSpeed, RT = LastResult.RightRT,
			RedLight = LastResult.RightRedLight ? "YES" : "NO",
			DialIn = LastResult.RightDialIn,
			Breakout = LastResult.RightBreakout ? "YES" : "NO",
			Ft60 = right60, Ft330 = Right330,
			Speed660 = Right660Speed, Ft660 = Right660,
			Speed1000 = Right1000Speed, Ft1000 = Right1000,
			RaceLength = CurrentRaceLength,
			WinLoss = LastResult.RightWin ? "WIN" : " ",
			Margin = LastResult.Margin,
		};
		// On a bye the racing lane is recorded as the winner whatever the packet's win flags say.
		if (IsByeRun)
		{
			// The racing lane of a bye always wins.
			bool leftIsBye = string.Equals(LeftDriverName, "BYE", StringComparison.OrdinalIgnoreCase);
			left.WinLoss = leftIsBye ? " " : "WIN";
			right.WinLoss = leftIsBye ? "WIN" : " ";
		}

		// Kept before the database save, so GetLastResult returns this run even if the save below
		// fails.
		_lastLeftResult = left;
		_lastRightResult = right;

		// ── Database persistence ─────────────────────────────────────────
		// SaveResultPair runs both result inserts in ONE transaction and returns the saved rows.
		if (_database != null)
		{
			// 0 when no event is active.
			int eventId = _database.GetActiveEvent()?.Id ?? 0;
			// Null for BYE and for names not on the roster, so those rows are saved with no driver
			// link.
			int? lDrvId = TryResolveDriverId(LeftDriverName);
			int? rDrvId = TryResolveDriverId(RightDriverName);
			int? clsId  = TryResolveClassId(cls);

			var lResult = new ResultEntity
			{
				EventId = eventId, DriverId = lDrvId, ClassId = clsId,
				Mode = OperatingMode, Lane = "Left",
				DriverName = LeftDriverName, CarNumber = left.Number, ClassName = cls,
				ET = ParseDecimal(left.ET),
				Speed = ParseDecimal(left.Speed),
				RT = ParseDecimal(left.RT),
				DialIn = ParseDecimal(left.DialIn),
				Ft60 = ParseDecimal(left.Ft60),
				Ft330 = ParseDecimal(left.Ft330),
				Ft660 = ParseDecimal(left.Ft660),
				Speed660 = ParseDecimal(left.Speed660),
				Ft1000 = ParseDecimal(left.Ft1000),
				Speed1000 = ParseDecimal(left.Speed1000),
				RedLight = left.RedLight == "YES",
				Breakout = left.Breakout == "YES",
				WinLoss = left.WinLoss?.Trim() ?? "",
				Margin = left.Margin ?? "",
				IsAccepted = true,
				AcceptedAt = DateTime.Now,
			};
			var rResult = new ResultEntity
			{
				EventId = eventId, DriverId = rDrvId, ClassId = clsId,
				Mode = OperatingMode, Lane = "Right",
				DriverName = RightDriverName, CarNumber = right.Number, ClassName = cls,
				ET = ParseDecimal(right.ET),
				Speed = ParseDecimal(right.Speed),
				RT = ParseDecimal(right.RT),
				DialIn = ParseDecimal(right.DialIn),
				Ft60 = ParseDecimal(right.Ft60),
				Ft330 = ParseDecimal(right.Ft330),
				Ft660 = ParseDecimal(right.Ft660),
				Speed660 = ParseDecimal(right.Speed660),
				Ft1000 = ParseDecimal(right.Ft1000),
				Speed1000 = ParseDecimal(right.Speed1000),
				RedLight = right.RedLight == "YES",
				Breakout = right.Breakout == "YES",
				WinLoss = right.WinLoss?.Trim() ?? "",
				Margin = right.Margin ?? "",
				IsAccepted = true,
				AcceptedAt = DateTime.Now,
			};

			ResultEntity savedLeft, savedRight;
			try
			{
				(savedLeft, savedRight) = _database.SaveResultPair(lResult, rResult);
			}
			catch (Exception ex)
			{
				// DO NOT continue as if saved: the result stays on screen so the operator
				// can retry or void it.
				StatusMessage = "SAVE FAILED — results NOT recorded. " + ex.Message;
				MessageBox.Show("The race result could NOT be saved to the database.\n\n" +
					"Details: " + ex.Message +
					"\n\nThe result is still on screen. You may try Accept again once the " +
					"problem is resolved, or void this run and investigate the log file.",
					"Result Save Failed", MessageBoxButton.OK, MessageBoxImage.Error);
				CommandManager.InvalidateRequerySuggested();
				// LastResult is kept, so Accept stays enabled and the same run can be saved again.
				return;
			}

			// Raised only when a database is attached. With no database the run still counts as
			// accepted: no row is written, but run info, RunAccepted and the clear still follow.
			ResultsSaved?.Invoke(savedLeft, savedRight);
		}

		// Send the run info to the timer.
		SendRunInfo(LeftDriverName, RightDriverName, LastResult.Margin, cls, OperatingMode);
		// Cleared before RunAccepted, so handlers already see no pending result.
		LastResult = null;

		StatusMessage = "Results saved — " + OperatingMode;
		RunAccepted?.Invoke();
		CommandManager.InvalidateRequerySuggested();

		// holdSeconds ≤ 0 → clear the scoreboard now.
		if (holdSeconds <= 0)
		{
			// Clear first, then advance. The cleared board is in place before Next Up loads the
			// following pair.
			OnClearScoreboard();
			AdvanceStaging();
		}
		else
		{
			StatusMessage = $"Results saved — clearing in {holdSeconds}s";
			// DispatcherTimer runs the tick on the UI thread, which is what
			// OnClearScoreboard/AdvanceStaging need.
			var holdTimer = new System.Windows.Threading.DispatcherTimer
				{ Interval = TimeSpan.FromSeconds(holdSeconds) };
			holdTimer.Tick += (_, _) =>
			{
				holdTimer.Stop();
				OnClearScoreboard();
				AdvanceStaging();
			};
			holdTimer.Start();
		}
	}

	/// <summary>
	/// Shift the staging queue up after an accepted run and repaint Next Up for the new
	/// current pair.
	/// </summary>
	private void AdvanceStaging()
	{
		// An empty queue is left alone.
		if (Staging == null || Staging.Queue.Slots.Count == 0) return;
		Staging.Queue.ShiftUp();
		Staging.OnQueueAdvancedExternally();
		Staging.NotifyNextUp();
	}

	public void LoadNextUp(StagingEntry slot)
	{
		// Optionally blank last race's times the moment Next Up loads so the next pair's
		// display isn't carrying prior-run times. Saved results are left untouched.
		if (Config?.ScoreboardBlankOnNewResults ?? true)
			ClearResultDisplayFields();

		// With an empty slot the lanes go back to the placeholder names and no configuration is
		// sent.
		if (slot.IsEmpty)
		{
			LeftDriverName = "Next Up - Left";
			RightDriverName = "Next Up - Right";
			LeftDialIn     = "0.000";
			RightDialIn    = "0.000";
			LeftPhotoPath  = string.Empty;
			RightPhotoPath = string.Empty;
		}
		else
		{
			LeftDriverName = slot.LeftDriver;
			RightDriverName = slot.RightDriver;
			LeftDialIn = slot.LeftDialIn.ToString("F3");
			RightDialIn = slot.RightDialIn.ToString("F3");
			LeftPhotoPath  = LookupDriverPhoto(slot.LeftDriver);
			RightPhotoPath = LookupDriverPhoto(slot.RightDriver);

			// "- none -" and blank mean no class change.
			if (!string.IsNullOrEmpty(slot.ClassName) && slot.ClassName != "- none -")
			{
				var rc = Classes.FirstOrDefault(c => string.Equals(c.Name, slot.ClassName, StringComparison.OrdinalIgnoreCase));
				// Calls OnSelectClass directly, which always runs ApplyClassSettingsToTree. A
				// class already applied is skipped there by name.
				if (rc != null) OnSelectClass(rc);
			}

			// Push the configuration for the next pair now, so the console already holds the
			// right class settings when the tree fires.
			SendConfigPreamble(Array.Empty<string>());
		}

		StatusMessage = slot.IsEmpty
			? "No drivers staged"
			: $"Next up: {slot.LeftDriver} vs {slot.RightDriver} ({slot.ClassName})";
	}

	/// <summary>Look up the driver's PhotoPath by name in the DB. Returns empty string if no match.</summary>
	private string LookupDriverPhoto(string driverName)
	{
		if (_database == null || string.IsNullOrEmpty(driverName)) return string.Empty;
		EnsureLookupCaches();
		lock (_lookupLock)
		{
			// A hit returns immediately, including an empty string cached for an unknown driver.
			if (_driverPhotoByName!.TryGetValue(driverName, out var cached))
				return cached ?? string.Empty;
		}
		// Cache miss → unknown driver — stash an empty string so subsequent lookups short-circuit.
		var drv = _database.GetDrivers().FirstOrDefault(d => string.Equals(d.Name, driverName, StringComparison.OrdinalIgnoreCase));
		// Unknown drivers are cached as "", so their photo is not looked up again until
		// InvalidateLookupCaches.
		var path = drv?.PhotoPath ?? string.Empty;
		lock (_lookupLock)
		{
			_driverPhotoByName![driverName] = path;
			// A found driver also fills the id cache.
			if (drv != null) _driverIdByName![driverName] = drv.Id;
		}
		return path;
	}

	/// <summary>
	/// Build a snapshot of which drivers + classes currently exist in the DB and use it
	/// to serve repeated lookups without re-querying. Keyed on case-insensitive name.
	/// </summary>
	private void EnsureLookupCaches()
	{
		if (_database == null) return;
		// The database query runs inside the lock on the first lookup after an invalidation.
		lock (_lookupLock)
		{
			// Only these two are tested. All six tables are rebuilt together, so the rest are
			// non-null whenever these are.
			if (_driverIdByName != null && _classIdByName != null) return;
			RebuildLookupCachesNoLock();
		}
	}

	/// <summary>
	/// Build the name→id, photo, number, hometown, state and class dictionaries from the current DB.
	/// Caller MUST hold _lookupLock; this method writes all fields non-atomically.
	/// </summary>
	private void RebuildLookupCachesNoLock()
	{
		var drivers = _database!.GetDrivers();
		_driverIdByName = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
		_driverPhotoByName = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		_driverNumberByName = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		_driverHometownByName = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		_driverStateByName = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		foreach (var d in drivers)
		{
			// Blank names are skipped. For names that match case-insensitively, the later row
			// wins.
			if (!string.IsNullOrWhiteSpace(d.Name))
			{
				_driverIdByName[d.Name] = d.Id;
				_driverPhotoByName[d.Name] = d.PhotoPath ?? string.Empty;
				_driverNumberByName[d.Name] = d.Number ?? string.Empty;
				// Custom1 holds the hometown and Custom2 the state.
				_driverHometownByName[d.Name] = d.Custom1 ?? string.Empty;
				_driverStateByName[d.Name] = d.Custom2 ?? string.Empty;
			}
		}

		var classes = _database.GetClasses();
		_classIdByName = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
		foreach (var c in classes)
		{
			if (!string.IsNullOrWhiteSpace(c.Name))
				_classIdByName[c.Name] = c.Id;
		}
	}

	/// <summary>
	/// Drop the cached lookup tables — next lookup will rebuild from DB. Call after DriverEntity
	/// or ClassEntity rows are inserted, updated, deleted, or reordered.
	/// </summary>
	public void InvalidateLookupCaches()
	{
		lock (_lookupLock)
		{
			_driverIdByName = null;
			_driverPhotoByName = null;
			_driverNumberByName = null;
			_driverHometownByName = null;
			_driverStateByName = null;
			_classIdByName = null;
		}
	}

	private int? TryResolveDriverId(string name)
	{
		// BYE and blank names never resolve to a driver id.
		if (_database == null || string.IsNullOrWhiteSpace(name)) return null;
		if (string.Equals(name, "BYE", StringComparison.OrdinalIgnoreCase)) return null;
		EnsureLookupCaches();
		lock (_lookupLock)
		{
			if (_driverIdByName!.TryGetValue(name, out var cached))
				return cached;
		}
		// Cache miss — don't cache a "not found" marker, because the driver might be added
		// mid-session without invalidating the cache. Query once, populate if found.
		var drv = _database.GetDrivers().FirstOrDefault(d =>
			string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase));
		// A miss is not cached, so a driver added mid-session resolves on the next accept.
		if (drv == null) return null;
		lock (_lookupLock)
		{
			_driverIdByName![name] = drv.Id;
			_driverPhotoByName![name] = drv.PhotoPath ?? string.Empty;
		}
		return drv.Id;
	}

	private string LookupDriverNumber(string name)
	{
		if (_database == null || string.IsNullOrWhiteSpace(name)) return string.Empty;
		if (string.Equals(name, "BYE", StringComparison.OrdinalIgnoreCase)) return string.Empty;
		EnsureLookupCaches();
		lock (_lookupLock)
		{
			if (_driverNumberByName!.TryGetValue(name, out var cached)) return cached ?? string.Empty;
		}
		// Cache miss → unknown driver — store "" so the next call short-circuits.
		var number = _database.GetDrivers()
			.FirstOrDefault(d => string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase))?.Number ?? string.Empty;
		// Unknown names are cached as "", unlike the id lookup. A driver added later shows no
		// number until InvalidateLookupCaches runs.
		lock (_lookupLock) { _driverNumberByName![name] = number; }
		return number;
	}

	/// <summary>Hometown for a driver by name; "" when the driver isn't on the roster.</summary>
	private string LookupDriverHometown(string name)
	{
		if (_database == null || string.IsNullOrWhiteSpace(name)) return string.Empty;
		if (string.Equals(name, "BYE", StringComparison.OrdinalIgnoreCase)) return string.Empty;
		EnsureLookupCaches();
		lock (_lookupLock)
		{
			if (_driverHometownByName!.TryGetValue(name, out var cached)) return cached ?? string.Empty;
		}
		var town = _database.GetDrivers()
			.FirstOrDefault(d => string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase))?.Custom1 ?? string.Empty;
		lock (_lookupLock) { _driverHometownByName![name] = town; }
		return town;
	}

	/// <summary>State code for a driver by name; "" when unknown.</summary>
	private string LookupDriverState(string name)
	{
		if (_database == null || string.IsNullOrWhiteSpace(name)) return string.Empty;
		if (string.Equals(name, "BYE", StringComparison.OrdinalIgnoreCase)) return string.Empty;
		EnsureLookupCaches();
		lock (_lookupLock)
		{
			if (_driverStateByName!.TryGetValue(name, out var cached)) return cached ?? string.Empty;
		}
		var state = _database.GetDrivers()
			.FirstOrDefault(d => string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase))?.Custom2 ?? string.Empty;
		lock (_lookupLock) { _driverStateByName![name] = state; }
		return state;
	}

	private int? TryResolveClassId(string name)
	{
		if (_database == null || string.IsNullOrWhiteSpace(name)) return null;
		EnsureLookupCaches();
		lock (_lookupLock)
		{
			if (_classIdByName!.TryGetValue(name, out var cached)) return cached;
		}
		// Cache miss → class doesn't match any DB row. Don't pollute the cache in case a new
		// class is created during the session without invalidating caches. Query once if found.
		var cls = _database.GetClasses()
			.FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));
		// A miss is not cached, so a class created mid-session resolves later.
		if (cls == null) return null;
		lock (_lookupLock) { _classIdByName![name] = cls.Id; }
		return cls.Id;
	}

	private static decimal? ParseDecimal(string? s)
	{
		if (string.IsNullOrWhiteSpace(s)) return null;
		// Parsed with the current culture. Blank or unparseable text is stored as null.
		return decimal.TryParse(s, out var d) ? d : null;
	}

	/// <summary>
	/// One-shot cleanup at app exit: stops the ACK timer and releases the transport.
	/// </summary>
	public void Cleanup()
	{
		// Only DataReceived is detached before disposal.
		CancelAckTimer();
		_transport.DataReceived -= OnSerialData;
		_transport.Dispose();
	}
}
