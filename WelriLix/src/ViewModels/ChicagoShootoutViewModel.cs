using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using WelriLix.Data;
using WelriLix.Helpers;
using WelriLix.Models;
using WelriLix.Services;
using static WelriLix.Services.ChicagoShootout;

namespace WelriLix.ViewModels
{
    /// <summary>
    /// Chicago Shootout coordinator (operator), per class.
    ///
    /// A class takes part when its elimination type is set to Chicago Shootout.
    /// The FIELD is every registered driver in that class. It is never filtered to
    /// who ran Qualifying: walk-ups and late arrivals show up in the picker, and
    /// <c>AddDriver</c> (via the <c>➕ Add</c> picker) slots any registered driver
    /// in. A driver's BEST qualifying RT seeds the field.
    /// </summary>
    public class ChicagoShootoutViewModel : ViewModelBase
    {
        private IDataService? _database;

        /// <summary>
        /// The round picker's live option — the round being run now, recomputed as
        /// eliminations land — which keeps the two-column bracket board in view.
        /// Any other option is a logged past round, shown as a read-only table.
        /// </summary>
        public const string CurrentRoundOption = "Current";

        private string _selectedClassName = string.Empty;
        private int _classId;
        private int _rounds = 3;
        private string _statusMessage = string.Empty;
        private ChicagoState _state = new ChicagoState();

        /// <summary>True while a past round is on display instead of the live board —
        /// drives which of the two board columns hides.</summary>
        private bool _isViewingHistory;

        /// <summary>Data service used to read classes, drivers, results and config.</summary>
        public IDataService? Database { get => _database; set => _database = value; }

        /// <summary>Staging tab — used to stage/clear active Chicago Shootout pairings.</summary>
        public StagingViewModel? Staging { get; set; }

        /// <summary>
        /// Race Control tab — fed each round's just-created eliminations so the
        /// driving-order view can prepare a card for every Chicago Shootout racer,
        /// exactly as it does for Qually and the ladder. Null in unit tests that
        /// don't exercise that path.
        /// </summary>
        public RaceControlViewModel? RaceControl { get; set; }

        public ObservableCollection<Models.RaceClass> Classes { get; } = new();

        private RaceClass? _selectedClass;

        /// <summary>Drivers in the selected class eligible to add: registered
        /// but not already in the shootout field. Walk-ups included — the picker,
        /// not a qualifying filter, decides who is available.</summary>
        public ObservableCollection<Models.Driver> AvailableDrivers { get; } = new();

        /// <summary>Matches staged for the CURRENT round — the live control surface,
        /// rendered as two bracket columns.</summary>
        public ObservableCollection<ChicagoMatch> Pairings { get; } = new();

        /// <summary>Run grid for the Standings tab — wins and the dial gap, never times.</summary>
        public ObservableCollection<ChicagoStandingRow> Standings { get; } = new();

        /// <summary>Round picker options — the live round plus every logged past round,
        /// ascending.</summary>
        public ObservableCollection<string> RoundOptions { get; } = new();

        /// <summary>Matches recorded for the currently-picked past round — a plain
        /// read-only list (no bracket columns); the live round keeps those instead.</summary>
        public ObservableCollection<ChicagoMatch> ViewRoundMatches { get; } = new();

        private string _selectedRoundOption = CurrentRoundOption;
        private int _currentRound;

        // The champion's driver name once the final is decided; empty while the
        // shootout is still live. Drives the champion banner's visibility.
        private string _championName = string.Empty;

        /// <summary>Number of regular rounds before the final, set per class.</summary>
        public int Rounds { get => _rounds; set => SetProperty(ref _rounds, value); }

        public string StatusMessage { get => _statusMessage; set => SetProperty(ref _statusMessage, value); }

        public string SelectedClassName { get => _selectedClassName; set => SetProperty(ref _selectedClassName, value); }
        public RaceClass? SelectedClass
        {
            get => _selectedClass;
            set
            {
                // SetProperty reports a change only for a different value. Re-picking the same
                // class does not reload, and clearing to null skips the reload.
                if (SetProperty(ref _selectedClass, value) && value != null)
                    OnSelectClass(value);
            }
        }

        /// <summary>
        /// The round being run now, out of <see cref="Rounds"/>. Past the last
        /// regular round this stays pinned at the final (Rounds + 1).
        /// </summary>
        public int CurrentRound { get => _currentRound; set => SetProperty(ref _currentRound, value); }

        public string ChampionName
        {
            get => _championName;
            // The banner's visibility is derived from the name, so it is raised only when the name
            // actually changes.
            set { if (SetProperty(ref _championName, value)) OnPropertyChanged(nameof(ChampionVisibility)); }
        }

        /// <summary>
        /// Visible only once a champion is decided — the classic "Winner!" moment.
        /// Hidden while the shootout is still live.
        /// </summary>
        public Visibility ChampionVisibility => string.IsNullOrEmpty(ChampionName)
            ? Visibility.Collapsed : Visibility.Visible;

        public ICommand RefreshCommand { get; private set; } = null!;
        public ICommand StartCommand { get; private set; } = null!;
        public ICommand LoadRoundCommand { get; private set; } = null!;
        public ICommand AddDriverCommand { get; private set; } = null!;

        public void Initialize()
        {
            RefreshCommand = new RelayCommand(_ => LoadState());
            // Start stays disabled until a class name is set. Load also needs the Staging tab
            // wired.
            StartCommand = new RelayCommand(OnStartShootout, () => !string.IsNullOrEmpty(SelectedClassName));
            LoadRoundCommand = new RelayCommand(OnLoadRound, () => !string.IsNullOrEmpty(SelectedClassName) && Staging != null);
            AddDriverCommand = new RelayCommand(OnAddDriver);
        }

        /// <summary>
        /// Loads the classes and keeps exactly the ones set to run a
        /// Chicago Shootout (elimination type "1").
        /// </summary>
        public void LoadClasses()
        {
            var prior = SelectedClassName;
            Classes.Clear();
            if (_database != null)
            {
                var all = DatabaseModelMapper.LoadClasses(_database);
                // Only an exact, case-sensitive "1" counts as a Chicago Shootout class.
                foreach (var rc in all.Where(c => string.Equals(c.CSelimType, "1", System.StringComparison.Ordinal)))
                    Classes.Add(rc);
            }

            OnPropertyChanged(nameof(NoClassesHintVisibility));

            if (Classes.Count == 0)
            {
                StatusMessage = "No class is set to run a Chicago Shootout. In Classes & Drivers (Alt+C), edit a class and set its \"Elimination Style\" to \"Chicago Shootout\".";
                return;
            }

            // Assigning through the setter reloads the restored class. If the prior class is no
            // longer listed, the selection becomes null and nothing reloads.
            if (!string.IsNullOrEmpty(prior))
                SelectedClass = Classes.FirstOrDefault(c => NameEq(c.Name, prior));
        }

        /// <summary>
        /// Visible only when no class is set to run a Chicago Shootout — the same
        /// greyed empty-state the other class dropdowns use.
        /// </summary>
        public Visibility NoClassesHintVisibility => Classes.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>Called when the operator picks a class — remember it and reload.</summary>
        private void OnSelectClass(RaceClass rc)
        {
            SelectedClassName = rc.Name;
            ResolveClass(rc.Name);
            LoadState();
        }

        private void ResolveClass(string className)
        {
            var cls = _database?.GetClasses()
                .FirstOrDefault(c => string.Equals(c.Name, className, System.StringComparison.OrdinalIgnoreCase));
            // 0 when no class matches by name. The state key then uses 0.
            _classId = cls?.Id ?? 0;
            // A missing or non-positive stored value falls back to the default of 3.
            Rounds = (cls != null && cls.ChicagoRounds > 0) ? cls.ChicagoRounds : 3;
        }

        /// <summary>Config key holding one class's shootout state JSON.</summary>
        private string StateKey(int classId) => $"chicago.state.{classId}";

        private ChicagoState LoadStateFor(int classId)
            => ChicagoState.FromJson(_database?.GetConfig(StateKey(classId), ""));

        private void SaveStateFor(int classId, ChicagoState state)
            => _database?.SetConfig(StateKey(classId), state.ToJson(),
                "Chicago Shootout field, per-round run records, and matchup history for one class");

        private void LoadState()
        {
            if (_database == null || string.IsNullOrEmpty(SelectedClassName)) return;
            // Class id 0 means it was never resolved, so it is looked up again before reading
            // state.
            if (_classId == 0) ResolveClass(SelectedClassName);

            _state = LoadStateFor(_classId);
            // A stored state with no positive round count takes the class's current Rounds.
            if (_state.Rounds <= 0) _state.Rounds = Rounds;
            BuildLiveView();
            RefreshRoundOptions();
        }

        /// <summary>
        /// Start — or restart — the shootout: seed the field from ALL registered
        /// drivers (the qualifying sheet is just the time source) and clear every
        /// round already staged and any in-progress result.
        /// </summary>
        private void OnStartShootout()
        {
            if (_database == null || string.IsNullOrEmpty(SelectedClassName)) return;
            ResolveClass(SelectedClassName);

            // The MASTER: every active registered driver in the class. Qualifying
            // attendance is irrelevant — walk-ups/late arrivals join via the
            // "➕ Add" picker, exactly like the ladder. Best RT is just the seed value.
            var sheet = DatabaseModelMapper.LoadDrivers(_database)
                .Where(d => NameEq(d.ClassName, SelectedClassName) && d.IsActive)
                .OrderBy(d => d.Name)
                .ToList();
            // A field of one or none cannot be paired, so start is refused.
            if (sheet.Count < 2)
            {
                StatusMessage = $"{SelectedClassName}: need at least 2 active drivers to start ({sheet.Count} found)";
                return;
            }

            // Restarting clears any results already run — confirm before wiping them.
            if (_state.Field.Count > 0)
            {
                var confirm = MessageBox.Show(
                    $"Restart the Chicago Shootout for '{SelectedClassName}'? This clears the current field " +
                    $"({_state.Field.Count} driver(s)) and every round already run.",
                    "Restart Chicago Shootout?",
                    MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
                if (confirm != MessageBoxResult.Yes)
                {
                    StatusMessage = "Start canceled — field preserved";
                    return;
                }
            }

            // Seed strength from the already-imported qualifying run: best per
            // driver, per breakout. A driver with NO import gets no seed value but
            // still races and is marked as a qualifying no-show.
            var seed = LoadQualifying();
            // A fresh state drops every earlier result and match. It takes the Rounds count in
            // effect now.
            _state = new ChicagoState { Rounds = Rounds };
            // Entry order follows the alphabetical sheet order, numbered from 0.
            var entryOrder = 0;
            foreach (var d in sheet)
            {
                // A driver with no qualifying row gets no RT, no breakout, and is flagged as a
                // qualifying no-show.
                var (bestRt, everBreakout, noShow) = seed.TryGetValue(d.DbId, out var q)
                    ? q : ((decimal?)null, false, true);
                _state.Field.Add(new ChicagoFieldDriver
                {
                    Id = d.DbId,
                    Name = d.Name,
                    CarNumber = d.Number,
                    QualRt = bestRt,
                    QualBreakout = everBreakout,
                    QualNoShow = noShow,
                    EntryOrder = entryOrder++,
                });
            }
            SaveStateFor(_classId, _state);
            BuildLiveView();
            RefreshRoundOptions();
            StatusMessage = $"Started Chicago Shootout for {SelectedClassName} — {_state.Field.Count} drivers seeded " +
                            $"by qualifying RT ({Rounds} rounds).";
        }

        /// <summary>
        /// Best positive qualifying RT per driver (matched on the driver id) plus
        /// whether they ever broke out.
        /// </summary>
        private System.Collections.Generic.Dictionary<int, (decimal? Rt, bool Ever, bool NoShow)> LoadQualifying()
        {
            var outDict = new System.Collections.Generic.Dictionary<int, (decimal? Rt, bool Ever, bool NoShow)>();
            if (_database == null) return outDict;
            var active = _database.GetActiveEvent();
            if (active == null) return outDict;

            // Exactly-bound driver only — no name fallback.
            foreach (var g in _database.GetResults(active.Id, "Qualifying", _classId != 0 ? _classId : null, false)
                         .Where(r => r.DriverId != null)
                         .GroupBy(r => r.DriverId!.Value))
            {
                // Zero, negative and missing RTs are ignored. Example: 0.512, 0.000 and 0.498 give
                // 0.498. If none is positive the RT is null, yet the driver is still not a
                // no-show, because a qualifying row exists.
                var bestRt = g.Where(r => r.RT is > 0m).Min(r => r.RT);
                var ever = g.Any(r => r.Breakout);
                outDict[g.Key] = (bestRt, ever, false);
            }
            return outDict;
        }

        /// <summary>
        /// Add one registered driver to the field (called by the picker's "➕ Add"
        /// button) without disturbing the rest.
        /// </summary>
        private void OnAddDriver(object? param)
        {
            if (_database == null || string.IsNullOrEmpty(SelectedClassName)) return;
            if (param is not Driver chosen || string.IsNullOrWhiteSpace(chosen.Name)) return;
            // A driver already in the field, matched by trimmed, case-insensitive name, is
            // ignored.
            if (_state.Field.Any(f => NameEq(f.Name, chosen.Name))) return;

            var seed = LoadQualifying();
            var (bestRt, everBreakout, noShow) = seed.TryGetValue(chosen.DbId, out var q)
                ? q : ((decimal?)null, false, true);
            _state.Field.Add(new ChicagoFieldDriver
            {
                Id = chosen.DbId,
                Name = chosen.Name,
                CarNumber = chosen.Number,
                QualRt = bestRt,
                QualBreakout = everBreakout,
                QualNoShow = noShow,
                EntryOrder = _state.Field.Count,
            });
            SaveStateFor(_classId, _state);
            BuildLiveView();
            StatusMessage = $"Added {chosen.Name} to {SelectedClassName} Chicago Shootout";
        }

        /// <summary>
        /// The coordinator's control surface: run exactly what the engine computes.
        /// With every match of the current round decided, advances to the next
        /// round; after the final is decided, loading again is a no-op (champion
        /// already set).
        /// </summary>
        private void OnLoadRound()
        {
            if (Staging == null || _database == null || string.IsNullOrEmpty(SelectedClassName)) return;
            if (_state.Field.Count == 0)
            {
                StatusMessage = "No field seeded — click Start Shootout first";
                return;
            }

            var roundNum = NextRound(_state);

            List<(string Left, string Right)> pairs;
            // With Rounds = 3, once round 3 is fully decided roundNum is 4, and that is staged
            // as the final (round Rounds + 1).
            var isFinal = roundNum > Rounds;
            if (isFinal)
            {
                // Final already decided → nothing more to run (champion already set).
                if (_state.Matches.Any(m => m.Round == Rounds + 1 && m.IsDecided))
                {
                    StatusMessage = SelectedClassName + ": Chicago Shootout complete — champion is " + ChampionName + ".";
                    return;
                }
                var finalRound = Rounds + 1;
                pairs = BuildFinalPairing();
                roundNum = finalRound;
                if (pairs.Count == 0)
                {
                    StatusMessage = SelectedClassName + ": not enough finalists to run a final.";
                    return;
                }
            }
            else
            {
                pairs = BuildRoundPairings(roundNum);
            }

            // Saved before the empty check so byes recorded by BuildRoundPairings persist even
            // when the round has no head-to-heads to stage.
            SaveStateFor(_classId, _state);
            RefreshRoundOptions();

            // Reached when every pairing of the round is a bye or already decided. The board is
            // still rebuilt so the new bye wins show.
            if (pairs.Count == 0)
            {
                BuildLiveView();
                StatusMessage = SelectedClassName + ": no pairings to load (round already staged or only byes).";
                return;
            }

            var queued = Staging.LoadChicagoToQueue(SelectedClassName, pairs);
            Staging.NotifyNextUp();
            // Prepare a Race Control card for every racer of the new eliminations on a
            // fresh shootout — AFTER NotifyNextUp, so the driving-order view picks up
            // the class from the Staging queue exactly as on the Qually/ladder paths.
            if (queued > 0) RaceControl?.PrepareForEliminations(SelectedClassName);
            BuildLiveView();
            StatusMessage = isFinal
                ? $"Loaded the FINAL for {SelectedClassName} — {queued} pairing(s) to queue"
                : $"Loaded round {roundNum} for {SelectedClassName} — {queued} pairing(s) to queue";
        }

        /// <summary>
        /// The round to pair = the lowest round with an undecided match, else one past the highest
        /// staged round, so this advances naturally each time a round clears.
        /// </summary>
        private static int NextRound(ChicagoState state) =>
            state.Matches.Where(m => !m.IsDecided).Select(m => m.Round).DefaultIfEmpty(
                state.Matches.Select(m => m.Round).DefaultIfEmpty(0).Max() + 1).Min();

        /// <summary>
        /// Pairs a regular round through the engine from the seeded field and the
        /// results of the earlier rounds. Byes are recorded as wins at once.
        /// </summary>
        private List<(string Left, string Right)> BuildRoundPairings(int roundNum)
        {
            // Pairings exist ⇒ this round was already generated; hand back only its
            // undecided head-to-heads instead of rebuilding them.
            var existing = _state.Matches.Where(m => m.Round == roundNum).ToList();
            // Once a round has matches, clicking again returns its still-undecided head-to-heads.
            // It never re-pairs, so byes are not recorded twice and opponents do not change
            // mid-round.
            if (existing.Count > 0)
                return existing.Where(m => !m.IsBye && !m.IsDecided)
                    .Select(m => (m.Left, m.Right)).ToList();

            var field = ChicagoShootout.Seed(EngineField());
            // Only earlier rounds feed the engine. Records already logged for this round or later
            // cannot shift its pairing.
            var results = EngineResults().Where(r => r.Round < roundNum).ToList();
            var nextPairings = ChicagoShootout.PairRound(roundNum, field, results);

            var queue = new List<(string Left, string Right)>();
            foreach (var pr in nextPairings)
            {
                if (pr.IsBye)
                {
                    // A bye is stored as a winning run. It counts toward standings like any win.
                    _state.Results.Add(new ChicagoRunRecord { DriverId = pr.Left.Id, Round = roundNum, Win = true, Bye = true });
                    // The bye's Winner is set at once, matching the win recorded above. The bye
                    // has no Right lane.
                    _state.Matches.Add(new ChicagoMatch { Round = roundNum, Left = pr.Left.Name, Winner = pr.Left.Name });
                }
                else
                {
                    queue.Add((pr.Left.Name, pr.Right.Name));
                    _state.Matches.Add(new ChicagoMatch { Round = roundNum, Left = pr.Left.Name, Right = pr.Right.Name });
                }
            }
            return queue;
        }

        /// <summary>The final head-to-head between the engine's two finalists.</summary>
        private List<(string Left, string Right)> BuildFinalPairing()
        {
            var finalRound = Rounds + 1;

            // Idempotent while undecided (same reasoning as BuildRoundPairings).
            var existing = _state.Matches.Where(m => m.Round == finalRound).ToList();
            if (existing.Count > 0)
                return existing.Where(m => !m.IsDecided).Select(m => (m.Left, m.Right)).ToList();

            var regsTotal = RegularResults();
            var standings = ChicagoShootout.Finalists(EngineField(), regsTotal, Rounds);
            // Fewer than two ranked finalists yields an empty list. OnLoadRound reports that as
            // "not enough finalists".
            if (standings.Count < 2) return new List<(string Left, string Right)>();

            // Lane order follows the engine's finalist order: the first finalist runs Left.
            var final = (Left: standings[0].Name, Right: standings[1].Name);
            _state.Matches.Add(new ChicagoMatch { Round = finalRound, Left = final.Left, Right = final.Right });
            return new List<(string, string)> { final };
        }

        /// <summary>
        /// Race Control hook: called when a Chicago Shootout run is logged. Records
        /// both drivers' runs for the matching undecided pairing (or the winner's
        /// next round when none matches) and marks the match's winner and ETs.
        /// Elimination pairings are staged pairs, so names are direct membership.
        /// </summary>
        public bool ApplyResult(string className, ResultEntity winner, ResultEntity loser)
        {
            if (_database == null || string.IsNullOrWhiteSpace(className)) return false;
            var cls = _database.GetClasses()
                .FirstOrDefault(c => string.Equals(c.Name, className, System.StringComparison.OrdinalIgnoreCase));
            if (cls == null) return false;

            ChicagoState state;
            // The on-screen state is reused only when both the class name and its id match.
            // Otherwise the class's state is read fresh, so a result for another class never
            // touches the live board.
            if (NameEq(className, SelectedClassName) && _classId == cls.Id)
            {
                state = _state;
            }
            else
            {
                state = LoadStateFor(cls.Id);
            }
            if (state.Field.Count == 0) return false;

            var w = state.Field.FirstOrDefault(f => NameEq(f.Name, winner.DriverName));
            var l = state.Field.FirstOrDefault(f => NameEq(f.Name, loser.DriverName));
            if (w == null || l == null) return false;

            // The earliest undecided, non-bye match between these two drivers is chosen, in either
            // lane order.
            var match = state.Matches.OrderBy(m => m.Round)
                .FirstOrDefault(m => !m.IsDecided && !m.IsBye
                    && ((NameEq(m.Left, winner.DriverName) && NameEq(m.Right, loser.DriverName))
                     || (NameEq(m.Left, loser.DriverName) && NameEq(m.Right, winner.DriverName))));
            // With no staged match for the pair, the run is filed under the winner's next round:
            // their record count plus one.
            var round = match?.Round
                        ?? (state.Results.Count(r => r.DriverId == w.Id) + 1);

            // UpsertRun keeps one record per driver per round. Logging the same pairing again
            // replaces the earlier runs instead of adding an extra round.
            UpsertRun(state, w.Id, round, win: true, winner);
            UpsertRun(state, l.Id, round, win: false, loser);

            if (match == null)
                match = new ChicagoMatch { Round = round, Left = winner.DriverName, Right = loser.DriverName };
            // A match built just above is appended. A match found in the list is updated in place,
            // not added twice.
            if (!state.Matches.Contains(match)) state.Matches.Add(match);
            match.Winner = winner.DriverName;
            // ETs follow the lanes, not the outcome. If the winner ran Left, LeftEt is the
            // winner's ET.
            if (NameEq(match.Left, winner.DriverName)) { match.LeftEt = winner.ET; match.RightEt = loser.ET; }
            else { match.LeftEt = loser.ET; match.RightEt = winner.ET; }

            SaveStateFor(cls.Id, state);
            // On a name match the saved state becomes the live one, along with its id, and the
            // board and round picker are rebuilt.
            if (NameEq(className, SelectedClassName))
            {
                _state = state;
                _classId = cls.Id;
                BuildLiveView();
                RefreshRoundOptions();
            }
            return true;
        }

        // ---------------------------------------------------------------------
        // Mirror ⇄ engine conversions — the orchestration above operates on the
        // persistable mirrors (JSON state); ChicagoShootout is the pure engine
        // and never sees them.
        // ---------------------------------------------------------------------

        private static void UpsertRun(ChicagoState state, int driverId, int round, bool win, ResultEntity result)
        {
            // Drops any earlier record for this driver and round before adding the new one.
            state.Results.RemoveAll(r => r.DriverId == driverId && r.Round == round);
            state.Results.Add(new ChicagoRunRecord
            {
                DriverId = driverId,
                Round = round,
                Win = win,
                RedLight = result.RedLight,
                Breakout = result.Breakout,
                Et = result.ET,
                DialIn = result.DialIn,
                Bye = false,
            });
        }

        /// <summary>
        /// Static and state-based so BuildSummaryFor can convert a class's state without touching
        /// the live one.
        /// </summary>
        private static List<CsDriver> FieldOf(ChicagoState state)
            => state.Field.Select(f => new CsDriver(f.Id, f.Name, f.CarNumber,
                f.QualRt, f.QualBreakout, f.QualNoShow, f.EntryOrder)).ToList();

        private static List<CsRunResult> ResultsOf(ChicagoState state)
            => state.Results.Select(r => new CsRunResult(r.DriverId, r.Round,
                r.Win, r.RedLight, r.Breakout, r.Et, r.DialIn, r.Bye)).ToList();

        private List<CsDriver> EngineField() => FieldOf(_state);

        private List<CsRunResult> EngineResults() => ResultsOf(_state);

        /// <summary>Results of the regular rounds only (the final left out), used for ranking/finalists.</summary>
        private List<CsRunResult> RegularResults()
            => EngineResults().Where(r => r.Round <= Rounds).ToList();

        private static ChicagoStandingRow ToRow(CsStanding s, string champion)
            => new()
            {
                Rank = s.Rank,
                Name = s.Name,
                CarNumber = s.CarNumber,
                Wins = s.Wins,
                RoundsRun = s.RoundsRun,
                BestDialGap = s.BestDialGap,
                Finalist = s.Finalist,
                IsChampion = !string.IsNullOrEmpty(champion) && NameEq(s.Name, champion),
            };

        /// <summary>
        /// A class's run state + current standings, read-only from the DB (no selection
        /// mutation) — backs the end-of-night combined summary sheet, so a completed
        /// Chicago Shootout is show-visible without picking the class in this tab.
        /// </summary>
        public ChicagoSummary BuildSummaryFor(string className)
        {
            var cls = _database?.GetClasses()
                .FirstOrDefault(c => string.Equals(c.Name, className, System.StringComparison.OrdinalIgnoreCase));
            if (_database == null || cls == null)
                return new ChicagoSummary(className, 0, 0, string.Empty, Array.Empty<ChicagoStandingRow>());

            var state = LoadStateFor(cls.Id);
            // This uses the same fallback of 3 as ResolveClass, so the summary and the tab agree
            // on the final's round number.
            var rounds = cls.ChicagoRounds > 0 ? cls.ChicagoRounds : 3;
            var field = FieldOf(state);
            // As on the live board, final-round records are left out of the ranking.
            var results = ResultsOf(state).Where(r => r.Round <= rounds).ToList();
            var standings = ChicagoShootout.Rank(field, results, rounds);

            var champ = state.Matches
                .FirstOrDefault(m => m.Round == rounds + 1 && m.IsDecided);
            var champion = champ?.Winner ?? string.Empty;

            // Computed exactly as BuildLiveView does, capped at the final. With no matches the
            // reported round is 1.
            var current = Math.Min(NextRound(state), rounds + 1);

            var rows = standings.Select(s => ToRow(s, champion)).ToList();
            return new ChicagoSummary(className, rounds, current, champion, rows);
        }

        /// <summary>Rebuild the per-round board and the run standings from logged state.</summary>
        private void BuildLiveView()
        {
            Pairings.Clear();
            Standings.Clear();

            if (_state.Field.Count == 0)
            {
                CurrentRound = 0;
                ChampionName = string.Empty;
                RefreshAvailableDrivers();
                StatusMessage = AvailableDrivers.Count > 0
                    ? $"{SelectedClassName}: {AvailableDrivers.Count} driver(s) available — Add them or click Start Shootout."
                    : $"{SelectedClassName}: no registered drivers in this class — add them in Driver Reg (Alt+R).";
                return;
            }

            // Current round = the next round to pair, capped at the final (Rounds + 1).
            // Example: with Rounds = 3 and round 3 fully decided, the round is held at 4, the final.
            CurrentRound = Math.Min(NextRound(_state), Rounds + 1);

            // The board shows the lowest round that still has an undecided match. Once all are
            // decided it shows the highest round; with no matches it shows round 0, which is
            // empty. Example: round 1 all decided and round 2 with one open match gives round 2.
            var activeRound = _state.Matches.Where(m => !m.IsDecided).Select(m => m.Round).DefaultIfEmpty(
                _state.Matches.Select(m => m.Round).DefaultIfEmpty(0).Max()).Min();
            foreach (var m in _state.Matches.Where(m => m.Round == activeRound))
                Pairings.Add(m);

            // The final is kept out of the standings, so a final win does not change rank. The
            // champion is marked separately.
            var standings = ChicagoShootout.Rank(EngineField(), RegularResults(), Rounds);
            var champ = _state.Matches.FirstOrDefault(m => m.Round == Rounds + 1 && m.IsDecided);
            ChampionName = champ?.Winner ?? string.Empty;
            foreach (var s in standings)
                Standings.Add(ToRow(s, ChampionName));

            RefreshAvailableDrivers();
            var where = CurrentRound > Rounds ? "FINAL" : $"Round {CurrentRound} of {Rounds}";
            StatusMessage = string.IsNullOrEmpty(ChampionName)
                ? $"{SelectedClassName} (Chicago Shootout): {where} — {_state.Field.Count} drivers."
                : $"{SelectedClassName} (Chicago Shootout): complete — champion is {ChampionName}.";
        }

        /// <summary>All active registered drivers in the class not already in the field —
        /// the picker's menu. No breakout filter.</summary>
        private void RefreshAvailableDrivers()
        {
            AvailableDrivers.Clear();
            if (_database == null || string.IsNullOrEmpty(SelectedClassName)) return;
            // Names already in the field are compared case-insensitively when the picker menu is
            // built.
            var inField = _state.Field.Select(f => f.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var eligible = DatabaseModelMapper.LoadDrivers(_database)
                .Where(d => NameEq(d.ClassName, SelectedClassName) && d.IsActive && !inField.Contains(d.Name))
                .OrderBy(d => d.Name);
            foreach (var d in eligible)
                AvailableDrivers.Add(d);
        }

        /// <summary>
        /// Populates the round picker: the live round first, then every logged past
        /// round ascending (Round 1, Round 2, …, one past Rounds = the Final).
        /// Restores the operator's selection if it's still valid.
        /// </summary>
        private void RefreshRoundOptions()
        {
            var prior = SelectedRoundOption;
            RoundOptions.Clear();
            RoundOptions.Add(CurrentRoundOption);
            foreach (var r in _state.RoundNumbers)
                RoundOptions.Add(r > Rounds ? "Final" : $"Round {r}");

            // Set through the backing field so RenderRoundView runs once, below, rather than again
            // from the setter.
            _selectedRoundOption = RoundOptions.Contains(prior) ? prior : CurrentRoundOption;
            OnPropertyChanged(nameof(SelectedRoundOption));
            RenderRoundView();
        }

        /// <summary>
        /// Fills <see cref="ViewRoundMatches"/> for a past round and flips the two
        /// board columns into a single history list (or back, for the live round).
        /// </summary>
        private void RenderRoundView()
        {
            ViewRoundMatches.Clear();
            var option = SelectedRoundOption ?? CurrentRoundOption;
            // Any option other than the live one is treated as a past round.
            var viewingHistory = !string.Equals(option, CurrentRoundOption, StringComparison.OrdinalIgnoreCase);
            _isViewingHistory = viewingHistory;

            if (viewingHistory)
            {
                int roundNum;
                var isFinal = string.Equals(option, "Final", StringComparison.OrdinalIgnoreCase);
                if (isFinal)
                    roundNum = Rounds + 1;
                else if (!int.TryParse(option.Replace("Round", "").Trim(), out roundNum))
                    roundNum = 0;
                foreach (var m in _state.Matches.Where(m => m.Round == roundNum))
                    ViewRoundMatches.Add(m);
            }

            OnPropertyChanged(nameof(LiveColumnsVisibility));
            OnPropertyChanged(nameof(HistoryVisibility));
        }

        /// <summary>
        /// Visible while the live round is on display — shows the two-column bracket
        /// board (mirrors <see cref="NoClassesHintVisibility"/>'s empty-state toggle).
        /// </summary>
        public Visibility LiveColumnsVisibility
            => _isViewingHistory ? Visibility.Collapsed : Visibility.Visible;

        /// <summary>
        /// Visible while a past round is on display — shows the single read-only
        /// history table <see cref="LiveColumnsVisibility"/>'s two columns yield to.
        /// </summary>
        public Visibility HistoryVisibility
            => _isViewingHistory ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>The round picker's current value — the live round or a past round.</summary>
        public string SelectedRoundOption
        {
            get => _selectedRoundOption;
            set
            {
                if (SetProperty(ref _selectedRoundOption, value))
                    RenderRoundView();
            }
        }

        // Case-insensitive name match that ignores stored padding.
        private static bool NameEq(string? a, string? b)
            => string.Equals(a?.Trim(), b?.Trim(), StringComparison.OrdinalIgnoreCase);
    }
}
