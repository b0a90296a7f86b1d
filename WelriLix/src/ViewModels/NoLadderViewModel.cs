using System.Collections.ObjectModel;
using System.Windows.Input;
using WelriLix.Data;
using WelriLix.Helpers;
using WelriLix.Models;
using WelriLix.Services;

namespace WelriLix.ViewModels;

/// <summary>
/// ViewModel for the No-Ladder Elimination panel. The field is seeded once
/// per class into an F.dat file (Wins/Losses/Round/Active per driver);
/// rounds are loaded a batch of pairings at a time into Staging's queue and
/// graded at the finish line, with History capturing each result and the
/// standings at the start of every round.
///
/// A win bumps Wins + Round; a loss bumps Losses, and Round too while the
/// driver stays alive. When a driver's losses (less buy-backs) reach the
/// class loss limit, the driver is eliminated. Buy-back restores an
/// eliminated driver to the current round.
/// </summary>
public class NoLadderViewModel : ViewModelBase
{
    private FileService? _fileService;
    private IDataService? _database;
    private int _currentRound;
    private string _selectedClassName = string.Empty;
    private string _elimFile = string.Empty;
    private int _maxLossesCode; // 0..5 — the class's MaxLosses code
    private string _statusMessage = string.Empty;
    private List<NoLadderEntry> _allEntries = new();
    private NoLadderHistory _history = new();
    public IDataService? Database { get => _database; set => _database = value; }
    public StagingViewModel? Staging { get; set; }
    public RaceControlViewModel? RaceControl { get; set; }

    public ObservableCollection<RaceClass> Classes { get; } = new();
    public ObservableCollection<Driver> AvailableDrivers { get; } = new();
    public ObservableCollection<NoLadderEntry> NotYetRun { get; } = new();
    public ObservableCollection<NoLadderEntry> Advanced { get; } = new();
    public ObservableCollection<NoLadderEntry> Eliminated { get; } = new();

    // ----- History / round-by-round -------------

    public ObservableCollection<string> RoundOptions { get; } = new();
    public ObservableCollection<NoLadderMatch> ViewRoundMatches { get; } = new();
    public ObservableCollection<NoLadderStanding> ViewRoundStandings { get; } = new();

    private string _selectedRoundOption = CurrentRoundOption;
    public const string CurrentRoundOption = "Current";

    /// <summary>
    /// The round dropdown's selection. "Current" is the live, interactive
    /// columns; picking a numbered round swaps the middle to that round's
    /// read-only view.
    /// </summary>
    public string SelectedRoundOption
    {
        get => _selectedRoundOption;
        set { if (SetProperty(ref _selectedRoundOption, value)) RenderRoundView(); }
    }

    private bool _isViewingHistory;
    public System.Windows.Visibility LiveColumnsVisibility => _isViewingHistory ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
    public System.Windows.Visibility HistoryVisibility => _isViewingHistory ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;

    public string SelectedClassName
    {
        get => _selectedClassName;
        set => SetProperty(ref _selectedClassName, value);
    }

    private RaceClass? _selectedClass;
    public RaceClass? SelectedClass
    {
        get => _selectedClass;
        set { if (SetProperty(ref _selectedClass, value) && value != null) OnSelectClass(value); }
    }

    public int CurrentRound
    {
        get => _currentRound;
        set => SetProperty(ref _currentRound, value);
    }

    public string StatusMessage
    {
        get => _statusMessage;
        set => SetProperty(ref _statusMessage, value);
    }

    /// <summary>
    /// Player-friendly loss-format label for the header ("Single
    /// Elimination", "Best 2 of 3" ...) so the class policy is readable
    /// at a glance.
    /// </summary>
    public string MaxLossesDisplay => FormatLossFormat(_maxLossesCode);

    /// <summary>
    /// True only for Double, Triple and Quad; the best-of codes have a loss limit of 1.
    /// </summary>
    public bool IsMultiLoss => LossLimit(_maxLossesCode) > 1;

    /// <summary>
    /// Buy-Back is shown only for the formats where a driver survives more
    /// than one loss.
    /// </summary>
    public System.Windows.Visibility BuybackVisible => IsMultiLoss ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;

    public NoLadderEntry? SelectedEliminated
    {
        get => _selectedEliminated;
        set => SetProperty(ref _selectedEliminated, value);
    }

    private NoLadderEntry? _selectedEliminated;

    public ICommand SelectClassCommand { get; private set; } = null!;
    public ICommand RefreshCommand { get; private set; } = null!;
    public ICommand StartCommand { get; private set; } = null!;
    public ICommand LoadRoundCommand { get; private set; } = null!;
    public ICommand BuyBackCommand { get; private set; } = null!;
    public ICommand AddDriverCommand { get; private set; } = null!;
    public void Initialize(FileService fileService)
    {
        _fileService = fileService;

        SelectClassCommand = new WelriLix.Helpers.RelayCommand(OnSelectClass);
        RefreshCommand = new WelriLix.Helpers.RelayCommand(_ => LoadEliminations());
        StartCommand = new WelriLix.Helpers.RelayCommand(OnStartEliminations, () => !string.IsNullOrEmpty(SelectedClassName));
        LoadRoundCommand = new WelriLix.Helpers.RelayCommand(OnLoadRound,
            () => !string.IsNullOrEmpty(SelectedClassName) && Staging != null);
        BuyBackCommand = new WelriLix.Helpers.RelayCommand(OnBuyBack, () => SelectedEliminated != null);
        AddDriverCommand = new WelriLix.Helpers.RelayCommand(OnAddDriver);
    }

    public void LoadClasses()
    {
        Classes.Clear();
        if (_database == null) return;

        foreach (var rc in DatabaseModelMapper.LoadClasses(_database))
            Classes.Add(rc);
    }

    private void OnSelectClass(object? param)
    {
        // The command may pass either a RaceClass or a class name; a name is matched ignoring case
        // against the loaded Classes.
        var rc = param as RaceClass
                 ?? (param is string name
                     ? Classes.FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase))
                     : null);
        if (rc == null) return;

        SelectedClassName = rc.Name;
        _maxLossesCode = MaxLossesCodeFor(rc);
        // These properties all derive from the _maxLossesCode field, which has no setter to raise
        // change notifications.
        OnPropertyChanged(nameof(MaxLossesDisplay));
        OnPropertyChanged(nameof(IsMultiLoss));
        OnPropertyChanged(nameof(BuybackVisible));
        LoadEliminations();
    }

    /// <summary>
    /// Elimination file name for a class. Prefers the file base named in the
    /// class's file xref ({fileBase}F.dat); falls back to the class Id (or the
    /// sanitized class name) for a class with no xref entry.
    /// </summary>
    internal string ResolveElimFile(string className)
    {
        if (_fileService != null)
        {
            var xref = _fileService.LoadFileXref()
                .FirstOrDefault(x => string.Equals(x.ClassName, className, StringComparison.OrdinalIgnoreCase));
            if (xref != null && !string.IsNullOrWhiteSpace(xref.FileBase))
                return xref.FileBase + "F.dat";
        }
        var classEntity = _database?.GetClasses().FirstOrDefault(c =>
            string.Equals(c.Name, className, StringComparison.OrdinalIgnoreCase));
        // Without an xref, the class's database Id names the file (Id 7 gives "nl_7F.dat"). The
        // name is used only when the class isn't in the database, stripped to letters and digits
        // ("Super Pro" gives "nl_SuperProF.dat").
        string idPart = classEntity != null ? classEntity.Id.ToString() : Sanitize(className);
        return $"nl_{idPart}F.dat";
    }

    private static string Sanitize(string s)
        => new string(s.Where(char.IsLetterOrDigit).ToArray());

    // -----------------------------------------------------------------------
    // Class selection & loading
    // -----------------------------------------------------------------------

    /// <summary>
    /// (Re)load the class we're operating on. Does NOT seed the field —
    /// that's an explicit click (Start Eliminations), so entering a class
    /// is always inert until the operator acts.
    /// </summary>
    private void LoadEliminations()
    {
        if (_fileService == null || string.IsNullOrEmpty(SelectedClassName)) return;

        _elimFile = ResolveElimFile(SelectedClassName);
        bool exists = File.Exists(Path.Combine(_fileService.DataDirectory, _elimFile));

        if (!exists)
        {
            _allEntries = new List<NoLadderEntry>();
            _history = new NoLadderHistory();
            RefreshRoundOptions();
            ClearColumns();
            RefreshAvailableDrivers();
            StatusMessage = AvailableDrivers.Count > 0
                ? $"{SelectedClassName} ({MaxLossesDisplay}): {AvailableDrivers.Count} driver(s) available — Add them or click Start Eliminations."
                : $"{SelectedClassName}: no registered drivers in this class — add them in Driver Reg (Alt+R).";
            return;
        }

        _allEntries = _fileService.LoadNoLadderEntries(_elimFile);
        _history = LoadHistory(_elimFile);
        RefreshRoundOptions();
        BuildColumns();
    }

    /// <summary>
    /// Active registered drivers of the current class who haven't been added
    /// to the elimination yet — drivers often trickle in after Start, and the
    /// operator shouldn't have to reseed (which would wipe the rounds) to fit
    /// someone in.
    /// </summary>
    private void RefreshAvailableDrivers()
    {
        AvailableDrivers.Clear();
        if (_database == null || string.IsNullOrEmpty(SelectedClassName)) return;
        // Matched ignoring case, so a driver already in the field under different casing is not
        // offered again.
        var inField = _allEntries.Select(e => e.DriverName).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var d in DatabaseModelMapper.LoadDrivers(_database)
            .Where(d => string.Equals(d.ClassName, SelectedClassName, StringComparison.OrdinalIgnoreCase)
                        && d.IsActive && !inField.Contains(d.Name))
            .OrderBy(d => d.Name))
        {
            AvailableDrivers.Add(d);
        }
    }

    private void OnAddDriver(object? param)
    {
        if (_fileService == null || string.IsNullOrEmpty(SelectedClassName)) return;
        if (param is not Driver d || string.IsNullOrWhiteSpace(d.Name)) return;
        if (_allEntries.Any(e => NameEq(e.DriverName, d.Name))) return;
        if (string.IsNullOrEmpty(_elimFile)) _elimFile = ResolveElimFile(SelectedClassName);
        // Join the bracket at whatever round it's currently on — pairing
        // filters by driver Round, so matching the field minimum makes the
        // newcomer eligible for the next batch instead of stranding them.
        int joinRound = _allEntries.Where(e => e.IsActive).Select(e => e.Round).DefaultIfEmpty(0).Min();
        _allEntries.Add(new NoLadderEntry { DriverName = d.Name, IsActive = true, Round = joinRound, Losses = 0, Wins = 0, Buybacks = 0 });
        _fileService.SaveNoLadderEntries(_elimFile, _allEntries);
        BuildColumns();
        StatusMessage = $"Added {d.Name} to {SelectedClassName} eliminations";
    }

    /// <summary>
    /// Seed (or restart) the elimination field for the current class from its
    /// registered active drivers.
    /// </summary>
    private void OnStartEliminations()
    {
        if (_fileService == null || string.IsNullOrEmpty(SelectedClassName)) return;

        // Without a database the list is empty, and the count check below refuses to start.
        var drivers = (_database == null ? new List<Driver>() : DatabaseModelMapper.LoadDrivers(_database))
            .Where(d => string.Equals(d.ClassName, SelectedClassName, StringComparison.OrdinalIgnoreCase) && d.IsActive)
            .ToList();

        if (drivers.Count < 2)
        {
            StatusMessage = $"{SelectedClassName}: need at least 2 active drivers to start ({drivers.Count} found)";
            return;
        }

        _elimFile = ResolveElimFile(SelectedClassName);

        // Restart guard: Start re-seeds all-zero, so a stray click mid-event
        // would silently erase every pass and W/L entered so far.
        if (_allEntries.Count > 0)
        {
            // Defaults to No, so pressing Enter keeps the field.
            var restart = System.Windows.MessageBox.Show(
                $"Restart eliminations for '{SelectedClassName}'? This clears the current field " +
                $"({_allEntries.Count} driver(s)) and their wins/losses.",
                "Restart eliminations?", System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Warning, System.Windows.MessageBoxResult.No);
            if (restart != System.Windows.MessageBoxResult.Yes)
            {
                StatusMessage = "Start canceled — field preserved";
                return;
            }
        }

        // The reseed uses only registered active drivers, all at Round 0; drivers who exist only
        // in the old field are dropped.
        _allEntries = drivers.Select(d => new NoLadderEntry
        {
            DriverName = d.Name,
            IsActive = true,
            Round = 0,
            Losses = 0,
            Wins = 0,
            Buybacks = 0,
        }).ToList();

        _fileService.SaveNoLadderEntries(_elimFile, _allEntries);
        // History is reset and saved at once so rounds from the previous run no longer show in the
        // dropdown.
        _history = new NoLadderHistory();
        SaveHistory(_elimFile, _history);
        RefreshRoundOptions();
        BuildColumns();
        StatusMessage = $"Started {MaxLossesDisplay} for {SelectedClassName} — {_allEntries.Count} drivers seeded";
    }

    /// <summary>
    /// Pair up the lowest active round of drivers and push them to Staging's
    /// queue. Once those finish (wins/losses advance their Round), the next
    /// LoadRound naturally picks the drivers still needing to run.
    /// </summary>
    private void OnLoadRound()
    {
        if (Staging == null || _fileService == null || string.IsNullOrEmpty(SelectedClassName)) return;

        if (_allEntries.Count == 0)
        {
            StatusMessage = "No field seeded — click Start Eliminations first";
            return;
        }

        // Entry Round counts rounds already run, so the round being loaded is one past the lowest
        // active Round. A fresh field at Round 0 loads round 1, and with no active drivers this is
        // also 1.
        int roundNum = _allEntries.Where(e => e.IsActive).Select(e => e.Round).DefaultIfEmpty(0).Min() + 1;
        // The snapshot is taken before pairing, so a bye's Wins++ in BuildCurrentRoundPairings is
        // not counted in the standings the round started with.
        RecordSnapshot(roundNum);
        var pairings = BuildCurrentRoundPairings(roundNum, out bool mutated);
        // History is saved every time, because the snapshot and any new match rows change it even
        // when no bye touched the entries.
        if (mutated) _fileService.SaveNoLadderEntries(_elimFile, _allEntries);
        SaveHistory(_elimFile, _history);
        RefreshRoundOptions();

        if (pairings.Count == 0)
        {
            BuildColumns();
            StatusMessage = $"{SelectedClassName}: no pairings to load (round complete or 1 driver left)";
            return;
        }

        int loaded = Staging.LoadNoLadderToQueue(SelectedClassName, pairings);
        Staging.NotifyNextUp();

        // A load that queued at least one pairing means an elimination
        // round just became live — prepare Race Control for it. Skipped on
        // a no-op (nothing queued).
        if (loaded > 0)
            RaceControl?.PrepareForEliminations(SelectedClassName);

        BuildColumns();
        StatusMessage = $"Loaded round {roundNum} for {SelectedClassName} — {loaded} pairing(s) to queue";
    }

    /// <summary>
    /// Pairs for one round from the CURRENT entries: the active drivers at the
    /// lowest round. With an odd pool the last driver takes a bye — credited
    /// a win and advanced, and recorded in History as a decided match rather
    /// than queued.
    ///
    /// mutated reports whether entries were changed (by a bye); the caller
    /// then saves the file so the bye's Wins++/Round++ don't live in memory
    /// only.
    /// </summary>
    private List<(string Left, string? Right)> BuildCurrentRoundPairings(int roundNum, out bool mutated)
    {
        mutated = false;
        var pairings = new List<(string Left, string? Right)>();
        var pending = _allEntries.Where(e => e.IsActive).ToList();
        // With fewer than two active drivers, or fewer than two at the lowest round, nothing is
        // paired and History's match rows are left as they are.
        if (pending.Count < 2) return pairings;

        int minRound = pending.Min(e => e.Round);
        var pool = pending.Where(e => e.Round == minRound).ToList();
        if (pool.Count < 2) return pairings;

        // Replace any earlier attempt at THIS round — operator may re-stage
        // without creating duplicate history rows.
        _history.Matches.RemoveAll(m => m.Round == roundNum && !m.IsDecided);

        if (pool.Count % 2 == 1)
        {
            // The pool keeps _allEntries order (seed order, then drivers added later), so with an
            // odd pool the driver listed last at that round gets the bye. Example: 5 drivers at
            // Round 0 give one bye and 2 pairings.
            var bye = pool[^1];   // last driver in the pool takes the bye
            pool.RemoveAt(pool.Count - 1);
            bye.Wins++;
            bye.Round++;
            mutated = true;
            _history.Matches.Add(new NoLadderMatch { Round = roundNum, Left = bye.DriverName, Winner = bye.DriverName });
        }

        // After a bye the pool is even, so each remaining driver is paired with the next one in
        // list order.
        for (int i = 0; i + 1 < pool.Count; i += 2)
        {
            pairings.Add((pool[i].DriverName, pool[i + 1].DriverName));
            _history.Matches.Add(new NoLadderMatch { Round = roundNum, Left = pool[i].DriverName, Right = pool[i + 1].DriverName });
        }
        return pairings;
    }

    /// <summary>
    /// Apply a completed elimination result: bump the winner's Wins+Round and
    /// the loser's Losses (and Round if still alive). A loser whose losses,
    /// less buy-backs, reach the class loss limit is marked inactive. The
    /// result fills in the most recent undecided, non-bye History row for the
    /// pair, or adds one if none exists.
    /// </summary>
    public bool ApplyResult(string className, string winnerName, string loserName,
        decimal? winnerEt = null, decimal? loserEt = null)
    {
        if (_fileService == null) return false;
        if (string.IsNullOrWhiteSpace(className) || string.IsNullOrWhiteSpace(winnerName) || string.IsNullOrWhiteSpace(loserName))
            return false;
        // A driver cannot beat themself; names are compared trimmed and ignoring case.
        if (NameEq(winnerName, loserName)) return false;

        var targetFile = ResolveElimFile(className);
        // No file means the class was never started; the result is rejected and nothing is
        // recorded.
        if (!File.Exists(Path.Combine(_fileService.DataDirectory, targetFile))) return false;

        // Entries are read from the class's file rather than _allEntries because a result may
        // arrive for a class other than the selected one. The in-memory field is replaced below
        // only when it is the selected class.
        var entries = _fileService.LoadNoLadderEntries(targetFile);
        if (entries.Count == 0) return false;

        var w = entries.FirstOrDefault(e => NameEq(e.DriverName, winnerName));
        var l = entries.FirstOrDefault(e => NameEq(e.DriverName, loserName));
        if (w == null || l == null) return false;

        // Looks up the loss format by class name, since the result may be for a class that isn't
        // selected. An unknown class or unparsable setting counts as code 0, Single.
        int maxLosses = MaxLossesCodeFor(className);

        w.Wins++;
        w.Round++;

        l.Losses++;
        // Buy-backs offset losses, so each buy-back lets a driver take one more loss. Example:
        // Double Elim (code 3, limit 2) with 2 losses and 1 buy-back gives 2 - 1 = 1, below 2, so
        // the driver stays in and runs again. A third loss gives 3 - 1 = 2, which eliminates them.
        bool eliminated = (l.Losses - l.Buybacks) >= LossLimit(maxLosses);
        if (eliminated)
            l.IsActive = false;
        else
            l.Round++;

        _fileService.SaveNoLadderEntries(targetFile, entries);
        // w.Round has already been incremented. When the winner started at the field minimum, it
        // equals the loaded round number: Round 0 before round 1 becomes 1. It is only used when
        // no open History row exists for the pair.
        RecordMatchResult(targetFile, w.Round, winnerName, loserName, winnerEt, loserEt);

        if (NameEq(className, SelectedClassName))
        {
            _allEntries = entries;
            _elimFile = targetFile;
            _history = LoadHistory(targetFile);
            RefreshRoundOptions();
            BuildColumns();
        }
        return true;
    }

    // ----- History persistence (keyed to the class elim file) -------------

    private string HistoryKey(string elimFile) => "noladder.hist." + elimFile;

    /// <summary>
    /// History lives in the config store, keyed by the elim file name (e.g.
    /// "noladder.hist.nl_7F.dat"), so it follows whichever file the class resolves to.
    /// </summary>
    private NoLadderHistory LoadHistory(string elimFile)
        => NoLadderHistory.FromJson(_database?.GetConfig(HistoryKey(elimFile), ""));

    private void SaveHistory(string elimFile, NoLadderHistory history)
        => _database?.SetConfig(HistoryKey(elimFile), history.ToJson(), "");

    /// <summary>
    /// Capture the field standings BEFORE round roundNum's results come in, so
    /// History's round view shows how each driver started that round. Any
    /// earlier snapshot for the same round is replaced.
    /// </summary>
    private void RecordSnapshot(int roundNum)
    {
        _history.Snapshots.RemoveAll(s => s.Round == roundNum);
        _history.Snapshots.Add(new NoLadderRoundSnapshot
        {
            Round = roundNum,
            Field = _allEntries.Select(e => new NoLadderStanding
            {
                DriverName = e.DriverName,
                Wins = e.Wins,
                Losses = e.Losses,
                Buybacks = e.Buybacks,
                Active = e.IsActive,
            }).ToList(),
        });
    }

    /// <summary>
    /// Record the winner and elapsed times on the match row for this driver
    /// pair — called from ApplyResult, alongside the Wins/Losses bumps.
    /// </summary>
    private void RecordMatchResult(string elimFile, int roundNum, string winnerName, string loserName,
        decimal? winnerEt, decimal? loserEt)
    {
        // When the file is the selected class's, the in-memory history is updated so it stays in
        // step with what is saved. Other classes are loaded from the config store.
        var history = NameEq(elimFile, _elimFile) ? _history : LoadHistory(elimFile);
        // Matches the pair in either lane order and skips decided rows and byes. If the pair has
        // open rows in several rounds, the highest round is filled.
        var match = history.Matches
            .Where(m => !m.IsDecided && !m.IsBye &&
                        ((NameEq(m.Left, winnerName) && NameEq(m.Right, loserName)) ||
                         (NameEq(m.Left, loserName) && NameEq(m.Right, winnerName))))
            .OrderByDescending(m => m.Round)
            .FirstOrDefault();
        if (match == null)
        {
            match = new NoLadderMatch { Round = roundNum, Left = winnerName, Right = loserName };
            history.Matches.Add(match);
        }
        match.Winner = winnerName;
        // ETs follow the row's lanes, not the result: a row with the loser on the left gets the
        // loser's ET in LeftEt.
        if (NameEq(match.Left, winnerName)) { match.LeftEt = winnerEt; match.RightEt = loserEt; }
        else { match.LeftEt = loserEt; match.RightEt = winnerEt; }
        SaveHistory(elimFile, history);
    }

    /// <summary>Rebuild the round dropdown from history, keeping the selection.</summary>
    private void RefreshRoundOptions()
    {
        var keep = SelectedRoundOption;
        RoundOptions.Clear();
        RoundOptions.Add(CurrentRoundOption);
        foreach (int r in _history.RoundNumbers)
            RoundOptions.Add($"Round {r}");
        // Sets the backing field directly so the setter's RenderRoundView does not run
        // mid-rebuild; the notification and a single render follow. A selected round that no
        // longer exists in history falls back to Current.
        _selectedRoundOption = RoundOptions.Contains(keep) ? keep : CurrentRoundOption;
        OnPropertyChanged(nameof(SelectedRoundOption));
        RenderRoundView();
    }

    /// <summary>
    /// Repaint the view-only round panel for the current dropdown selection —
    /// that round's matches and the standings snapshot taken when the round
    /// was loaded.
    /// </summary>
    private void RenderRoundView()
    {
        ViewRoundMatches.Clear();
        ViewRoundStandings.Clear();

        string sel = SelectedRoundOption ?? CurrentRoundOption;
        int roundNum = 0;
        // Parses option text such as "Round 3" to 3. Anything that doesn't yield a positive number
        // is treated as the live view.
        bool viewing = !string.Equals(sel, CurrentRoundOption, StringComparison.OrdinalIgnoreCase)
            && int.TryParse(sel.Replace("Round", "").Trim(), out roundNum)
            && roundNum > 0;

        _isViewingHistory = viewing;

        if (viewing)
        {
            foreach (var m in _history.Matches.Where(m => m.Round == roundNum))
                ViewRoundMatches.Add(m);

            var snap = _history.Snapshots.FirstOrDefault(s => s.Round == roundNum);
            if (snap != null)
            {
                // Standings: most wins first, with ties broken by fewest losses.
                var standings = snap.Field
                    .OrderByDescending(s => s.Wins)
                    .ThenBy(s => s.Losses);
                foreach (var s in standings) ViewRoundStandings.Add(s);
            }
        }

        OnPropertyChanged(nameof(LiveColumnsVisibility));
        OnPropertyChanged(nameof(HistoryVisibility));
    }

    // -----------------------------------------------------------------------
    // Round columns (Not Yet Run / Advanced / Eliminated)
    // -----------------------------------------------------------------------

    private void BuildColumns()
    {
        NotYetRun.Clear();
        Advanced.Clear();
        Eliminated.Clear();

        if (_allEntries.Count == 0)
        {
            CurrentRound = 0;
            StatusMessage = "No drivers in elimination";
            return;
        }

        var active = _allEntries.Where(e => e.IsActive).ToList();
        // Round here counts rounds run, so the displayed CurrentRound is one more than the lowest
        // active Round. An empty active set shows round 1.
        int current = active.Count > 0 ? active.Min(e => e.Round) : 0;
        CurrentRound = current + 1;

        // Bucket into the three columns. A driver at the current round is
        // "Not Yet Run"; a driver whose Round has advanced past current is
        // "Advanced"; inactive is "Eliminated".
        foreach (var e in _allEntries)
        {
            // Active drivers with Round above the minimum have already run the current round; a
            // driver who took a bye lands here too.
            if (!e.IsActive) Eliminated.Add(e);
            else if (e.Round == current) NotYetRun.Add(e);
            else Advanced.Add(e);
        }

        RefreshAvailableDrivers();

        StatusMessage = $"{SelectedClassName} ({MaxLossesDisplay}): Round {CurrentRound} — {NotYetRun.Count} to run, {Advanced.Count} advanced, {Eliminated.Count} eliminated";
    }

    // -----------------------------------------------------------------------
    // Buy-back
    // -----------------------------------------------------------------------

    private void OnBuyBack()
    {
        if (SelectedEliminated == null || _fileService == null) return;

        var entry = _allEntries.FirstOrDefault(e => NameEq(e.DriverName, SelectedEliminated.DriverName));
        if (entry == null) return;

        // Rejoin at the current round: the lowest round among drivers still
        // active.
        int current = _allEntries.Where(e => e.IsActive).Select(e => e.Round).DefaultIfEmpty(0).Min();
        entry.IsActive = true;
        entry.Buybacks++;
        entry.Round = current;

        _fileService.SaveNoLadderEntries(_elimFile, _allEntries);
        BuildColumns();
        StatusMessage = $"Buy-back: {entry.DriverName} re-entered at round {current + 1}";
    }

    // -----------------------------------------------------------------------
    // Utilities
    // -----------------------------------------------------------------------

    private void ClearColumns()
    {
        NotYetRun.Clear();
        Advanced.Clear();
        Eliminated.Clear();
        CurrentRound = 0;
    }

    /// <summary>
    /// MaxLosses code from a class's MaxLosses setting:
    /// 0 Single, 1 Best 2 of 3, 2 Best 3 of 5, 3 Double, 4 Triple, 5 Quad.
    /// </summary>
    private int MaxLossesCodeFor(RaceClass rc) =>
        int.TryParse(rc.MaxLosses, out int code) ? code : 0;

    private int MaxLossesCodeFor(string className)
    {
        var cls = Classes.FirstOrDefault(c => string.Equals(c.Name, className, StringComparison.OrdinalIgnoreCase));
        if (cls != null) return MaxLossesCodeFor(cls);
        var classEntity = _database?.GetClasses().FirstOrDefault(c =>
            string.Equals(c.Name, className, StringComparison.OrdinalIgnoreCase));
        return classEntity != null && int.TryParse(classEntity.MaxLosses, out int code) ? code : 0;
    }

    /// <summary>Losses before a driver is eliminated: Double 2, Triple 3, Quad 4; Single and the best-of formats 1.</summary>
    private static int LossLimit(int maxLossesCode) => maxLossesCode switch
    {
        3 => 2, 4 => 3, 5 => 4, _ => 1,
    };

    /// <summary>Player-facing name for the MaxLosses code.</summary>
    private static string FormatLossFormat(int maxLossesCode) => maxLossesCode switch
    {
        1 => "Best 2 of 3",
        2 => "Best 3 of 5",
        3 => "Double Elim — out at 2 losses",
        4 => "Triple Elim — out at 3 losses",
        5 => "Quad Elim — out at 4 losses",
        _ => "Single Elimination",
    };

    /// <summary>
    /// Driver names are user-entered, so one may carry a trailing space and
    /// fail exact comparison against the name on the run card. Trim-compare,
    /// ignoring case.
    /// </summary>
    private static bool NameEq(string? a, string? b) =>
        string.Equals(a?.Trim(), b?.Trim(), StringComparison.OrdinalIgnoreCase);
}
