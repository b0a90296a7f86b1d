/*
 * Builds and runs single-elimination brackets for the selected race class. Drivers of that class
 * are loaded from the data service and split into seedable, not-qualified and bumped lists, then
 * placed into the first-round slots of linked BracketSlot trees. Each class keeps its own list of
 * BracketData: switching class stores the current list in ClassBrackets and restores the new
 * class's list. Switching bracket copies that bracket's slots into AllSlots, which the view
 * redraws whenever RenderVersion changes. Winners move up along each slot's NextSlot and its two
 * feeders, by hand, by bye auto-advance while seeding, or from a finished run through
 * TryAutoAdvanceWinner, and brackets are stored as JSON snapshots per active event and class.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using CalneRel;
using WelriLix.Data;
using WelriLix.Helpers;
using WelriLix.Models;
using WelriLix.Services;

namespace WelriLix.ViewModels
{
    /// <summary>
    /// Setters of SelectedClassName, SelectedBracketIndex and FieldLimit rebuild dependent lists as
    /// a side effect, so code that writes the backing field instead skips those rebuilds and must
    /// do them by hand.
    /// </summary>
    public class LadderViewModel : ViewModelBase
    {
        private FileService _fileService = null!;
        private IDataService? _database;
        private int _ladderSize = 0;
        private int _currentRound = 0;
        private string _selectedClassName = string.Empty;
        private string _statusMessage = string.Empty;
        private bool _isEditable = true;
        private int _selectedSeedModeIndex = 0;
        private int _renderVersion = 0;
        /// <summary>
        /// -1 means no bracket is selected; any other value is an index into Brackets.
        /// </summary>
        private int _selectedBracketIndex = -1;
        /// <summary>
        /// 0 means no field limit; otherwise it is the most drivers allowed into the field,
        /// counting drivers already placed in a bracket.
        /// </summary>
        private int _fieldLimit = 0;

        /// <summary>
        /// Keyed case-insensitively by class name and only written when the user leaves a class or
        /// SaveCurrentState runs, so the entry for the class on screen can lag behind Brackets.
        /// </summary>
        public Dictionary<string, ClassBracketState> ClassBrackets { get; } = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Setting the data service rebuilds the car-number lookup at once, and clears it when set
        /// to null.
        /// </summary>
        public IDataService? Database { get => _database; set { _database = value; RefreshCarNumberResolver(); } }

        /// <summary>
        /// Points the shared <see cref="BracketSlot"/> car-number resolver at the driver roster,
        /// mapping each driver name to its car number. Clears the resolver when no database is attached.
        /// </summary>
        private void RefreshCarNumberResolver()
        {
            if (_database == null)
            {
                BracketSlot.CarNumberResolver = null;
                return;
            }
            // Names are matched case-insensitively; blank names are skipped, and with duplicate
            // names the last driver read wins.
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (Driver d in DatabaseModelMapper.LoadDrivers(_database))
            {
                if (!string.IsNullOrWhiteSpace(d.Name))
                    map[d.Name] = d.Number ?? string.Empty;
            }
            // The lambda captures this map, so the resolver is a snapshot of the roster until the
            // next refresh, which LoadAvailableDrivers triggers each time; an unknown name
            // resolves to an empty string.
            BracketSlot.CarNumberResolver = name => map.GetValueOrDefault(name, string.Empty);
        }

        /// <summary>
        /// Must run before the view uses any command, since every command property is null until
        /// here. The can-execute predicates read current state: New and Add need a class, Remove
        /// needs a selected bracket, and Save, Load and Delete also need a database.
        /// </summary>
        public void Initialize(FileService fileService)
        {
            _fileService = fileService;
            LoadClassesCommand = new RelayCommand(_ => LoadClasses());
            SelectClassCommand = new RelayCommand(OnSelectClass);
            RefreshCommand = new RelayCommand(_ => RefreshBracket());
            AssignWinnerCommand = new RelayCommand(OnAssignWinner);
            ClearSlotCommand = new RelayCommand(OnClearSlot);
            AutoSeedCommand = new RelayCommand(_ => OnAutoSeed());
            NewBracketCommand = new RelayCommand(OnNewBracket, _ => !string.IsNullOrEmpty(SelectedClassName));
            AddBracketCommand = new RelayCommand(OnAddBracket, _ => !string.IsNullOrEmpty(SelectedClassName));
            RemoveBracketCommand = new RelayCommand(_ => OnRemoveBracket(), _ => SelectedBracketIndex >= 0 && Brackets.Count > 0);
            SaveBracketCommand = new RelayCommand(_ => OnSaveBracket(), _ => SelectedBracketIndex >= 0 && _database != null);
            LoadSavedBracketCommand = new RelayCommand(_ => OnLoadSavedBracket(), _ => SelectedSavedBracket != null && _database != null);
            DeleteSavedBracketCommand = new RelayCommand(_ => OnDeleteSavedBracket(), _ => SelectedSavedBracket != null && _database != null);
            RefreshSavedBracketsCommand = new RelayCommand(_ => RefreshSavedBrackets());
        }

        private string _newBracketName = string.Empty;
        public string NewBracketName
        {
            get => _newBracketName;
            // On a real change, asks WPF's CommandManager to re-run the can-execute checks.
            set { if (SetProperty(ref _newBracketName, value)) CommandManager.InvalidateRequerySuggested(); }
        }

        private SavedBracketChoice? _selectedSavedBracket;
        public SavedBracketChoice? SelectedSavedBracket
        {
            get => _selectedSavedBracket;
            // Load and Delete are enabled only while this is non-null, so a change triggers a
            // requery.
            set { if (SetProperty(ref _selectedSavedBracket, value)) CommandManager.InvalidateRequerySuggested(); }
        }

        public ObservableCollection<RaceClass> Classes { get; } = new();
        /// <summary>
        /// Holds the same BracketSlot objects as the selected bracket, so editing a slot here edits
        /// that bracket.
        /// </summary>
        public ObservableCollection<BracketSlot> AllSlots { get; } = new();
        public ObservableCollection<Driver> AvailableDrivers { get; } = new();
        /// <summary>
        /// Drivers with no qualifying ET at the active event, sorted by name; the field limit never
        /// cuts them.
        /// </summary>
        public ObservableCollection<Driver> NotQualifiedDrivers { get; } = new();
        /// <summary>
        /// Qualified drivers pushed past the field limit; auto-seeding leaves them out.
        /// </summary>
        public ObservableCollection<Driver> EliminatedDrivers { get; } = new();
        public ObservableCollection<BracketData> Brackets { get; } = new();
        public ObservableCollection<SavedBracketChoice> SavedBrackets { get; } = new();

        public string SelectedClassName
        {
            get => _selectedClassName;
            set
            {
                // Empty values are ignored, so this setter can't deselect a class.
                if (string.IsNullOrEmpty(value)) return;
                // Runs before the field changes so the outgoing brackets are stored under the old
                // class name; setting the same name again does only this save.
                SaveCurrentClassState();
                if (SetProperty(ref _selectedClassName, value))
                {
                    RestoreClassState();
                    LoadAvailableDrivers();
                    RefreshSavedBrackets();
                    // Counts both seedable lists; bumped drivers are not included.
                    int total = AvailableDrivers.Count + NotQualifiedDrivers.Count;
                    int bracketCount = Brackets.Count;
                    StatusMessage = bracketCount > 0
                        ? $"{SelectedClassName}: {total} unseeded drivers, {bracketCount} bracket(s)"
                        : $"{SelectedClassName}: {total} drivers available";
                }
            }
        }

        public int LadderSize { get => _ladderSize; set => SetProperty(ref _ladderSize, value); }
        public int CurrentRound { get => _currentRound; set => SetProperty(ref _currentRound, value); }
        public string StatusMessage { get => _statusMessage; set => SetProperty(ref _statusMessage, value); }
        public bool IsEditable { get => _isEditable; set => SetProperty(ref _isEditable, value); }
        public int SelectedSeedModeIndex { get => _selectedSeedModeIndex; set => SetProperty(ref _selectedSeedModeIndex, value); }
        /// <summary>
        /// Its value has no meaning beyond changing; it is bumped after slot edits so that anything
        /// bound to it repaints.
        /// </summary>
        public int RenderVersion { get => _renderVersion; set => SetProperty(ref _renderVersion, value); }

        public int SelectedBracketIndex
        {
            get => _selectedBracketIndex;
            set
            {
                // Only a real change switches the view; code that must re-show the same index
                // writes _selectedBracketIndex and calls SwitchToBracket itself.
                if (SetProperty(ref _selectedBracketIndex, value))
                    SwitchToBracket(value);
            }
        }

        public int FieldLimit
        {
            get => _fieldLimit;
            // A new limit re-splits the driver lists at once and reports how many drivers were
            // bumped.
            set { if (SetProperty(ref _fieldLimit, value)) ApplyFieldLimit(); }
        }
        /// <summary>
        /// 0 stands for no limit, matching the _fieldLimit &gt; 0 checks in LoadAvailableDrivers
        /// and ApplyFieldLimit.
        /// </summary>
        public static int[] FieldLimitOptions => new[] { 0, 4, 8, 16, 32, 64 };

        public ICommand LoadClassesCommand { get; private set; } = null!;
        public ICommand SelectClassCommand { get; private set; } = null!;
        public ICommand RefreshCommand { get; private set; } = null!;
        public ICommand AssignWinnerCommand { get; private set; } = null!;
        public ICommand ClearSlotCommand { get; private set; } = null!;
        public ICommand AutoSeedCommand { get; private set; } = null!;
        public ICommand NewBracketCommand { get; private set; } = null!;
        public ICommand AddBracketCommand { get; private set; } = null!;
        public ICommand RemoveBracketCommand { get; private set; } = null!;
        public ICommand SaveBracketCommand { get; private set; } = null!;
        public ICommand LoadSavedBracketCommand { get; private set; } = null!;
        public ICommand DeleteSavedBracketCommand { get; private set; } = null!;
        public ICommand RefreshSavedBracketsCommand { get; private set; } = null!;

        public static int[] BracketSizeOptions => new[] { 2, 4, 8, 16, 32, 64 };

        /// <summary>
        /// The order matches the switch in OrderDriversForSeeding and the index-2 check for closest
        /// pairs; the seed status message indexes this array directly, so SelectedSeedModeIndex
        /// must stay within its five entries.
        /// </summary>
        public static string[] SeedModeOptions => new[]
        {
            "Random",
            "Best ET (fastest first)",
            "Closest ET Pairs",
            "By Qualifying Position",
            "By Season Points"
        };

        /// <summary>
        /// Classes stays empty when no database is attached.
        /// </summary>
        public void LoadClasses()
        {
            Classes.Clear();
            if (_database == null) return;
            foreach (var gc in DatabaseModelMapper.LoadClasses(_database))
                Classes.Add(gc);
        }

        /// <summary>
        /// Accepts either a RaceClass or a bare class name; any other parameter is ignored.
        /// </summary>
        private void OnSelectClass(object? param)
        {
            if (param is RaceClass gc) SelectedClassName = gc.Name;
            else if (param is string name) SelectedClassName = name;
        }

        /// <summary>
        /// Rebuilds AvailableDrivers, NotQualifiedDrivers and EliminatedDrivers for the selected
        /// class. Drivers of other classes, inactive drivers, and drivers already sitting in any
        /// bracket of the class are skipped.
        /// </summary>
        private void LoadAvailableDrivers()
        {
            AvailableDrivers.Clear();
            NotQualifiedDrivers.Clear();
            EliminatedDrivers.Clear();
            RefreshCarNumberResolver();
            if (_database == null || string.IsNullOrEmpty(SelectedClassName)) return;

            var allDrivers = DatabaseModelMapper.LoadDrivers(_database);
            var eventEntity = _database.GetActiveEvent();

            // Collects names across every bracket of the class, not only the one on screen, so a
            // driver can't be seeded twice within a class.
            var placedDrivers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var b in Brackets)
                foreach (var s in b.Slots)
                    if (s.IsOccupied) placedDrivers.Add(s.DriverName);

            var qualified = new List<Driver>();
            var notQualified = new List<Driver>();
            foreach (Driver d in allDrivers)
            {
                if (!string.Equals(d.ClassName, SelectedClassName, StringComparison.OrdinalIgnoreCase)) continue;
                if (!d.IsActive) continue;
                if (placedDrivers.Contains(d.Name)) continue;

                // Each driver is matched to its database row by case-insensitive name, and the
                // best qualifying ET is read for the active event.
                decimal? bestET = null;
                if (eventEntity != null)
                {
                    var driverEntity = _database.GetDrivers().FirstOrDefault(de =>
                        string.Equals(de.Name, d.Name, StringComparison.OrdinalIgnoreCase));
                    if (driverEntity != null)
                        bestET = _database.GetDriverBestQualifyingET(driverEntity.Id, eventEntity.Id);
                }

                // With an active event, a driver without an ET counts as not qualified; with no
                // active event, every driver counts as qualified and keeps its existing BestET.
                if (bestET.HasValue)
                {
                    d.BestET = bestET.Value;
                    qualified.Add(d);
                }
                else if (eventEntity == null)
                    qualified.Add(d);
                else
                    notQualified.Add(d);
            }

            // Ascending ET puts the quickest first, so the field limit cuts the slowest.
            var qualifiedSorted = qualified.OrderBy(d => d.BestET).ToList();

            // Placed drivers use up field places. Example: limit 16, 4 placed and 20 qualified
            // leave 12 seats, so the 12 fastest go to AvailableDrivers and 8 to EliminatedDrivers.
            // When placed drivers already fill the limit, every remaining qualified driver is
            // bumped.
            var placedCount = placedDrivers.Count;
            var fieldSlots = Math.Max(0, _fieldLimit - placedCount);
            if (_fieldLimit > 0 && qualifiedSorted.Count > fieldSlots)
            {
                for (int i = 0; i < qualifiedSorted.Count; i++)
                {
                    if (i < fieldSlots)
                        AvailableDrivers.Add(qualifiedSorted[i]);
                    else
                        EliminatedDrivers.Add(qualifiedSorted[i]);
                }
            }
            else
            {
                foreach (var d in qualifiedSorted)
                    AvailableDrivers.Add(d);
            }

            // The not-qualified list is sorted alphabetically, since these drivers have no ET to
            // order by.
            foreach (var d in notQualified.OrderBy(d => d.Name))
                NotQualifiedDrivers.Add(d);
        }

        /// <summary>
        /// Re-splits the lists first, so the counts in the message reflect the new limit.
        /// </summary>
        private void ApplyFieldLimit()
        {
            LoadAvailableDrivers();
            if (_fieldLimit > 0 && EliminatedDrivers.Count > 0)
                StatusMessage = $"Field limit {_fieldLimit}: {AvailableDrivers.Count} in field, {EliminatedDrivers.Count} bumped";
            else
                StatusMessage = $"{SelectedClassName}: {AvailableDrivers.Count + NotQualifiedDrivers.Count} drivers available";
        }

        /// <summary>
        /// Re-reads drivers from the database and forces a repaint without touching any slot.
        /// </summary>
        private void RefreshBracket()
        {
            LoadAvailableDrivers();
            RenderVersion++;
            StatusMessage = $"{SelectedClassName}: {AvailableDrivers.Count + NotQualifiedDrivers.Count} unseeded, {Brackets.Count} bracket(s)";
        }

        /// <summary>
        /// Public entry that stores the selected class's brackets into ClassBrackets without
        /// switching class.
        /// </summary>
        public void SaveCurrentState()
        {
            SaveCurrentClassState();
        }

        /// <summary>
        /// Stores references to the same BracketData objects, not copies, so later edits to those
        /// brackets stay visible through the stored state.
        /// </summary>
        private void SaveCurrentClassState()
        {
            if (string.IsNullOrEmpty(_selectedClassName)) return;
            if (!ClassBrackets.TryGetValue(_selectedClassName, out var state))
            {
                state = new ClassBracketState { ClassName = _selectedClassName };
                ClassBrackets[_selectedClassName] = state;
            }
            state.Brackets.Clear();
            foreach (var b in Brackets) state.Brackets.Add(b);
            state.SelectedBracketIndex = SelectedBracketIndex;
        }

        /// <summary>
        /// Writes _selectedBracketIndex directly so the setter doesn't switch brackets halfway
        /// through the restore; a stored index that is out of range leaves no bracket selected.
        /// </summary>
        private void RestoreClassState()
        {
            Brackets.Clear();
            AllSlots.Clear();
            LadderSize = 0;
            _selectedBracketIndex = -1;

            if (!string.IsNullOrEmpty(_selectedClassName) &&
                ClassBrackets.TryGetValue(_selectedClassName, out var state))
            {
                foreach (var b in state.Brackets)
                    Brackets.Add(b);
                if (state.SelectedBracketIndex >= 0 && state.SelectedBracketIndex < Brackets.Count)
                {
                    _selectedBracketIndex = state.SelectedBracketIndex;
                    SwitchToBracket(_selectedBracketIndex);
                }
            }
            // Raised once at the end so the view picks up whichever index was restored, including
            // -1.
            OnPropertyChanged(nameof(SelectedBracketIndex));
            RenderVersion++;
        }

        /// <summary>
        /// An out-of-range index, including -1, leaves AllSlots empty and LadderSize at 0. The
        /// driver lists are reloaded on every switch.
        /// </summary>
        private void SwitchToBracket(int index)
        {
            AllSlots.Clear();
            if (index >= 0 && index < Brackets.Count)
            {
                var b = Brackets[index];
                LadderSize = b.Size;
                foreach (var s in b.Slots)
                    AllSlots.Add(s);
            }
            else
            {
                LadderSize = 0;
            }
            LoadAvailableDrivers();
            RenderVersion++;
        }

        private void OnNewBracket(object? param)
        {
            // The size comes from an int or a numeric string parameter; anything else becomes 0
            // and is ignored, as is any size under 2.
            int size = param is int i ? i : param is string s && int.TryParse(s, out int n) ? n : 0;
            if (size < 2) return;

            // A fresh bracket replaces whatever was loaded before.
            Brackets.Clear();
            var newBracket = CreateBracket(size, "Bracket 1");
            Brackets.Add(newBracket);
            // Set through the field and switched by hand, because the index may already be 0, in
            // which case the setter would not switch.
            _selectedBracketIndex = 0;
            OnPropertyChanged(nameof(SelectedBracketIndex));
            SwitchToBracket(0);
            EnsureBracketName();
            StatusMessage = $"New {size}-car bracket for {SelectedClassName}";
        }

        private void OnAddBracket(object? param)
        {
            // Unlike OnNewBracket, a missing or invalid size falls back to 32, and the new bracket
            // is appended rather than replacing the others.
            int size = param is int i ? i : param is string s && int.TryParse(s, out int n) ? n : 32;
            if (size < 2) size = 32;

            var newBracket = CreateBracket(size, $"Bracket {Brackets.Count + 1}");
            Brackets.Add(newBracket);
            // The new last index always differs from the old one, so going through the setter
            // switches the view to the new bracket.
            SelectedBracketIndex = Brackets.Count - 1;
            EnsureBracketName();
            StatusMessage = $"Added {size}-car bracket ({Brackets.Count} total for {SelectedClassName})";
        }

        private void OnRemoveBracket()
        {
            int removed = SelectedBracketIndex;
            if (removed < 0 || removed >= Brackets.Count) return;
            Brackets.RemoveAt(removed);
            // Relabels every remaining bracket by position, so labels that came from elsewhere,
            // such as a loaded save, are replaced. Example: removing index 1 of three leaves
            // 'Bracket 1' and 'Bracket 2' and selects index 1.
            for (int i = 0; i < Brackets.Count; i++)
                Brackets[i].Label = $"Bracket {i + 1}";
            // Set through the field and switched by hand: the index may not change (the first of
            // two removed), and the view must still leave the removed bracket's slots.
            _selectedBracketIndex = Brackets.Count > 0 ? Math.Min(removed, Brackets.Count - 1) : -1;
            OnPropertyChanged(nameof(SelectedBracketIndex));
            SwitchToBracket(_selectedBracketIndex);
            StatusMessage = $"Bracket removed. {Brackets.Count} remaining.";
        }

        /// <summary>
        /// Creates every round's slots up front and links them. Example: size 8 gives Log2(8) + 1 =
        /// 4 rounds of 8, 4, 2 and 1 slots, 15 in all; SlotIndex runs 0–7 in round 0, and 14 is the
        /// single last slot, which has no NextSlot.
        /// </summary>
        private BracketData CreateBracket(int size, string label)
        {
            var slots = new ObservableCollection<BracketSlot>();
            int totalRounds = (int)Math.Log2(size) + 1;
            int slotIndex = 0;

            var roundStarts = new List<List<BracketSlot>>();
            for (int r = 0; r < totalRounds; r++)
            {
                // Powers of two halve evenly. For other sizes, integer division and the truncated
                // log shape the rounds differently: 6 gives rounds of 6, 3 and 1, and the third
                // round-one slot ends up with no NextSlot.
                int slotsInRound = size / (int)Math.Pow(2, r);
                var roundSlots = new List<BracketSlot>();
                for (int i = 0; i < slotsInRound; i++)
                {
                    var slot = new BracketSlot { SlotIndex = slotIndex++, Round = r, PositionInRound = i };
                    roundSlots.Add(slot);
                    slots.Add(slot);
                }
                roundStarts.Add(roundSlots);
            }

            // Slot i of round r is fed by slots 2i and 2i+1 of round r-1, and both feeders point
            // their NextSlot at it, so a winner moves up by writing into NextSlot.
            for (int r = 1; r < totalRounds; r++)
            {
                var prev = roundStarts[r - 1];
                var curr = roundStarts[r];
                for (int i = 0; i < curr.Count; i++)
                {
                    int topIdx = i * 2;
                    int bottomIdx = i * 2 + 1;
                    if (topIdx < prev.Count)
                    {
                        curr[i].FeederTop = prev[topIdx];
                        prev[topIdx].NextSlot = curr[i];
                    }
                    if (bottomIdx < prev.Count)
                    {
                        curr[i].FeederBottom = prev[bottomIdx];
                        prev[bottomIdx].NextSlot = curr[i];
                    }
                }
            }

            return new BracketData { Label = label, Size = size, Slots = slots };
        }

        /// <summary>
        /// Shows a standalone tree in AllSlots without adding it to Brackets, so it isn't stored
        /// with the class or offered in the bracket list.
        /// </summary>
        public void BuildSlotTree(int size)
        {
            AllSlots.Clear();
            var bracket = CreateBracket(size, "Bracket 1");
            foreach (var s in bracket.Slots)
                AllSlots.Add(s);
            LadderSize = size;
            CurrentRound = 0;
            RenderVersion++;
        }

        /// <summary>
        /// Seeds every unplaced driver at once, using the order chosen by SelectedSeedModeIndex,
        /// then auto-advances any byes.
        /// </summary>
        private void OnAutoSeed()
        {
            // Bumped drivers in EliminatedDrivers are not seeded; not-qualified drivers are, after
            // the available ones, until the seed order rearranges them.
            var available = AvailableDrivers.Concat(NotQualifiedDrivers).ToList();
            if (available.Count == 0)
            {
                StatusMessage = "No drivers available to seed";
                return;
            }

            var drivers = OrderDriversForSeeding(available);
            int totalDrivers = drivers.Count;

            // With more than 64 drivers or no bracket yet, every bracket of the class is rebuilt
            // from scratch; otherwise the drivers go into the open first-round slots of the
            // bracket on screen.
            if (totalDrivers > 64 || Brackets.Count == 0)
            {
                Brackets.Clear();
                int bracketIdx = 1;
                int driverOffset = 0;
                while (driverOffset < totalDrivers)
                {
                    // Each bracket takes up to 64 drivers and is sized to the next power of two,
                    // at least 2. Example: 100 drivers give a 64-car bracket, then a second 64-car
                    // bracket for the remaining 36 with 28 byes.
                    var chunk = Math.Min(totalDrivers - driverOffset, 64);
                    int bs = 2;
                    while (bs < chunk) bs *= 2;

                    var bracket = CreateBracket(bs, $"Bracket {bracketIdx}");
                    var firstRound = bracket.Slots.Where(s => s.Round == 0)
                        .OrderBy(s => s.PositionInRound).ToList();
                    // Example: a chunk of 5 gets an 8-car bracket with 3 byes at positions 7, 5
                    // and 3, leaving open slots 0, 1, 2, 4 and 6 for the five drivers.
                    int byeCount = firstRound.Count - chunk;
                    if (byeCount > 0)
                    {
                        var byeIndices = GetByePositions(firstRound.Count, byeCount);
                        foreach (int idx in byeIndices)
                            if (idx < firstRound.Count) firstRound[idx].IsBye = true;
                    }

                    var openSlots = firstRound.Where(s => !s.IsBye)
                                              .OrderBy(s => s.PositionInRound).ToList();
                    var chunkDrivers = drivers.Skip(driverOffset).Take(chunk).ToList();

                    // Index 2 is the Closest ET Pairs entry of SeedModeOptions.
                    if (SelectedSeedModeIndex == 2) // Closest ET Pairs
                        SeedClosestETPairs(openSlots, chunkDrivers);
                    else
                    {
                        for (int i = 0; i < Math.Min(chunkDrivers.Count, openSlots.Count); i++)
                            openSlots[i].DriverName = chunkDrivers[i].Name;
                    }

                    // Byes advance only after the names are placed, because AutoAdvanceBye needs
                    // the opponent slot already occupied.
                    foreach (var byeSlot in bracket.Slots.Where(s => s.Round == 0 && s.IsBye).ToList())
                        AutoAdvanceBye(byeSlot);

                    Brackets.Add(bracket);
                    bracketIdx++;
                    driverOffset += chunk;
                }

                // Written through the field and switched by hand, because the index may already be
                // 0.
                _selectedBracketIndex = 0;
                OnPropertyChanged(nameof(SelectedBracketIndex));
                SwitchToBracket(0);
            }
            else
            {
                SeedIntoBracket(AllSlots, drivers);
                RenderVersion++;
            }

            // Reloading drops the newly placed drivers from the lists through the placed-name
            // check.
            LoadAvailableDrivers();
            EnsureBracketName();
                StatusMessage = $"Seeded {totalDrivers} drivers into {Brackets.Count} bracket(s) ({SeedModeOptions[SelectedSeedModeIndex]})";
        }

        /// <summary>
        /// Uses only empty, non-bye first-round slots, so drivers already placed stay where they
        /// are. Bye positions index this filtered list, not PositionInRound.
        /// </summary>
        private void SeedIntoBracket(ObservableCollection<BracketSlot> slots, List<Driver> drivers)
        {
            var firstRound = slots.Where(s => s.Round == 0 && !s.IsOccupied && !s.IsBye).OrderBy(s => s.PositionInRound).ToList();
            // Example: 8 empty slots and 5 drivers give 3 byes at list positions 7, 5 and 3; with
            // more drivers than slots, no byes are set and the extra drivers stay unplaced.
            int byeCount = firstRound.Count - drivers.Count;

            if (byeCount > 0)
            {
                var byePositions = GetByePositions(firstRound.Count, byeCount);
                foreach (int pos in byePositions)
                    if (pos < firstRound.Count) firstRound[pos].IsBye = true;
            }

            var openDriverSlots = firstRound.Where(s => !s.IsBye).OrderBy(s => s.PositionInRound).ToList();
            if (SelectedSeedModeIndex == 2)
                SeedClosestETPairs(openDriverSlots, drivers);
            else
            {
                for (int i = 0; i < Math.Min(drivers.Count, openDriverSlots.Count); i++)
                    openDriverSlots[i].DriverName = drivers[i].Name;
            }

            foreach (var byeSlot in slots.Where(s => s.Round == 0 && s.IsBye).ToList())
                AutoAdvanceBye(byeSlot);
        }

        /// <summary>
        /// Modes 1 to 3 share one ascending ET sort in which an ET of 0 counts as 999, putting
        /// drivers without a time last; an unknown mode keeps the input order.
        /// </summary>
        private List<Driver> OrderDriversForSeeding(List<Driver> drivers)
        {
            return SelectedSeedModeIndex switch
            {
                0 => Shuffle(drivers),
                1 => drivers.OrderBy(d => d.BestET == 0 ? 999m : d.BestET).ToList(),
                2 => drivers.OrderBy(d => d.BestET == 0 ? 999m : d.BestET).ToList(),
                3 => drivers.OrderBy(d => d.BestET == 0 ? 999m : d.BestET).ToList(),
                4 => OrderBySeasonPoints(drivers),
                _ => drivers
            };
        }

        /// <summary>
        /// Orders drivers by their season points in the selected class, highest first.
        /// </summary>
        private List<Driver> OrderBySeasonPoints(List<Driver> drivers)
        {
            // With no database, the input order is returned unchanged.
            if (_database == null) return drivers;

            // Standings rows for the selected class are summed per driver name, so several rows
            // for one driver add up.
            var points = new PointsService(_database, null).ComputeSeasonStandings()
                .Where(r => string.Equals(r.ClassName, _selectedClassName, StringComparison.OrdinalIgnoreCase))
                .GroupBy(r => r.DriverName, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.Sum(r => r.Points), StringComparer.OrdinalIgnoreCase);

            // Drivers with no standings row score 0; OrderByDescending is stable, so ties keep the
            // order they came in.
            return drivers.OrderByDescending(d => points.GetValueOrDefault(d.Name, 0)).ToList();
        }

        /// <summary>
        /// Puts drivers 2i and 2i+1 into open slots 2i and 2i+1 for as many whole pairs as both
        /// lists allow, then places one odd driver if a slot is left. Example: 5 drivers and 5
        /// slots fill slots 0–3 as two pairs, then slot 4 with driver 4.
        /// </summary>
        private void SeedClosestETPairs(List<BracketSlot> openSlots, List<Driver> sortedDrivers)
        {
            int pairCount = Math.Min(sortedDrivers.Count / 2, openSlots.Count / 2);
            for (int i = 0; i < pairCount; i++)
            {
                int topIdx = (i * 2);
                int botIdx = (i * 2 + 1);
                int driverTopIdx = i * 2;
                int driverBotIdx = i * 2 + 1;

                if (topIdx < openSlots.Count && driverTopIdx < sortedDrivers.Count)
                    openSlots[topIdx].DriverName = sortedDrivers[driverTopIdx].Name;
                if (botIdx < openSlots.Count && driverBotIdx < sortedDrivers.Count)
                    openSlots[botIdx].DriverName = sortedDrivers[driverBotIdx].Name;
            }

            // remaining is the first index not yet used by a pair; only a single extra driver is
            // placed here.
            int remaining = pairCount * 2;
            if (remaining < sortedDrivers.Count && remaining < openSlots.Count)
                openSlots[remaining].DriverName = sortedDrivers[remaining].Name;
        }

        /// <summary>
        /// Counts back from the last slot in steps of two, so byes land on alternate slots from the
        /// bottom. Example: 8 slots and 3 byes give 7, 5 and 3; with 5 byes the fifth position
        /// would be -1 and is dropped, leaving 4.
        /// </summary>
        private static List<int> GetByePositions(int totalSlots, int byeCount)
        {
            var positions = new List<int>();
            for (int i = 0; i < byeCount; i++)
            {
                int pos = totalSlots - 1 - (i * 2);
                if (pos >= 0) positions.Add(pos);
            }
            return positions;
        }

        /// <summary>
        /// Fisher–Yates shuffle on a copy, so the caller's list keeps its order.
        /// </summary>
        private static List<Driver> Shuffle(List<Driver> drivers)
        {
            var rng = new Random();
            var list = new List<Driver>(drivers);
            for (int i = list.Count - 1; i > 0; i--)
            {
                int j = rng.Next(i + 1);
                (list[i], list[j]) = (list[j], list[i]);
            }
            return list;
        }

        /// <summary>
        /// A bye sends its partner straight into the next round and marks the partner as winner;
        /// nothing happens if the partner slot is empty or the bye slot has no next round.
        /// </summary>
        private void AutoAdvanceBye(BracketSlot byeSlot)
        {
            if (byeSlot.NextSlot == null) return;
            var opponent = byeSlot.NextSlot.FeederTop == byeSlot
                ? byeSlot.NextSlot.FeederBottom
                : byeSlot.NextSlot.FeederTop;
            if (opponent != null && opponent.IsOccupied)
            {
                opponent.IsWinner = true;
                byeSlot.NextSlot.DriverName = opponent.DriverName;
                byeSlot.NextSlot.DriverId = opponent.DriverId;
            }
        }

        /// <summary>
        /// Manual advance of a clicked slot into its NextSlot. The last slot, which has no
        /// NextSlot, is ignored.
        /// </summary>
        private void OnAssignWinner(object? param)
        {
            if (param is not BracketSlot slot || slot.NextSlot == null) return;

            var other = slot.NextSlot.FeederTop == slot
                ? slot.NextSlot.FeederBottom
                : slot.NextSlot.FeederTop;
            // The match needs a known opponent, either a driver or a bye; an empty partner slot
            // means it can't be decided yet.
            if (other == null || (!other.IsOccupied && !other.IsBye)) return;

            slot.IsWinner = true;
            slot.IsEliminated = false;
            if (other.IsOccupied)
            {
                other.IsEliminated = true;
                other.IsWinner = false;
            }

            // Overwrites whatever the next slot held; results already built on an earlier winner
            // in later rounds are not cleared here.
            slot.NextSlot.DriverName = slot.DriverName;
            slot.NextSlot.DriverId = slot.DriverId;
            StatusMessage = $"{slot.DriverName} advances!";
            RenderVersion++;
        }

        /// <summary>
        /// Automatically advances a completed run's winner in the source bracket.
        /// </summary>
        public bool TryAutoAdvanceWinner(string className, string bracketName, string winnerName, string loserName)
        {
            // Refuses byes, blank names, and a missing event, class or saved bracket; every
            // refusal returns false without changing anything.
            if (_database == null) return false;
            if (string.IsNullOrWhiteSpace(winnerName) || string.IsNullOrWhiteSpace(loserName)) return false;
            if (IsByeName(winnerName) || IsByeName(loserName)) return false;
            if (string.IsNullOrWhiteSpace(className) || string.IsNullOrWhiteSpace(bracketName)) return false;

            var ev = _database.GetActiveEvent();
            if (ev is null) return false;

            var gc = _database.GetClasses()
                .FirstOrDefault(c => string.Equals(c.Name, className, StringComparison.OrdinalIgnoreCase));
            if (gc is null) return false;

            // The saved bracket is found by name under the active event and class.
            var braEntity = _database.GetSavedLadderBrackets(ev.Id, gc.Id)
                .FirstOrDefault(b => string.Equals(b.Name, bracketName, StringComparison.OrdinalIgnoreCase));
            if (braEntity is null) return false;

            // A loaded copy is preferred so the bracket on screen and the stored row change
            // together; otherwise the bracket is rebuilt from its JSON, and only the database row
            // changes.
            var inMemory = FindInMemoryBracketById(className, braEntity.Id);
            var bracket = inMemory
                          ?? BracketSnapshot.FromJson(braEntity.StateJson)?.ToBracket();
            if (bracket is null) return false;

            if (!AdvancePairing(bracket, winnerName, loserName)) return false;

            // Saved back under the same id, so the row is updated rather than duplicated.
            _database.SaveLadderBracket(braEntity.Id, ev.Id, gc.Id, braEntity.Name,
                bracket.Size, BracketSnapshot.FromBracket(bracket).ToJson());

            // A bracket in memory is what is on screen — repaint it.
            if (inMemory != null)
                RenderVersion++;

            StatusMessage = $"{winnerName} advances in '{braEntity.Name}'";
            return true;
        }

        /// <summary>
        /// Finds an in-memory bracket for [className] whose SavedBracketId matches [savedId].
        /// Returns null if no such bracket is loaded or if the id doesn't match.
        /// </summary>
        private BracketData? FindInMemoryBracketById(string className, int savedId)
        {
            // Current class
            if (string.Equals(className, _selectedClassName, StringComparison.OrdinalIgnoreCase))
            {
                // The live Brackets list is checked first because ClassBrackets only catches up
                // when the class is left.
                var match = Brackets.FirstOrDefault(b => b.SavedBracketId == savedId);
                if (match is not null) return match;
            }
            // Stored class state
            if (ClassBrackets.TryGetValue(className, out var state))
                return state.Brackets.FirstOrDefault(b => b.SavedBracketId == savedId);
            return null;
        }

        /// <summary>
        /// Walks every non-championship slot in the bracket looking for the pairing
        /// (winnerName vs loserName) and advances the winner. Returns true if a match was found.
        /// </summary>
        private static bool AdvancePairing(BracketData bracket, string winnerName, string loserName)
        {
            // Both slots must be occupied and the names may match in either order; the first
            // matching pair in slot order is advanced, and the search stops there.
            foreach (var slot in bracket.Slots)
            {
                if (slot.NextSlot == null) continue; // skip championship slot
                var other = slot.NextSlot.FeederTop == slot
                    ? slot.NextSlot.FeederBottom
                    : slot.NextSlot.FeederTop;
                // Pairs with an empty or bye partner are skipped, since a finished run needs two
                // drivers.
                if (other == null || !slot.IsOccupied || !other.IsOccupied) continue;

                bool ourOrder   = NameEq(slot.DriverName, winnerName) && NameEq(other.DriverName, loserName);
                bool theirOrder = NameEq(other.DriverName, winnerName) && NameEq(slot.DriverName, loserName);
                if (!ourOrder && !theirOrder) continue;

                var winnerSlot = ourOrder ? slot : other;
                var loserSlot  = ourOrder ? other : slot;

                winnerSlot.IsWinner    = true;
                winnerSlot.IsEliminated = false;
                loserSlot.IsEliminated = true;
                loserSlot.IsWinner     = false;
                // NextSlot is non-null here because slots without one were skipped above.
                winnerSlot.NextSlot!.DriverName = winnerSlot.DriverName;
                winnerSlot.NextSlot.DriverId    = winnerSlot.DriverId;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Trims and ignores case; two nulls compare equal.
        /// </summary>
        private static bool NameEq(string? a, string? b) =>
            string.Equals(a?.Trim(), b?.Trim(), StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// A run against a bye in either lane is never auto-advanced.
        /// </summary>
        private static bool IsByeName(string? n) =>
            string.Equals(n?.Trim(), "BYE", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Clears the slot and its results, then rebuilds the driver lists so the removed driver
        /// can be seeded again.
        /// </summary>
        private void OnClearSlot(object? param)
        {
            if (param is not BracketSlot slot) return;
            ClearSlotRecursive(slot);
            LoadAvailableDrivers();
            RenderVersion++;
            StatusMessage = "Slot cleared";
        }

        /// <summary>
        /// Also clears the same driver from each later round they reached, matched by name, then
        /// resets the old opponent's flags. Example: clearing a round-0 slot of a driver who won
        /// rounds 0 and 1 also empties their round-1 and round-2 slots.
        /// </summary>
        private void ClearSlotRecursive(BracketSlot slot)
        {
            // The name is kept before clearing because the upward check compares the next slot
            // against it.
            string driverName = slot.DriverName;
            slot.DriverName = string.Empty;
            slot.DriverId = 0;
            slot.IsWinner = false;
            slot.IsEliminated = false;
            // IsBye is cleared too, so the slot becomes an ordinary empty seat.
            slot.IsBye = false;

            if (slot.NextSlot != null &&
                string.Equals(slot.NextSlot.DriverName, driverName, StringComparison.OrdinalIgnoreCase))
            {
                ClearSlotRecursive(slot.NextSlot);
            }

            // The opponent stays in place but loses its winner or eliminated mark, since the match
            // is undecided again.
            if (slot.NextSlot != null)
            {
                var opponent = slot.NextSlot.FeederTop == slot
                    ? slot.NextSlot.FeederBottom
                    : slot.NextSlot.FeederTop;
                if (opponent != null)
                {
                    opponent.IsEliminated = false;
                    opponent.IsWinner = false;
                }
            }
        }

        /// <summary>
        /// Example: class 'Pro' with 'Bracket 2' selected gives 'Pro Bracket 2'; with no valid
        /// selection the label falls back to 'Bracket 1'.
        /// </summary>
        private string DefaultBracketName()
        {
            string bracketLabel = SelectedBracketIndex >= 0 && SelectedBracketIndex < Brackets.Count
                ? Brackets[SelectedBracketIndex].Label : "Bracket 1";
            return !string.IsNullOrWhiteSpace(SelectedClassName)
                ? SelectedClassName + " " + bracketLabel
                : bracketLabel;
        }

        private void EnsureBracketName()
        {
            // Only fills a blank name, so a name the user typed is kept.
            if (string.IsNullOrWhiteSpace(NewBracketName))
                NewBracketName = DefaultBracketName();
        }

        /// <summary>
        /// Upserts by name: a saved bracket with the same name under the active event and class is
        /// overwritten; otherwise a new row is created.
        /// </summary>
        private void OnSaveBracket()
        {
            if (_database == null || SelectedBracketIndex < 0 || SelectedBracketIndex >= Brackets.Count) return;
            if (string.IsNullOrWhiteSpace(NewBracketName)) NewBracketName = DefaultBracketName();
            var ev = _database.GetActiveEvent();
            if (ev == null)
            {
                StatusMessage = "Save failed — no active event";
                return;
            }
            var gc = _database.GetClasses().FirstOrDefault(c =>
                         string.Equals(c.Name, SelectedClassName, StringComparison.OrdinalIgnoreCase));
            if (gc == null)
            {
                StatusMessage = $"Save failed — class '{SelectedClassName}' not found in DB";
                return;
            }
            var data = Brackets[SelectedBracketIndex];
            // The whole bracket, slots and results included, is stored as one JSON snapshot.
            string json = BracketSnapshot.FromBracket(data).ToJson();
            var existing = _database.GetSavedLadderBrackets(ev.Id, gc.Id)
                .FirstOrDefault(b => string.Equals(b.Name, NewBracketName, StringComparison.OrdinalIgnoreCase));
            int id = _database.SaveLadderBracket(existing?.Id, ev.Id, gc.Id,
                                                 NewBracketName.Trim(), data.Size, json);
            // The stored id lets TryAutoAdvanceWinner find this in-memory bracket later.
            data.SavedBracketId = id;
            StatusMessage = existing == null ? $"Saved bracket '{NewBracketName}' (#{id})"
                                             : $"Updated bracket '{NewBracketName}' (#{id})";
            RefreshSavedBrackets();
        }

        /// <summary>
        /// Appends the loaded bracket to the class's list instead of replacing the existing ones.
        /// </summary>
        private void OnLoadSavedBracket()
        {
            if (_database == null || SelectedSavedBracket == null) return;
            var entity = _database.LoadLadderBracket(SelectedSavedBracket.Id);
            if (entity == null)
            {
                StatusMessage = "Load failed — bracket not found";
                return;
            }
            var snap = BracketSnapshot.FromJson(entity.StateJson);
            if (snap == null)
            {
                StatusMessage = "Load failed — bracket state is empty or corrupt";
                return;
            }
            var bracket = snap.ToBracket();
            // A label missing from the snapshot falls back to the saved row's name.
            bracket.Label = string.IsNullOrEmpty(bracket.Label) ? entity.Name : bracket.Label;
            bracket.SavedBracketId = entity.Id;

            Brackets.Add(bracket);
            // Selecting the bracket switches the view and reloads the driver lists, which already
            // skip its drivers by the placed-name check.
            SelectedBracketIndex = Brackets.Count - 1;
            NewBracketName = entity.Name;
            var placed = new HashSet<string>(
                bracket.Slots.Where(s => s.IsOccupied && !s.IsBye && !string.IsNullOrEmpty(s.DriverName))
                              .Select(s => s.DriverName),
                StringComparer.OrdinalIgnoreCase);
            // Walks backward so RemoveAt doesn't shift items that haven't been checked yet.
            for (int i = AvailableDrivers.Count - 1; i >= 0; i--)
                if (placed.Contains(AvailableDrivers[i].Name))
                    AvailableDrivers.RemoveAt(i);
            StatusMessage = $"Loaded bracket '{entity.Name}' — {placed.Count} driver(s) placed";
        }

        /// <summary>
        /// Deletes only the database row; a loaded copy of the bracket keeps its SavedBracketId.
        /// </summary>
        private void OnDeleteSavedBracket()
        {
            if (_database == null || SelectedSavedBracket == null) return;
            var name = SelectedSavedBracket.Name;
            _database.DeleteLadderBracket(SelectedSavedBracket.Id);
            StatusMessage = $"Deleted saved bracket '{name}'";
            RefreshSavedBrackets();
        }

        /// <summary>
        /// A missing event or unknown class is passed on as a null id.
        /// </summary>
        public void RefreshSavedBrackets()
        {
            SavedBrackets.Clear();
            if (_database == null) return;
            var ev = _database.GetActiveEvent();
            int? classId = null;
            if (!string.IsNullOrEmpty(SelectedClassName))
            {
                var gc = _database.GetClasses().FirstOrDefault(c =>
                             string.Equals(c.Name, SelectedClassName, StringComparison.OrdinalIgnoreCase));
                classId = gc?.Id;
            }
            foreach (var row in _database.GetSavedLadderBrackets(ev?.Id, classId))
                SavedBrackets.Add(new SavedBracketChoice(row.Id, row.Name, row.BracketSize, row.UpdatedAt));
        }

        /// <summary>
        /// Removes the driver from both seedable lists by case-insensitive name, first match in
        /// each; EliminatedDrivers is left alone.
        /// </summary>
        public void OnDriverDropped(Driver driver)
        {
            var toRemove = AvailableDrivers.FirstOrDefault(d =>
                string.Equals(d.Name, driver.Name, StringComparison.OrdinalIgnoreCase));
            if (toRemove != null) AvailableDrivers.Remove(toRemove);
            var toRemoveNq = NotQualifiedDrivers.FirstOrDefault(d =>
                string.Equals(d.Name, driver.Name, StringComparison.OrdinalIgnoreCase));
            if (toRemoveNq != null) NotQualifiedDrivers.Remove(toRemoveNq);
        }

        /// <summary>
        /// Rebuilds the lists only if the driver no longer appears in any slot of the bracket on
        /// screen; a full reload puts them back in ET order.
        /// </summary>
        public void OnDriverDisplaced(Driver driver)
        {
            bool inSlot = AllSlots.Any(s => s.IsOccupied &&
                string.Equals(s.DriverName, driver.Name, StringComparison.OrdinalIgnoreCase));
            if (!inSlot) LoadAvailableDrivers();
        }
    }
}
