/*
 * Runs the QuickStart setup screen and the race-day screen, both built on the shared
 * RaceControlViewModel reached through the main view model. Setup fills its fields from the saved
 * configuration. Starting an event first checks the name, preset, track length and PIN. It then
 * writes the choices into the configuration, saves it, makes sure a matching class and event
 * exist, and opens the race screen. Racing is a four-step state machine (EnterRacers,
 * ReadyToStart, Racing, ShowResult). Commands move it forward, and so do Race's events:
 * RaceStarting, RunAborted and HasPendingResult becoming true. Every flow change goes through
 * SetFlow, which refreshes all flow-derived text and command availability. A health panel is
 * rebuilt from Race and main-window state, and leaving for Advanced Mode needs a PIN, a real
 * sign-in or a System Admin account.
 */
using WelriLix.Data;
using WelriLix.Helpers;
using WelriLix.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace WelriLix.ViewModels
{
    /// <summary>Where the operator is in the race-day loop.</summary>
    public enum QuickStartFlow
    {
        /// <summary>Name the racers and go to the line.</summary>
        EnterRacers,
        /// <summary>Racers loaded — waiting for the starter's Start Race.</summary>
        ReadyToStart,
        /// <summary>Tree is running — waiting for the run to complete.</summary>
        Racing,
        /// <summary>A result is on screen — accept, discard, or run again.</summary>
        ShowResult
    }

    /// <summary>
    /// The QuickStart setup and race-day screens. The race screen is only ever in one of four
    /// flows: who's running → ready → racing → result.
    /// </summary>
    public class QuickStartViewModel : ViewModelBase
    {
        /// <summary>
        /// Every shared service goes through this reference: Race, Config, DataService, navigation
        /// and status text.
        /// </summary>
        private readonly MainViewModel _main;
        private QuickStartPreset _selectedPreset;
        /// <summary>
        /// Display toggles for each split distance. A chosen preset or the saved configuration sets
        /// them, and OnStartEvent writes them back.
        /// </summary>
        private bool _show60, _show330, _show660, _show1000;
        private QuickStartFlow _flow;
        /// <summary>
        /// True once the result on screen has been accepted into the data store. It disables
        /// Discard, switches the headline and instruction to their "saved" wording, and makes
        /// RecordResult return early. It is cleared whenever a new run is prepared or a new result
        /// arrives.
        /// </summary>
        private bool _resultRecorded;

        // ----- Shared with the Race Control screen -----------------------------------------
        public RaceControlViewModel Race => _main.RaceControl;

        /// <summary>
        /// When SystemSettings has no configuration yet, each read returns a new default
        /// AppConfiguration. Reads then see defaults, and changes made to that object are not kept.
        /// For that reason OnStartEvent reads SystemSettings.Config directly and stops when it is
        /// null.
        /// </summary>
        private AppConfiguration Config => _main.SystemSettings.Config ?? new AppConfiguration();

        public QuickStartViewModel(MainViewModel main)
        {
            // Assigned first because the Race property used below to wire up commands and events
            // goes through _main.
            _main = main;

            StartEventCommand = new RelayCommand(_ => OnStartEvent());
            ChangeSetupCommand = new RelayCommand(_ => _main.NavigateCommand.Execute("QuickStartSetup"));

            // The flow-gated commands read Flow in their CanExecute. RaiseFlowFlags asks WPF to
            // requery them after each flow change, so buttons enable and disable as the race moves
            // on.
            ReadyCommand = new RelayCommand(_ => OnReady(), _ => Flow == QuickStartFlow.EnterRacers);
            StartRaceCommand = new RelayCommand(_ => OnStartRace(), _ => Flow == QuickStartFlow.ReadyToStart);
            // Abort is offered both before the tree starts and while it runs. Either way the flow
            // returns to ReadyToStart with the same racers.
            AbortCommand = new RelayCommand(_ => OnAbort(),
                _ => Flow is QuickStartFlow.ReadyToStart or QuickStartFlow.Racing);
            AcceptCommand = new RelayCommand(_ => OnAccept(), _ => Flow == QuickStartFlow.ShowResult);
            RunAgainCommand = new RelayCommand(_ => OnRunAgain(), _ => Flow == QuickStartFlow.ShowResult);
            NextRaceCommand = new RelayCommand(_ => OnNextRace(), _ => Flow == QuickStartFlow.ShowResult);
            // Only changes the flow. The typed names stay in the boxes, and the names OnReady
            // copied into Race stay there until Ready is pressed again.
            BackToRacersCommand = new RelayCommand(_ => SetFlow(QuickStartFlow.EnterRacers),
                _ => Flow == QuickStartFlow.ReadyToStart);
            // Discard disappears once the result has been recorded, because an accepted run is
            // already in the data store.
            DiscardCommand = new RelayCommand(_ => OnDiscard(),
                _ => Flow == QuickStartFlow.ShowResult && !_resultRecorded);
            AnonymousLanesCommand = new RelayCommand(_ => OnAnonymousLanes());
            // Sensor checking is delegated entirely to Race, including whether the command is
            // available.
            CheckSensorsCommand = new RelayCommand(_ => Race.CheckSensorsCommand.Execute(null),
                _ => Race.CheckSensorsCommand.CanExecute(null));
            ExitToAdvancedCommand = new RelayCommand(_ => OnExitToAdvanced());
            QuitCommand = new RelayCommand(_ => _main.QuitCommand.Execute(null));

            // Race property changes drive both the move to ShowResult and the health panel.
            Race.PropertyChanged += OnRacePropertyChanged;
            // RaceStarting lets a tree start that this screen did not trigger still move the flow
            // to Racing.
            Race.RaceStarting += OnRaceStarting;
            // An aborted run returns to ReadyToStart whatever the current flow is.
            Race.RunAborted += () => SetFlow(QuickStartFlow.ReadyToStart);
            _main.PropertyChanged += (_, e) =>
            {
                // Only these two main-window properties feed health rows: the offline-mode row and
                // the active-event row.
                if (e.PropertyName is "OfflineMode" or "ActiveEventName")
                {
                    RefreshHealth();
                }
            };
        }

        // ----- Event Setup ------------------------------------------------------------------

        private string _eventName = string.Empty;
        /// <summary>
        /// Defaults of 2 lanes, 1320 ft, reaction time on and scoreboard on apply until a preset or
        /// a saved setup overrides them.
        /// </summary>
        private int _lanes = 2;
        private int _raceLengthFeet = 1320;
        private bool _useReactionTime = true;
        private bool _scoreboardConnected = true;
        private string _setupError = string.Empty;

        public IReadOnlyList<QuickStartPreset> Presets => QuickStartPreset.All;

        /// <summary>Admin PIN, entered in the clear and never stored — only the hash is saved.</summary>
        public string AdminPin
        {
            // Read only by ValidatePin. It is cleared each time setup opens and after a successful
            // start, and a failed start leaves it in place for correction.
            get; set;
        } = string.Empty;
        public string AdminPinConfirm
        {
            get; set;
        } = string.Empty;

        public string EventName
        {
            get => _eventName;
            set => SetProperty(ref _eventName, value);
        }

        /// <summary>The option selected on the setup screen.</summary>
        public QuickStartPreset SelectedPreset
        {
            get => _selectedPreset;
            set
            {
                // SetProperty returns false for the same value, so reselecting the current preset
                // does not reseed and wipe manual edits. Setting null clears the selection and
                // leaves the other fields as they are.
                if (!SetProperty(ref _selectedPreset,
                        value)) return;
                if (value == null) return;
                // Picking a preset re-seeds everything it owns, so the panel reads as one decision.
                Lanes = value.Lanes;
                RaceLengthFeet = value.RaceLength;
                UseReactionTime = value.UseReactionTime;
                Show60 = value.Show60;
                Show330 = value.Show330;
                Show660 = value.Show660;
                Show1000 = value.Show1000;
                // SelectedPresetKey is computed from the preset, so it has to be notified by hand.
                OnPropertyChanged(nameof(SelectedPresetKey));
            }
        }

        /// <summary>
        /// Empty string while no preset is selected.
        /// </summary>
        public string SelectedPresetKey => _selectedPreset?.Key ?? string.Empty;

        public int Lanes
        {
            get => _lanes;
            set
            {
                if (!SetProperty(ref _lanes,
                        value)) return;
                // The four lane flags all derive from Lanes and are raised together so both radio
                // cards redraw.
                OnPropertyChanged(nameof(IsTwoLane));
                OnPropertyChanged(nameof(IsSingleLane));
                OnPropertyChanged(nameof(TwoLaneSelected));
                OnPropertyChanged(nameof(SingleLaneSelected));
            }
        }

        /// <summary>
        /// Only 1 and 2 map to a flag, so any other count leaves both flags false.
        /// </summary>
        public bool IsTwoLane => Lanes == 2;
        public bool IsSingleLane => Lanes == 1;

        /// <summary>Card-style lane choice — radios, not a dropdown, so the count is a glance. The
        /// setter ignores "false" so the two buttons can never both look unselected.</summary>
        public bool TwoLaneSelected
        {
            get => Lanes == 2;
            set
            {
                if (value)
                {
                    Lanes = 2;
                }
            }
        }

        public bool SingleLaneSelected
        {
            get => Lanes == 1;
            set
            {
                if (value)
                {
                    Lanes = 1;
                }
            }
        }

        public int RaceLengthFeet
        {
            get => _raceLengthFeet;
            set => SetProperty(ref _raceLengthFeet, value);
        }

        public bool UseReactionTime
        {
            get => _useReactionTime;
            set => SetProperty(ref _useReactionTime, value);
        }

        public bool ScoreboardConnected
        {
            get => _scoreboardConnected;
            set => SetProperty(ref _scoreboardConnected, value);
        }

        public bool Show60
        {
            get => _show60;
            set => SetProperty(ref _show60, value);
        }

        public bool Show330
        {
            get => _show330;
            set => SetProperty(ref _show330, value);
        }

        public bool Show660
        {
            get => _show660;
            set => SetProperty(ref _show660, value);
        }

        public bool Show1000
        {
            get => _show1000;
            set => SetProperty(ref _show1000, value);
        }

        /// <summary>True when an admin PIN is already set.</summary>
        public bool HasAdminPin => !string.IsNullOrEmpty(Config.QuickStartAdminPinHash);

        public string SetupError
        {
            get => _setupError;
            set => SetProperty(ref _setupError, value);
        }

        public ICommand StartEventCommand { get; }
        public ICommand ChangeSetupCommand { get; }

        /// <summary>Called each time the setup screen opens, so reopening it offers what the event was
        /// actually set up with.</summary>
        public void OnShowSetup()
        {
            // Clears the old error and any typed PIN each time the screen opens, so a half-entered
            // PIN is not offered again.
            AppConfiguration config = Config;
            SetupError = string.Empty;
            AdminPin = AdminPinConfirm = string.Empty;

            // A name the operator already has is kept. Otherwise the active event's name is used,
            // then a name built from the track name: TrackName "North" gives "North Race Day", and
            // a blank track name gives "Race Day".
            if (string.IsNullOrWhiteSpace(EventName))
            {
                EventName = _main.DataService.GetActiveEvent()?.Name
                            ?? (string.IsNullOrWhiteSpace(config.TrackName) ? "Race Day" : $"{config.TrackName} Race Day");
            }

            // Loaded after the event name so the saved preset and options replace any preset
            // defaults.
            LoadSettingsFromConfig();
            OnPropertyChanged(nameof(HasAdminPin));
            OnPropertyChanged(nameof(SelectedPresetKey));
        }

        private void LoadSettingsFromConfig()
        {
            AppConfiguration c = Config;
            // Before the first successful setup nothing is saved, so the field defaults, or
            // whatever the operator picked, stay as they are.
            if (!c.QuickStartConfigured)
            {
                return;
            }

            // The saved preset is restored only when none is selected, so a pick made this session
            // survives. Selecting it reseeds every field, and the lines below then overwrite them
            // with the saved values, so saved values win over preset defaults.
            if (SelectedPreset == null)
            {
                SelectedPreset = QuickStartPreset.Find(c.QuickStartPresetKey);
            }

            Lanes = c.QuickStartLanes;
            RaceLengthFeet = c.TrackRaceLength;
            UseReactionTime = c.QuickStartUseReactionTime;
            ScoreboardConnected = c.QuickStartScoreboardConnected;
            Show60 = c.Show60;
            Show330 = c.Show330;
            Show660 = c.Show660;
            Show1000 = c.Show1000;
        }

        private void OnStartEvent()
        {
            SetupError = string.Empty;
            // Checks run in a fixed order and the first failure shows its message and returns
            // before anything is written. For example, 1400 ft fails with "must be between 60 and
            // 1320 feet".
            if (string.IsNullOrWhiteSpace(EventName))
            {
                SetupError = "Give the event a name so results can be found later.";
                return;
            }
            if (SelectedPreset == null)
            {
                SetupError = "Choose an event type.";
                return;
            }
            const int min = 60, max = 1320;
            if (RaceLengthFeet < min || RaceLengthFeet > max)
            {
                SetupError = $"Track length must be between {min} and {max} feet.";
                return;
            }
            // ValidatePin sets its own SetupError text. A null hash means the existing PIN is
            // kept.
            if (!ValidatePin(out string hash))
            {
                return;
            }

            // Reads the real configuration rather than Config, so the unsaved default object is
            // never edited and saved.
            AppConfiguration c = _main.SystemSettings.Config;
            if (c == null)
            {
                SetupError = "Settings aren't loaded yet. Wait a moment and try again.";
                return;
            }

            QuickStartPreset preset = SelectedPreset;

            // One consistent set of race-day defaults, written once at setup.
            c.TrackRaceLength = RaceLengthFeet;
            c.Show60 = Show60;
            c.Show330 = Show330;
            c.Show660 = Show660;
            c.Show1000 = Show1000;
            c.ScoreboardShowRT = UseReactionTime;
            c.QuickStartConfigured = true;
            c.QuickStartPresetKey = preset.Key;
            c.QuickStartLanes = Lanes;
            c.QuickStartUseReactionTime = UseReactionTime;
            c.QuickStartScoreboardConnected = ScoreboardConnected;
            // Only overwrite the PIN when the operator actually typed one this time round.
            if (hash != null)
            {
                c.QuickStartAdminPinHash = hash;
            }

            // Saving, scoreboard configuration, class and event run in sequence. If a later step
            // throws, the earlier ones have already taken effect, the error is shown, and the
            // screen stays on setup.
            try
            {
                _main.DataService.SaveConfiguration(c);
                _main.ScoreboardOutput.Configure(c);

                EnsureClass(preset);
                EnsureEvent(EventName.Trim(), c.TrackName);
            }
            catch (Exception ex)
            {
                WelriLix.Services.AppLogger.Error(
                    "QuickStart", "Setup failed to save", ex);
                SetupError = "Could not save the setup: " + ex.Message;
                return;
            }

            // The PIN fields are cleared only here, on success. Any failed check above leaves them
            // filled.
            AdminPin = AdminPinConfirm = string.Empty;
            OnPropertyChanged(nameof(HasAdminPin));
            WelriLix.Services.AppLogger.Info(
                "QuickStart",
                $"Event '{EventName}' set up — {preset.Key}, {Lanes} lane(s), {RaceLengthFeet} ft, " +
                $"RT {(UseReactionTime ? "on" : "off")}");

            // Racers are cleared and the flow restarts at EnterRacers. RaceNumber keeps its
            // current value.
            ResetRacers();
            SetFlow(QuickStartFlow.EnterRacers);
            _main.NavigateCommand.Execute("QuickStartRace");
        }

        /// <returns>False when the entered PIN is not acceptable; otherwise sets <paramref name="hash"/>
        /// to null when the PIN was left alone, or to the new hash when one was entered.</returns>
        private bool ValidatePin(out string hash)
        {
            hash = null;
            // Both entries are trimmed before any check, so " 1234 " counts as 1234. Leaving both
            // blank keeps the current PIN.
            string pin = (AdminPin ?? string.Empty).Trim();
            string confirm = (AdminPinConfirm ?? string.Empty).Trim();
            if (pin.Length == 0 && confirm.Length == 0)
            {
                return true;         // left alone
            }
            // Only the first entry is checked for format, and the confirmation just has to equal
            // it. "123" fails on length, "12a4" fails on digits, and "1234" with "1243" fails on
            // the match. char.IsDigit accepts any Unicode decimal digit.
            if (pin.Length is < 4 or > 8 || !pin.All(char.IsDigit))
            {
                SetupError = "The admin PIN must be 4 to 8 digits.";
                return false;
            }
            if (pin != confirm)
            {
                SetupError = "The two PINs don't match.";
                return false;
            }
            hash = PasswordHasher.Hash(pin);
            return true;
        }

        /// <summary>
        /// Creates the preset's class, or corrects an existing class of the same name rather than
        /// duplicating it, then selects it for racing in Practice mode.
        /// </summary>
        private void EnsureClass(QuickStartPreset preset)
        {
            IDataService data = _main.DataService;
            // Class names are matched without regard to case. A new class gets ClassIndex and
            // AutostartType "0". An existing class only has its tree type and length updated, and
            // its other fields are kept.
            ClassEntity cls = data.GetClasses().FirstOrDefault(
                c => string.Equals(c.Name, preset.Name, StringComparison.OrdinalIgnoreCase));
            if (cls == null)
            {
                data.CreateClass(new ClassEntity
                {
                    Name = preset.Name,
                    TreeType = preset.TreeType,
                    RaceLength = RaceLengthFeet,
                    ClassIndex = "0",
                    AutostartType = "0"
                });
            }
            else
            {
                cls.TreeType = preset.TreeType;
                cls.RaceLength = RaceLengthFeet;
                data.UpdateClass(cls);
            }

            // Race's class list is reloaded before selection so a newly created class is in it. If
            // no name matches, SelectedClass becomes null.
            Race.ReloadClasses();
            Race.SelectedClass = Race.Classes.FirstOrDefault(
                c => string.Equals(c.Name, preset.Name, StringComparison.OrdinalIgnoreCase));
            Race.OperatingMode = "Practice";
        }

        /// <summary>Reuses a non-archived event with the same name rather than stacking duplicates,
        /// then makes it the active event so runs land in it.</summary>
        private void EnsureEvent(string name, string venue)
        {
            IDataService data = _main.DataService;
            // Archived events with the same name are ignored, so a new event is created, dated
            // today and placed at the track name.
            EventEntity ev = data.GetEvents().FirstOrDefault(
                e => !e.IsArchived && string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase));
            ev ??= data.CreateEvent(name, venue, DateTime.Today, null);

            // The event is made active in the data store, and then the main view model is told so
            // that its display follows.
            data.SetActiveEvent(ev.Id);
            _main.RefreshActiveEvent();
        }

        // ----- Race flow --------------------------------------------------------------------

        public QuickStartFlow Flow => _flow;

        /// <summary>
        /// These flags and the flow text are raised together by RaiseFlowFlags, never one by one.
        /// </summary>
        public bool IsEnteringRacers => _flow == QuickStartFlow.EnterRacers;
        public bool IsReadyToStart => _flow == QuickStartFlow.ReadyToStart;
        public bool IsRacing => _flow == QuickStartFlow.Racing;
        public bool IsShowingResult => _flow == QuickStartFlow.ShowResult;

        /// <summary>
        /// Starts at 1 and goes up only after a result is successfully recorded by Run Again or
        /// Next Race. The headline shows it.
        /// </summary>
        private int _raceNumber = 1;
        public int RaceNumber
        {
            get => _raceNumber;
            private set => SetProperty(ref _raceNumber, value);
        }

        // ----- Racer names -----------------------------------------------------------------

        /// <summary>Existing drivers, offered as suggestions while typing a racer's name.</summary>
        public ObservableCollection<string> KnownRacers
        {
            // Refilled from the stored drivers every time the race screen opens.
            get;
        } = new();

        private string _leftRacer = string.Empty;
        private string _rightRacer = string.Empty;

        public string LeftRacer
        {
            get => _leftRacer;
            set => SetProperty(ref _leftRacer, value);
        }

        public string RightRacer
        {
            get => _rightRacer;
            set => SetProperty(ref _rightRacer, value);
        }

        /// <summary>
        /// Built from the flow and RaceNumber. In Racing for race 3 it reads "Race 3 — running".
        /// RaiseFlowFlags refreshes it.
        /// </summary>
        public string FlowHeadline => _flow switch
        {
            QuickStartFlow.EnterRacers => $"Race {RaceNumber} — who's running?",
            QuickStartFlow.ReadyToStart => $"Race {RaceNumber} — send the cars to the line",
            QuickStartFlow.Racing => $"Race {RaceNumber} — running",
            QuickStartFlow.ShowResult => _resultRecorded ? $"Race {RaceNumber} — result saved" : $"Race {RaceNumber} — result",
            _ => string.Empty
        };

        /// <summary>
        /// In EnterRacers the wording depends on lane count. In ShowResult it depends on whether
        /// the result has been recorded.
        /// </summary>
        public string FlowInstruction => _flow switch
        {
            QuickStartFlow.EnterRacers => IsSingleLane
                ? "Type the racer's name, or press Run Anonymously. Then press Ready for Next Race."
                : "Type both racers' names, or press Run Anonymously. Then press Ready for Next Race.",
            QuickStartFlow.ReadyToStart => "When the cars are staged, press Start Race.",
            QuickStartFlow.Racing => "Waiting for the timing system to report the run.",
            QuickStartFlow.ShowResult => _resultRecorded
                ? "Saved. Run Again keeps the same racers; Next Race starts a new pair."
                : "Check the times, then press Accept Result.",
            _ => string.Empty
        };

        public ICommand ReadyCommand
        {
            get;
        }
        public ICommand StartRaceCommand
        {
            get;
        }
        public ICommand AbortCommand
        {
            get;
        }
        public ICommand AcceptCommand
        {
            get;
        }
        public ICommand RunAgainCommand
        {
            get;
        }
        public ICommand NextRaceCommand
        {
            get;
        }
        public ICommand BackToRacersCommand
        {
            get;
        }
        public ICommand DiscardCommand
        {
            get;
        }
        public ICommand AnonymousLanesCommand
        {
            get;
        }
        public ICommand CheckSensorsCommand
        {
            get;
        }
        public ICommand ExitToAdvancedCommand
        {
            get;
        }
        public ICommand QuitCommand
        {
            get;
        }

        /// <summary>Called each time the race screen opens. Reseeds everything it edits from the
        /// saved setup, and refreshes the system-health panel.</summary>
        public void OnShowRace()
        {
            // Settings are reloaded so the lane count and options match the saved setup. The flow
            // flags are raised even without a flow change so a newly shown view, or a changed lane
            // count, gets current text.
            LoadSettingsFromConfig();
            LoadKnownRacers();
            RefreshHealth();
            RaiseFlowFlags();
        }

        private void LoadKnownRacers()
        {
            // Cleared first, so a failed read leaves an empty or partial list. The failure is
            // logged and the screen still opens. Distinct with a case-insensitive comparer keeps
            // the first spelling it meets.
            KnownRacers.Clear();
            try
            {
                foreach (string name in _main.DataService.GetDrivers()
                                             .Select(d => d.Name)
                                             .Where(n => !string.IsNullOrWhiteSpace(n))
                                             .Distinct(StringComparer.OrdinalIgnoreCase)
                                             .OrderBy(n => n, StringComparer.OrdinalIgnoreCase))
                {
                    KnownRacers.Add(name);
                }
            }
            catch (Exception ex)
            {
                WelriLix.Services.AppLogger.Warning("QuickStart", "Could not load the racer list", ex);
            }
        }

        private void OnAnonymousLanes()
        {
            // A lane with no name still gets a stand-in, so the run is never an empty-looking record.
            LeftRacer = "Lane 1";
            // In single-lane mode the right name is cleared rather than filled.
            RightRacer = IsSingleLane ? string.Empty : "Lane 2";
        }

        private void OnReady()
        {
            // Copies the trimmed names into Race for the run. Blank names are accepted. In
            // single-lane mode the right name is forced empty whatever was typed.
            Race.LeftDriverName = (LeftRacer ?? string.Empty).Trim();
            Race.RightDriverName = IsSingleLane ? string.Empty : (RightRacer ?? string.Empty).Trim();

            // Clearing the scoreboard and the recorded flag means the last result cannot show on
            // the next run.
            Race.OnClearScoreboard();
            _resultRecorded = false;
            SetFlow(QuickStartFlow.ReadyToStart);
        }

        private void OnStartRace()
        {
            // If Race refuses to start the tree, the flow stays at ReadyToStart and the status bar
            // says why, depending on whether the console is connected.
            if (!Race.StartTreeCommand.CanExecute(null))
            {
                _main.StatusText = Race.IsConnected
                    ? "The timing system would not start the tree. Check system health."
                    : "Not connected to the timing console — see the system health panel.";
                return;
            }

            Race.StartTreeCommand.Execute(null);
            // If RaceStarting has already moved the flow to Racing, SetFlow does nothing here.
            SetFlow(QuickStartFlow.Racing);
        }

        private void OnAbort()
        {
            // Abort is forwarded only when Race allows it, but the flow returns to ReadyToStart
            // either way.
            if (Race.AbortRunCommand.CanExecute(null))
            {
                Race.AbortRunCommand.Execute(null);
            }
            SetFlow(QuickStartFlow.ReadyToStart);
        }

        /// <summary>Accepts the pending result once; true when it has been recorded.</summary>
        private bool RecordResult()
        {
            // Returns early once recorded, so Accept followed by Run Again does not accept twice.
            // After accepting, the result only counts as recorded if Race no longer has a pending
            // result. If it still has one, this returns false and the flow stays on ShowResult.
            if (_resultRecorded)
            {
                return true;
            }
            if (!Race.AcceptResultCommand.CanExecute(null))
            {
                return false;
            }

            Race.AcceptResultCommand.Execute(null);
            _resultRecorded = !Race.HasPendingResult;
            // The flow has not changed, but the headline, the instruction and Discard's
            // availability depend on _resultRecorded, so the flags are raised directly.
            RaiseFlowFlags();
            return _resultRecorded;
        }

        private void OnAccept()
        {
            // The return value is not needed here. The screen stays on ShowResult with the "saved"
            // wording.
            RecordResult();
        }

        private void OnRunAgain()
        {
            // Records first if Accept was not pressed, and stops if recording fails. The racers
            // are kept, and Race still holds the names OnReady copied.
            if (!RecordResult())
            {
                return;
            }
            // Same two racers, next round — back to the line.
            RaceNumber++;
            _resultRecorded = false;
            Race.OnClearScoreboard();
            SetFlow(QuickStartFlow.ReadyToStart);
        }

        private void OnNextRace()
        {
            if (!RecordResult())
            {
                return;
            }
            // Both the typed names and Race's driver names are cleared for the next pair.
            RaceNumber++;
            ResetRacers();
            SetFlow(QuickStartFlow.EnterRacers);
        }

        private void OnDiscard()
        {
            // Answering No changes nothing. Answering Yes clears the scoreboard and goes back to
            // ReadyToStart with the same racers, and this code does not accept the pending result.
            if (MessageBox.Show("Throw this run away without recording it?\n\nUse this when the timing system caught something that wasn't a real pass.",
                "Discard run", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return;
            }

            Race.OnClearScoreboard();
            _resultRecorded = false;
            SetFlow(QuickStartFlow.ReadyToStart);
        }

        private void ResetRacers()
        {
            LeftRacer = string.Empty;
            RightRacer = string.Empty;
            Race.LeftDriverName = string.Empty;
            Race.RightDriverName = string.Empty;
            // Clearing the recorded flag here means a fresh pair never inherits the "saved"
            // wording.
            _resultRecorded = false;
        }

        private void OnRaceStarting()
        {
            // Race can report a start even from EnterRacers. In that case the names typed here
            // have not been copied into Race. A start seen during ShowResult is ignored.
            if (_flow is QuickStartFlow.EnterRacers or QuickStartFlow.ReadyToStart)
            {
                SetFlow(QuickStartFlow.Racing);
            }
        }

        private void OnRacePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                // Only the change to true opens the result. A change to false matches no case. The
                // recorded flag is cleared because this is a new result.
                case nameof(Race.HasPendingResult) when Race.HasPendingResult:
                    _resultRecorded = false;
                    SetFlow(QuickStartFlow.ShowResult);
                    break;
                // Any change in sensor, connection or wireless state rebuilds the health panel.
                case nameof(Race.SensorLeftStage):
                case nameof(Race.SensorRightStage):
                case nameof(Race.SensorLeftFinish):
                case nameof(Race.SensorRightFinish):
                case nameof(Race.IsConnected):
                case nameof(Race.RfHealthy):
                case nameof(Race.RfSummary):
                case nameof(Race.IsCheckingSensors):
                    RefreshHealth();
                    break;
            }
        }

        private void SetFlow(QuickStartFlow flow)
        {
            // Setting the same flow again skips the notifications. Callers that change other
            // inputs, such as _resultRecorded, call RaiseFlowFlags directly.
            if (_flow == flow)
            {
                return;
            }
            _flow = flow;
            RaiseFlowFlags();
        }

        private void RaiseFlowFlags()
        {
            OnPropertyChanged(nameof(Flow));
            OnPropertyChanged(nameof(IsEnteringRacers));
            OnPropertyChanged(nameof(IsReadyToStart));
            OnPropertyChanged(nameof(IsRacing));
            OnPropertyChanged(nameof(IsShowingResult));
            OnPropertyChanged(nameof(FlowHeadline));
            OnPropertyChanged(nameof(FlowInstruction));
            // Makes WPF requery CanExecute on the flow-gated commands, since flow changes do not
            // reach them any other way.
            CommandManager.InvalidateRequerySuggested();
        }

        // ----- System health ----------------------------------------------------------------

        private bool _systemHealthy;
        /// <summary>
        /// Shows yellow "Checking system…" until the first RefreshHealth runs.
        /// </summary>
        private string _healthState = "Yellow";
        private string _healthHeadline = "Checking system…";
        private string _healthSignature = string.Empty;

        /// <summary>False while any health item is red.</summary>
        public bool SystemHealthy
        {
            get => _systemHealthy;
            private set => SetProperty(ref _systemHealthy, value);
        }

        /// <summary>Red / Yellow / Green, driving the banner colour.</summary>
        public string HealthState
        {
            get => _healthState;
            private set => SetProperty(ref _healthState, value);
        }

        public string HealthHeadline
        {
            get => _healthHeadline;
            private set => SetProperty(ref _healthHeadline, value);
        }

        public ObservableCollection<QuickStartHealthItem> Health { get; } = new();

        /// <summary>Recomputes the health list only when something observable changed — the panel
        /// sits on screen for a whole event, and needless replacement would flicker it.</summary>
        public void RefreshHealth()
        {
            List<QuickStartHealthItem> items = BuildHealth();
            // The signature joins each row's title, state and message with "|". The list is
            // replaced only when that string differs from the last one.
            string signature = string.Join("|", items.Select(i => $"{i.Title}:{i.State}:{i.Message}"));
            if (signature != _healthSignature)
            {
                _healthSignature = signature;
                Health.Clear();
                foreach (QuickStartHealthItem item in items)
                {
                    Health.Add(item);
                }
            }

            // For example, 1 red and 2 yellow give SystemHealthy false, state "Red" and "1 item
            // needs attention before racing". 0 red and 2 yellow give "System ready — 2 things to
            // be aware of".
            int red = items.Count(i => i.State == QuickStartHealthState.Red);
            int yellow = items.Count(i => i.State == QuickStartHealthState.Yellow);
            SystemHealthy = red == 0;
            HealthState = red > 0 ? "Red" : yellow > 0 ? "Yellow" : "Green";
            HealthHeadline = red > 0
                ? $"{red} item{(red == 1 ? "" : "s")} needs attention before racing"
                : yellow > 0
                    ? $"System ready — {yellow} thing{(yellow == 1 ? "" : "s")} to be aware of"
                    : "System Ready";
        }

        private List<QuickStartHealthItem> BuildHealth()
        {
            AppConfiguration c = Config;
            // Rows come in a fixed order: timing, offline, wireless, sensors, scoreboard, event.
            // Offline, wireless and scoreboard rows appear only when their conditions hold.
            var items = new List<QuickStartHealthItem>();

            items.Add(Race.IsConnected
                ? new QuickStartHealthItem("Timing system", QuickStartHealthState.Green,
                    "Connected and talking to the console.")
                : new QuickStartHealthItem("Timing system", QuickStartHealthState.Red,
                    "Not communicating with the timing console.",
                    "Check that the console is powered on and its cable is plugged into this PC. " +
                    "If it's an Ethernet console, check the network switch and its lights. " +
                    "The port is set in Advanced Mode → System Settings."));

            if (_main.OfflineMode)
            {
                items.Add(new QuickStartHealthItem("Offline mode", QuickStartHealthState.Yellow,
                    "Running without sensors — times shown are practice only, not real.",
                    "Leave offline mode in Advanced Mode when the hardware is connected."));
            }

            // Wireless path — only shown once the console has reported its wireless status, so a
            // wired-only console can't paint a false red.
            if (Race.LastRfStatus != null)
            {
                items.Add(Race.RfHealthy
                    ? new QuickStartHealthItem("Wireless signal", QuickStartHealthState.Green, Race.RfSummary)
                    : new QuickStartHealthItem("Wireless signal", QuickStartHealthState.Red,
                        string.IsNullOrWhiteSpace(Race.RfSummary) ? "One or more wireless sensors are not reporting." : Race.RfSummary,
                        "Check the battery and the antenna on the sensor named above, and that nothing metal or wet has been parked between it and the console."));
            }

            // While a sensor check runs, stage and finish get a row each built from live status.
            // Otherwise a single yellow reminder is shown, so unchecked sensors never turn the
            // panel red.
            if (Race.IsCheckingSensors)
            {
                items.Add(SensorRow("Starting line sensors", Race.SensorLeftStage, Race.SensorRightStage,
                    "Check the beam alignment at the starting line, and that nothing is parked in the beam."));
                items.Add(SensorRow("Finish line sensors", Race.SensorLeftFinish, Race.SensorRightFinish,
                    "Check alignment, battery, cable, or wireless connection at the finish line."));
            }
            else
            {
                items.Add(new QuickStartHealthItem("Sensors", QuickStartHealthState.Yellow,
                    "Not checked yet this session.",
                    "Press Check Sensors and walk the track: each beam turns green when it's aligned "
                    + "and communicating. Press it again to stop before racing."));
            }

            // Follows the saved setup flag, not the ScoreboardConnected field, so unsaved edits on
            // the setup screen do not change this row.
            if (c.QuickStartScoreboardConnected)
            {
                items.Add(Race.IsConnected
                    ? new QuickStartHealthItem("Scoreboard", QuickStartHealthState.Green, "Driven by the timing console.")
                    : new QuickStartHealthItem("Scoreboard", QuickStartHealthState.Yellow,
                        "The scoreboard won't update while the timing console is disconnected.",
                        "Fix the timing system connection above — the board is driven through the console."));
            }

            string activeEvent = SafeActiveEventName();
            // A null name, whether no event is active or the read failed, gives a red row.
            items.Add(activeEvent == null
                ? new QuickStartHealthItem("Event", QuickStartHealthState.Red,
                    "No event is active, so results have nowhere to go.",
                    "Press Change Setup and start the event again.")
                : new QuickStartHealthItem("Event", QuickStartHealthState.Green, $"'{activeEvent}' is active."));

            return items;
        }

        private static QuickStartHealthItem SensorRow(string title, string left, string right, string fix)
        {
            // Only the text "Green", in any case, counts as reporting. Null, "Red" or anything
            // else does not. Left "green" with right "Red" gives "The right lane is not reporting
            // a signal."
            bool leftOk = string.Equals(left, "Green", StringComparison.OrdinalIgnoreCase);
            bool rightOk = string.Equals(right, "Green", StringComparison.OrdinalIgnoreCase);
            if (leftOk && rightOk)
            {
                return new QuickStartHealthItem(title, QuickStartHealthState.Green, "Both lanes reporting.");
            }

            string which = !leftOk && !rightOk ? "Neither lane is"
                : !leftOk ? "The left lane is not" : "The right lane is not";
            return new QuickStartHealthItem(title, QuickStartHealthState.Red, $"{which} reporting a signal.", fix);
        }

        /// <summary>Reads the active event without letting a connection blip throw out of a render path.</summary>
        private string SafeActiveEventName()
        {
            try
            {
                // Any exception is logged as a warning and treated as no active event.
                return _main.DataService.GetActiveEvent()?.Name;
            }
            catch (Exception ex)
            {
                WelriLix.Services.AppLogger.Warning("QuickStart", "Could not read the active event", ex);
                return null;
            }
        }

        /// <summary>Drops the operator into the full Run Event screen. Requires the admin PIN when one
        /// is set; with no PIN, an auto-signed-in session must sign in first, and otherwise a System
        /// Admin account is required, so the escape is never wide open.</summary>
        private void OnExitToAdvanced()
        {
            // There are three ways in. With a PIN set, the PIN dialog must return true. With an
            // auto-signed-in session, a real sign-in must succeed. Otherwise the current user must
            // be a System Admin. unlockedBy is only used for the log line.
            string pinHash = Config.QuickStartAdminPinHash;
            string unlockedBy;
            if (!string.IsNullOrEmpty(pinHash))
            {
                var dialog = new WelriLix.Views.AdminPinDialog(pinHash)
                {
                    Owner = Application.Current?.MainWindow
                };
                if (dialog.ShowDialog() != true)
                {
                    return;
                }

                // The PIN path does not change who is signed in, so the log records the current
                // user, or "?" when there is none.
                unlockedBy = _main.CurrentUser?.Username ?? "?";
            }
            else if (_main.IsAutoSignedIn)
            {
                // A successful sign-in replaces the auto-signed-in user and clears the auto flag
                // before navigation.
                if (!TrySignIn(out Data.UserEntity signedIn)) return;
                _main.SetCurrentUser(signedIn);
                _main.IsAutoSignedIn = false;
                unlockedBy = signedIn.Username;
            }
            else
            {
                if (!_main.IsSystemAdmin)
                {
                    MessageBox.Show(
                        "Advanced Mode is locked.\n\nNo admin PIN has been set on this system, so Advanced Mode requires a System Admin account. Ask your administrator to set a PIN on the QuickStart setup screen.",
                        "Advanced Mode", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                unlockedBy = _main.CurrentUser?.Username ?? "?";
            }

            WelriLix.Services.AppLogger.Info("QuickStart", $"Advanced Mode unlocked by '{unlockedBy}'");
            // QuickStart mode is cleared before navigating so the full navigation is available
            // when Run Event opens.
            _main.IsQuickStartMode = false;   // un-freeze the nav for this session only — no persisted save
            _main.StatusText = "Advanced Mode — QuickStart returns on the next restart";
            _main.NavigateCommand.Execute("RunEvent");
        }

        /// <summary>Shows the login window until a user signs in, or the operator cancels. A user who
        /// must change their password has to do so before the sign-in counts; declining asks again.</summary>
        private bool TrySignIn(out Data.UserEntity user)
        {
            user = null;
            // Loops until success or a cancelled login. Cancelling or closing the login, or
            // getting no user back, returns false. Cancelling the forced password change goes back
            // round to a new login window.
            while (true)
            {
                var login = new WelriLix.Views.LoginWindow(_main.DataService)
                {
                    Owner = Application.Current?.MainWindow
                };
                if (login.ShowDialog() != true || login.AuthenticatedUser == null)
                {
                    return false;
                }

                Data.UserEntity signedIn = login.AuthenticatedUser;
                if (!signedIn.MustChangePassword)
                {
                    user = signedIn;
                    return true;
                }

                var change = new WelriLix.Views.ChangePasswordDialog(_main.DataService, signedIn, true)
                {
                    Owner = Application.Current?.MainWindow
                };
                if (change.ShowDialog() == true)
                {
                    // The same user object from the login is returned after the password change
                    // succeeds.
                    user = signedIn;
                    return true;
                }
            }
        }
    }
}
