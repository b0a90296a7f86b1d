/*
 * Maintains the staging queue of paired drivers shown as "Next to Run", along with the editor
 * selections and commands that add, swap, reorder and remove its slots. Most changes to the queue
 * are written back through IDataService as a full replacement of the active event's staging rows.
 * Bracket, no-ladder and Chicago loads put at most five pairings into visible slots and hold the
 * rest in a FIFO overflow, which refills the slots each time the queue advances. The overflow and
 * the loaded-class markers are saved as config rows, so a restart can restore them. Database must
 * be set before LoadData, and NextUpChanged reports the head slot to listeners.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using WelriLix.Data;
using WelriLix.Helpers;
using WelriLix.Models;
using WelriLix.Services;

namespace WelriLix.ViewModels
{
    public class StagingViewModel : ViewModelBase
    {
        /// <summary>
        /// The number of visible slots a load fills and the level RefillFromBracket tops back up
        /// to. OnAssign does not check it, so manual assigns can push the queue past five.
        /// </summary>
        public const int BracketLoadBatchSize = 5;

        private readonly FileService _fileService;
        /// <summary>
        /// Null until Database is set. Every persistence path returns early while it is null, so
        /// until then the view model works only in memory.
        /// </summary>
        private IDataService? _database;
        public ObservableCollection<RaceClass> Classes { get; } = new();
        public ObservableCollection<Driver> ClassDrivers { get; } = new();
        /// <summary>
        /// The full driver list from LoadData. It feeds FilterDriversByClass and the name-to-driver
        /// lookups in the three load methods, and stays empty when no database is set.
        /// </summary>
        private List<Driver> _allDrivers = new();
        private StagingQueue _queue = new();
        /// <summary>
        /// -1 means nothing is selected. SelectedSlot treats any out-of-range value the same way.
        /// </summary>
        private int _selectedSlotIndex = -1;
        private string _selectedClassName = string.Empty;
        private Driver? _selectedLeftDriver;
        private Driver? _selectedRightDriver;
        private string _statusMessage = string.Empty;
        /// <summary>
        /// Each load method sets its own marker and blanks the other two, so after a load at most
        /// one of these three is non-empty.
        /// </summary>
        private string _loadedBracketName = string.Empty;
        private string _loadedNoLadderClass = string.Empty;
        private string _loadedChicagoClass = string.Empty;

        // Pending bracket overflow — pairs that exist in a loaded bracket or round
        // but don't fit yet into the 5 visible staging slots. Refilled FIFO as
        // each ShiftUp happens.
        private readonly Queue<StagingEntry> _pendingFromBracket = new();

        /// <summary>
        /// The setter is private, so only loads, RefillFromBracket and the restore from config
        /// change it. SetProperty raises change notification for bindings.
        /// </summary>
        public string LoadedBracketName
        {
            get => _loadedBracketName;
            private set => SetProperty(ref _loadedBracketName, value);
        }

        public string LoadedNoLadderClass
        {
            get => _loadedNoLadderClass;
            private set => SetProperty(ref _loadedNoLadderClass, value);
        }

        public string LoadedChicagoClass
        {
            get => _loadedChicagoClass;
            private set => SetProperty(ref _loadedChicagoClass, value);
        }

        /// <summary>
        /// Subscriptions move from the old queue to the new one only when the reference actually
        /// changes. Slot edits in the new queue then trigger saves, and edits on slots of the
        /// discarded queue no longer do.
        /// </summary>
        public StagingQueue Queue
        {
            get => _queue;
            set
            {
                var old = _queue;
                if (SetProperty(ref _queue, value))
                {
                    UnhookQueue(old);
                    HookQueue(_queue);
                }
            }
        }
        /// <summary>
        /// Covers the collection and the slots already in it. Slots added later are attached by
        /// OnSlotsCollectionChanged.
        /// </summary>
        private void HookQueue(StagingQueue queue)
        {
            queue.Slots.CollectionChanged += OnSlotsCollectionChanged;
            foreach (var slot in queue.Slots)
                slot.PropertyChanged += OnSlotPropertyChanged;
        }

        private void UnhookQueue(StagingQueue queue)
        {
            queue.Slots.CollectionChanged -= OnSlotsCollectionChanged;
            foreach (var slot in queue.Slots)
                slot.PropertyChanged -= OnSlotPropertyChanged;
        }

        /// <summary>
        /// Keeps per-slot subscriptions in step with additions and removals. On a Move, both
        /// OldItems and NewItems hold the same slot, so it is detached and reattached and ends up
        /// with exactly one handler.
        /// </summary>
        private void OnSlotsCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.OldItems != null)
                foreach (StagingEntry slot in e.OldItems)
                    slot.PropertyChanged -= OnSlotPropertyChanged;
            if (e.NewItems != null)
                foreach (StagingEntry slot in e.NewItems)
                    slot.PropertyChanged += OnSlotPropertyChanged;
        }
        // Fires when a slot's dial-in is edited in the Next to Run strip.
        // Persists the change, and refreshes Next Pair if the edited slot is next to run.
        private void OnSlotPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Only dial-in edits matter here. Other property changes on a slot are ignored and
            // neither save nor notify.
            if (e.PropertyName != nameof(StagingEntry.LeftDialIn)
                && e.PropertyName != nameof(StagingEntry.RightDialIn))
                return;

            SaveQueue();

            // Only the head slot drives NextUpChanged, so a dial-in edit on any later slot is
            // saved without notifying listeners.
            if (sender is StagingEntry entry && _queue.Slots.Count > 0
                && ReferenceEquals(_queue.Slots[0], entry))
            {
                NotifyNextUp();
            }
        }
        /// <summary>
        /// Setting the value it already has does nothing. A real change raises SelectedSlot and
        /// pushes that slot's class into the editor.
        /// </summary>
        public int SelectedSlotIndex
        {
            get => _selectedSlotIndex;
            set
            {
                if (SetProperty(ref _selectedSlotIndex, value))
                {
                    OnPropertyChanged(nameof(SelectedSlot));
                    LoadSlotIntoEditor();
                }
            }
        }

        /// <summary>
        /// Returns null for -1 and for an index at or past the end, for example right after slots
        /// were removed.
        /// </summary>
        public StagingEntry? SelectedSlot =>
            _selectedSlotIndex >= 0 && _selectedSlotIndex < _queue.Slots.Count
                ? _queue.Slots[_selectedSlotIndex]
                : null;

        /// <summary>
        /// A change rebuilds ClassDrivers from _allDrivers for the new class.
        /// </summary>
        public string SelectedClassName
        {
            get => _selectedClassName;
            set
            {
                if (SetProperty(ref _selectedClassName, value))
                    FilterDriversByClass();
            }
        }

        public Driver? SelectedLeftDriver
        {
            get => _selectedLeftDriver;
            set => SetProperty(ref _selectedLeftDriver, value);
        }

        public Driver? SelectedRightDriver
        {
            get => _selectedRightDriver;
            set => SetProperty(ref _selectedRightDriver, value);
        }

        public string StatusMessage
        {
            get => _statusMessage;
            set => SetProperty(ref _statusMessage, value);
        }

        /// <summary>
        /// A plain setter with no notification and no reload. The caller must call LoadData
        /// afterwards to pull classes, drivers and the saved queue.
        /// </summary>
        public IDataService? Database
        {
            get => _database;
            set => _database = value;
        }

        public ICommand ShiftUpCommand { get; }
        public ICommand ClearSlotCommand { get; }
        public ICommand ClearAllCommand { get; }
        public ICommand AssignCommand { get; }
        public ICommand SwapLanesCommand { get; }
        public ICommand MoveLeftUpCommand { get; }
        public ICommand MoveLeftDownCommand { get; }
        public ICommand MoveRightUpCommand { get; }
        public ICommand MoveRightDownCommand { get; }
        public ICommand MoveSlotUpCommand { get; }
        public ICommand MoveSlotDownCommand { get; }

        /// <summary>
        /// The CanExecute lambdas read Queue and SelectedSlotIndex at query time, so they follow
        /// queue replacement. The starting empty queue is hooked here so that slots added before
        /// any reload still get handlers.
        /// </summary>
        public StagingViewModel(FileService fileService)
        {
            _fileService = fileService;

            ShiftUpCommand = new RelayCommand(OnShiftUp, () => Queue.Slots.Count > 0);
            ClearSlotCommand = new RelayCommand(OnClearSlot, () => SelectedSlotIndex >= 0);
            ClearAllCommand = new RelayCommand(OnClearAll, () => Queue.Slots.Count > 0);
            AssignCommand = new RelayCommand(OnAssign);
            SwapLanesCommand = new RelayCommand(OnSwapLanes, () => SelectedSlotIndex >= 0);
            // These commands take the slot itself as the command parameter. The slot-move commands
            // reuse CanMoveLane because they need the same bounds check.
            MoveLeftUpCommand = new RelayCommand(p => MoveLane(p, -1, true), p => CanMoveLane(p, -1));
            MoveLeftDownCommand = new RelayCommand(p => MoveLane(p, 1, true), p => CanMoveLane(p, 1));
            MoveRightUpCommand = new RelayCommand(p => MoveLane(p, -1, false), p => CanMoveLane(p, -1));
            MoveRightDownCommand = new RelayCommand(p => MoveLane(p, 1, false), p => CanMoveLane(p, 1));
            MoveSlotUpCommand = new RelayCommand(p => MoveSlot(p, -1), p => CanMoveLane(p, -1));
            MoveSlotDownCommand = new RelayCommand(p => MoveSlot(p, 1), p => CanMoveLane(p, 1));
            HookQueue(_queue);
        }

        // ── Staging list reorder (Left/Right Up/Down) ─────────────
        // Swaps only one lane's driver+dial between two slots, leaving the other
        // lane untouched.
        private bool CanMoveLane(object? p, int dir)
        {
            // A slot no longer in the queue gives IndexOf -1 and is rejected. With 3 slots, index
            // 2 and dir +1 give target 3, which is out of range, so Down is disabled on the last
            // slot and Up on the first.
            if (p is not StagingEntry slot) return false;
            int index = _queue.Slots.IndexOf(slot);
            int target = index + dir;
            return index >= 0 && target >= 0 && target < _queue.Slots.Count;
        }

        private void MoveLane(object? param, int dir, bool leftLane)
        {
            // The bounds are checked again because Execute can be invoked without a prior
            // CanExecute.
            if (param is not StagingEntry slot) return;
            int index = _queue.Slots.IndexOf(slot);
            int target = index + dir;
            if (index < 0 || target < 0 || target >= _queue.Slots.Count) return;

            var current = _queue.Slots[index];
            var other = _queue.Slots[target];

            // A tuple swap exchanges driver and dial-in of one lane only. ClassName and the other
            // lane stay with their slot, so a lane move can pair drivers from different classes.
            if (leftLane)
            {
                (current.LeftDriver, other.LeftDriver) = (other.LeftDriver, current.LeftDriver);
                (current.LeftDialIn, other.LeftDialIn) = (other.LeftDialIn, current.LeftDialIn);
            }
            else
            {
                (current.RightDriver, other.RightDriver) = (other.RightDriver, current.RightDriver);
                (current.RightDialIn, other.RightDialIn) = (other.RightDialIn, current.RightDialIn);
            }

            SaveQueue();
            NotifyQueueChanged();
            // Next-up listeners are told only when the head slot took part in the swap.
            if (index == 0 || target == 0) NotifyNextUp();
            StatusMessage = (leftLane ? "Left" : "Right") + " lane reordered";
        }

        private void MoveSlot(object? param, int dir)
        {
            if (param is not StagingEntry slot) return;
            int index = _queue.Slots.IndexOf(slot);
            int target = index + dir;
            if (index < 0 || target < 0 || target >= _queue.Slots.Count) return;
            // ObservableCollection.Move moves the whole entry, class and both lanes, and raises a
            // Move change rather than a remove and add.
            _queue.Slots.Move(index, target);
            SaveQueue();
            NotifyQueueChanged();
            if (index == 0 || target == 0) NotifyNextUp();
            StatusMessage = $"Slot {index + 1} moved {(dir < 0 ? "up" : "down")}";
        }

        public void LoadData()
        {
            // Classes and drivers are reset before reloading. Without a database both stay empty,
            // while the current queue and overflow are left as they are.
            Classes.Clear();
            _allDrivers = new List<Driver>();

            if (_database != null)
            {
                foreach (var c in DatabaseModelMapper.LoadClasses(_database))
                    Classes.Add(c);
                _allDrivers = DatabaseModelMapper.LoadDrivers(_database);
                LoadQueueFromDatabase();
            }

            // Raised explicitly because LoadQueueFromDatabase keeps the old queue when there is no
            // active event. Bindings refresh either way.
            OnPropertyChanged(nameof(Queue));
            StatusMessage = $"Staging queue loaded — {_queue.Slots.Count} pair(s)";
        }

        private void LoadQueueFromDatabase()
        {
            // Called only from LoadData inside its null check on _database.
            var evt = _database!.GetActiveEvent();
            // With no active event, the current queue and overflow state are left unchanged.
            if (evt == null) return;

            var rawSlots = _database.GetStagingQueue(evt.Id);
            var queue = new StagingQueue();
            // Rows are restored in SlotNumber order. Rows with no class and no drivers are
            // dropped, and missing references come back as the "- none -" placeholder, which
            // SaveQueue maps back to no driver id.
            foreach (var slot in rawSlots.OrderBy(s => s.SlotNumber))
            {
                if (slot.ClassId == null && slot.LeftDriverId == null && slot.RightDriverId == null)
                    continue;
                queue.Slots.Add(new StagingEntry
                {
                    ClassName = slot.Class?.Name ?? "- none -",
                    LeftDriver = slot.LeftDriver?.Name ?? "- none -",
                    RightDriver = slot.RightDriver?.Name ?? "- none -",
                    LeftDialIn = slot.LeftDialIn,
                    RightDialIn = slot.RightDialIn
                });
            }
            // Assigning through the property moves the slot subscriptions onto the rebuilt queue.
            Queue = queue;

            // Restore any pending bracket overflow that was in-flight when the
            // previous session ended. This list gets refilled into staging as
            // pairings advance, just like in LoadBracketToQueue.
            LoadPendingBracketFromDatabase();
        }

        // Shape used to round-trip the pending bracket overflow queue through
        // a config row.
        private record PersistedPendingBracket(
            string BracketName,
            List<StagingEntry> Entries);

        /// <summary>
        /// The round-class markers use keys separate from the bracket JSON, so they persist even
        /// when the bracket row is blanked.
        /// </summary>
        private const string PendingBracketConfigKey = "staging.pending_bracket";
        private const string PendingNoLadderClassKey = "staging.pending_noladder_class";
        private const string PendingChicagoClassKey = "staging.pending_chicago_class";

        // Restores _pendingFromBracket, LoadedBracketName and the loaded round
        // classes from config. Staging simply starts with zero pending pairs when
        // the bracket row is absent, empty, or fails to parse.
        private void LoadPendingBracketFromDatabase()
        {
            // The overflow and bracket name are reset before reading, so an absent or unparsable
            // row leaves nothing pending. Stale entries from an earlier load cannot linger.
            _pendingFromBracket.Clear();
            LoadedBracketName = string.Empty;
            if (_database == null) return;

            // The class markers are restored before the bracket row is checked, so they come back
            // even when no bracket row exists.
            LoadedNoLadderClass = _database.GetConfig(PendingNoLadderClassKey, string.Empty) ?? string.Empty;
            LoadedChicagoClass = _database.GetConfig(PendingChicagoClassKey, string.Empty) ?? string.Empty;

            var raw = _database.GetConfig(PendingBracketConfigKey, string.Empty);
            if (string.IsNullOrWhiteSpace(raw)) return;

            try
            {
                // Deserialize returns null for a JSON null literal, which is treated like an
                // absent row. Entries are enqueued in stored order, which keeps the FIFO order
                // they were saved in.
                var payload = JsonSerializer.Deserialize<PersistedPendingBracket>(raw);
                if (payload == null) return;
                foreach (var entry in payload.Entries)
                    _pendingFromBracket.Enqueue(entry);
                LoadedBracketName = payload.BracketName;
            }
            catch (Exception ex)
            {
                AppLogger.Warning("Staging",
                    $"Failed to rehydrate pending bracket: {ex.Message}");
                // Row stays — if the shape is wrong, the next save will
                // overwrite it cleanly. Better than silently dropping pairs.
            }
        }

        // Persists _pendingFromBracket, LoadedBracketName and the loaded round
        // classes so a mid-event restart can resume the overflow feed. Clears the
        // bracket row when nothing is pending so there's no stale snapshot lying around.
        private void SavePendingBracketToDatabase()
        {
            if (_database == null) return;

            // Both class markers are written on every save, whether or not anything is pending.
            _database.SetConfig(PendingNoLadderClassKey, LoadedNoLadderClass);
            _database.SetConfig(PendingChicagoClassKey, LoadedChicagoClass);

            // The row is blanked only when nothing is pending and no bracket name is set. Once a
            // bracket's overflow has drained while its last pairs are still visible, a row with an
            // empty Entries list is kept so the bracket name restores.
            if (_pendingFromBracket.Count == 0 && string.IsNullOrEmpty(LoadedBracketName))
            {
                _database.SetConfig(PendingBracketConfigKey, string.Empty);
                return;
            }

            // Enumerating a Queue runs from head to tail, so the saved list keeps dequeue order.
            var payload = new PersistedPendingBracket(
                LoadedBracketName,
                _pendingFromBracket.ToList());
            var json = JsonSerializer.Serialize(payload);
            _database.SetConfig(PendingBracketConfigKey, json,
                description: "Overflow pairings from a loaded ladder bracket (auto-fed into staging as queue advances)");
        }
        private void FilterDriversByClass()
        {
            // The match is case-insensitive and keeps only active drivers. An empty class name
            // matches drivers whose ClassName is also empty.
            ClassDrivers.Clear();
            foreach (var d in _allDrivers)
            {
                if (string.Equals(d.ClassName, SelectedClassName, StringComparison.OrdinalIgnoreCase) && d.IsActive)
                    ClassDrivers.Add(d);
            }
        }

        private void LoadSlotIntoEditor()
        {
            // Setting SelectedClassName here also refilters ClassDrivers, if the value changes.
            if (SelectedSlot == null)
            {
                // No selection — drop the editor back to blank defaults.
                SelectedClassName = string.Empty;
                SelectedLeftDriver = null;
                SelectedRightDriver = null;
            }
            else if (!SelectedSlot.IsEmpty)
            {
                SelectedClassName = SelectedSlot.ClassName;
            }
        }

        private void OnAssign()
        {
            // A class is required, and the "- none -" placeholder counts as no class. Either
            // driver may be left unset, in which case that lane keeps StagingEntry's defaults.
            if (string.IsNullOrWhiteSpace(SelectedClassName) || SelectedClassName == "- none -")
            {
                StatusMessage = "Select a class first";
                return;
            }

            // Dial-ins are copied from the driver at assign time. Later changes to the driver
            // record do not reach this slot.
            var entry = new StagingEntry { ClassName = SelectedClassName };
            if (SelectedLeftDriver != null)
            {
                entry.LeftDriver = SelectedLeftDriver.Name;
                entry.LeftDialIn = SelectedLeftDriver.DialIn;
            }
            if (SelectedRightDriver != null)
            {
                entry.RightDriver = SelectedRightDriver.Name;
                entry.RightDialIn = SelectedRightDriver.DialIn;
            }

            // New entries always go to the end, with no check against BracketLoadBatchSize.
            _queue.Slots.Add(entry);
            int newIndex = _queue.Slots.Count - 1;

            SaveQueue();
            // Only the first slot affects next-up, so listeners are told only when the queue was
            // empty before this add.
            if (newIndex == 0)
                NotifyNextUp();
            StatusMessage = $"Slot {newIndex + 1} added: {SelectedClassName}";
        }

        private void OnSwapLanes()
        {
            // Names and dial-ins are swapped together so each dial-in stays with its driver. The
            // class is unaffected.
            if (SelectedSlot == null) return;
            var left = SelectedSlot.LeftDriver;
            var right = SelectedSlot.RightDriver;
            SelectedSlot.LeftDriver = right;
            SelectedSlot.RightDriver = left;
            var tmpDial = SelectedSlot.LeftDialIn;
            SelectedSlot.LeftDialIn = SelectedSlot.RightDialIn;
            SelectedSlot.RightDialIn = tmpDial;
            SaveQueue();
            if (SelectedSlotIndex == 0)
                NotifyNextUp();
            StatusMessage = $"Slot {SelectedSlotIndex + 1} lanes swapped";
        }

        private void OnShiftUp()
        {
            // The order matters. The refill follows the shift so the gap is filled, the
            // notification follows the refill so listeners see the new head, and the save comes
            // last so the stored queue and overflow match. Example: with 5 visible and 3 pending,
            // the shift leaves 4, the refill moves one in, and the result is 5 visible and 2
            // pending.
            _queue.ShiftUp();
            RefillFromBracket();
            NotifyQueueChanged();
            SaveQueue();
            StatusMessage = "Next pair removed from queue";
        }

        /// <summary>
        /// Called after the queue has been advanced outside this view model, so the
        /// overflow refill still runs and pairings keep flowing into staging.
        /// </summary>
        public void OnQueueAdvancedExternally()
        {
            // The same refill, notify and save sequence as OnShiftUp, without the shift itself.
            RefillFromBracket();
            NotifyQueueChanged();
            SaveQueue();
        }
        private void OnClearSlot()
        {
            // Removing a slot does not refill from the overflow; that happens only on a shift or
            // an external advance.
            if (SelectedSlot == null) return;
            int slot = SelectedSlotIndex;
            _queue.Slots.RemoveAt(slot);
            // Selection stays at the same index, clamped to the new end. Removing index 4 of 5
            // selects 3, while removing index 1 of 5 keeps 1, so SetProperty sees no change and
            // SelectedSlot is refreshed by NotifyQueueChanged instead.
            SelectedSlotIndex = _queue.Slots.Count > 0
                ? Math.Min(slot, _queue.Slots.Count - 1)
                : -1;
            NotifyQueueChanged();
            SaveQueue();
            StatusMessage = "Slot removed";
        }

        private void OnClearAll()
        {
            // Only the visible slots are cleared. The overflow and loaded markers stay and are
            // persisted, and the pending pairs enter on the next shift or external advance.
            _queue.Clear();
            SelectedSlotIndex = -1;
            NotifyQueueChanged();
            SaveQueue();
            StatusMessage = "Queue cleared";
        }

        private void NotifyQueueChanged()
        {
            // Raising Queue with the same instance makes bindings re-read it.
            OnPropertyChanged(nameof(Queue));
            OnPropertyChanged(nameof(SelectedSlot));
            NotifyNextUp();
        }

        /// <summary>
        /// Carries the head slot. Nothing is raised when the queue is empty.
        /// </summary>
        public event Action<StagingEntry>? NextUpChanged;

        public void NotifyNextUp()
        {
            if (_queue.Slots.Count > 0)
                NextUpChanged?.Invoke(_queue.Slots[0]);
        }

        /// <summary>
        /// Loads the open first-round pairings of a bracket into the staging queue.
        /// Byes and pairings whose winner already advanced are skipped. The first
        /// five pairings go into staging, the rest pend in _pendingFromBracket.
        /// Returns the number of pairings found.
        /// </summary>
        public int LoadBracketToQueue(BracketSnapshot snapshot, string className, string bracketName)
        {
            // A null snapshot returns 0 before any prompt.
            if (snapshot == null)
                return 0;

            // Replacing a non-empty queue or overflow needs confirmation, and No is the default
            // button. Declining leaves everything as it was.
            if (_queue.Slots.Count > 0 || _pendingFromBracket.Count > 0)
            {
                var answer = MessageBox.Show(
                    $"Loading bracket '{bracketName}' will clear the current staging queue " +
                    $"({_queue.Slots.Count} visible slot(s), {_pendingFromBracket.Count} pending). Continue?",
                    "Replace staging queue?",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning,
                    MessageBoxResult.No);
                if (answer != MessageBoxResult.Yes)
                {
                    StatusMessage = "Bracket load canceled — queue preserved";
                    return 0;
                }
            }

            // First-round slots in position order form pairings from consecutive positions, (0,1),
            // (2,3) and so on.
            var firstRound = snapshot.Slots
                .Where(s => s.Round == 0)
                .OrderBy(s => s.PositionInRound)
                .ToList();
            var secondRound = snapshot.Slots
                .Where(s => s.Round == 1)
                .ToDictionary(s => s.PositionInRound);
            // A case-insensitive name lookup. When several drivers share a name, the first one in
            // _allDrivers wins.
            var driversByName = _allDrivers
                .GroupBy(d => d.Name, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

            var entries = new List<StagingEntry>();
            // The loop steps by two. With an odd count, the last lead has no follower and is
            // skipped as missing.
            for (int i = 0; i < firstRound.Count; i += 2)
            {
                var lead = firstRound[i];
                var follower = i + 1 < firstRound.Count ? firstRound[i + 1] : null;
                // Pairing index i feeds round-1 position i / 2. For example, slots 4 and 5 feed
                // position 2, and a name already there marks the pairing as run.
                bool leadMissing = lead.IsBye || string.IsNullOrEmpty(lead.DriverName);
                bool followerMissing = follower == null || follower.IsBye || string.IsNullOrEmpty(follower.DriverName);
                if (leadMissing || followerMissing)
                    continue;

                // A winner already placed in the next round means this pairing has run.
                if (secondRound.TryGetValue(i / 2, out var advanced) && !string.IsNullOrEmpty(advanced.DriverName))
                    continue;

                var entry = new StagingEntry { ClassName = className };
                // A name with no matching driver is still staged with its bracket name and the
                // default dial-in. SaveQueue then finds no driver id for it.
                if (driversByName.TryGetValue(lead.DriverName, out var leftDriver))
                {
                    entry.LeftDriver = leftDriver.Name;
                    entry.LeftDialIn = leftDriver.DialIn;
                }
                else
                {
                    entry.LeftDriver = lead.DriverName;
                }

                if (follower != null && driversByName.TryGetValue(follower.DriverName, out var rightDriver))
                {
                    entry.RightDriver = rightDriver.Name;
                    entry.RightDialIn = rightDriver.DialIn;
                }
                else if (follower != null)
                {
                    entry.RightDriver = follower.DriverName;
                }
                entries.Add(entry);
            }

            // Reaching this point can follow a confirmed prompt. Nothing is cleared, and the
            // existing queue survives.
            if (entries.Count == 0)
            {
                StatusMessage = $"Bracket '{bracketName}': nothing to stage (all pairings complete or byes)";
                return 0;
            }

            // Both the overflow and the visible slots are cleared, so nothing from an earlier load
            // mixes in.
            _pendingFromBracket.Clear();
            _queue.Clear();

            // For example, 12 pairings give 5 staged slots and 7 pending.
            int firstFill = Math.Min(BracketLoadBatchSize, entries.Count);

            for (int i = 0; i < firstFill; i++)
                _queue.Slots.Add(entries[i]);

            for (int i = firstFill; i < entries.Count; i++)
                _pendingFromBracket.Enqueue(entries[i]);

            // Marks this bracket as the active load and blanks the round markers.
            LoadedBracketName = bracketName;
            LoadedNoLadderClass = string.Empty;
            LoadedChicagoClass = string.Empty;
            // The head slot is selected so the editor shows the first pairing.
            SelectedSlotIndex = _queue.Slots.Count > 0 ? 0 : -1;
            NotifyQueueChanged();
            SaveQueue();

            int pendingCount = _pendingFromBracket.Count;
            StatusMessage = pendingCount > 0
                ? $"Loaded '{bracketName}': {firstFill} staged, {pendingCount} pending (auto-fed)"
                : $"Loaded '{bracketName}': {firstFill} staged";
            // Returns the number of pairings found, which can exceed the number staged.
            return entries.Count;
        }

        /// <summary>
        /// No-ladder equivalent of LoadBracketToQueue. Same overflow model —
        /// first five pairings go into staging, the rest pend in
        /// _pendingFromBracket and refill FIFO as the queue advances.
        /// </summary>
        public int LoadNoLadderToQueue(
            string className,
            List<(string leadName, string follower)> pairs)
        {
            // Unlike the bracket load, every pair passed in is staged. There is no bye or
            // already-run filtering.
            if (pairs == null || pairs.Count == 0)
                return 0;

            if (_queue.Slots.Count > 0 || _pendingFromBracket.Count > 0)
            {
                var answer = MessageBox.Show(
                    $"Loading round pairings for '{className}' will clear the current staging queue " +
                    $"({_queue.Slots.Count} visible slot(s), {_pendingFromBracket.Count} pending). Continue?",
                    "Replace staging queue?",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning,
                    MessageBoxResult.No);
                if (answer != MessageBoxResult.Yes)
                {
                    StatusMessage = "Round load canceled — queue preserved";
                    return 0;
                }
            }

            // This uses the same case-insensitive, first-wins name lookup as LoadBracketToQueue.
            var driversByName = _allDrivers
                .GroupBy(d => d.Name, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

            var entries = new List<StagingEntry>();
            foreach (var (leadName, follower) in pairs)
            {
                var entry = new StagingEntry { ClassName = className };
                if (driversByName.TryGetValue(leadName, out var leftDriver))
                {
                    entry.LeftDriver = leftDriver.Name;
                    entry.LeftDialIn = leftDriver.DialIn;
                }
                else
                {
                    entry.LeftDriver = leadName;
                }

                if (driversByName.TryGetValue(follower, out var rightDriver))
                {
                    entry.RightDriver = rightDriver.Name;
                    entry.RightDialIn = rightDriver.DialIn;
                }
                else
                {
                    entry.RightDriver = follower;
                }
                entries.Add(entry);
            }

            _pendingFromBracket.Clear();
            _queue.Clear();

            int firstFill = Math.Min(BracketLoadBatchSize, entries.Count);

            for (int i = 0; i < firstFill; i++)
                _queue.Slots.Add(entries[i]);

            for (int i = firstFill; i < entries.Count; i++)
                _pendingFromBracket.Enqueue(entries[i]);

            // Marks a no-ladder round and blanks the other two markers.
            LoadedBracketName = string.Empty;
            LoadedChicagoClass = string.Empty;
            LoadedNoLadderClass = className;
            SelectedSlotIndex = _queue.Slots.Count > 0 ? 0 : -1;
            NotifyQueueChanged();
            SaveQueue();

            int pendingCount = _pendingFromBracket.Count;
            StatusMessage = pendingCount > 0
                ? $"Loaded '{className}' round: {firstFill} staged, {pendingCount} pending (auto-fed)"
                : $"Loaded '{className}' round: {firstFill} staged";
            // Returns the number of pairs passed in, all of which were staged or queued.
            return entries.Count;
        }

        /// <summary>
        /// Chicago-Shootout equivalent of LoadNoLadderToQueue. Same overflow model
        /// — first five pairings go into staging, the rest pend in
        /// _pendingFromBracket and refill FIFO as the queue advances.
        /// The caller passes already-resolved (lead, follower) name pairs; the
        /// separate entry point differs in the status-bar wording and the
        /// LoadedChicagoClass bookkeeping.
        /// </summary>
        public int LoadChicagoToQueue(
            string className,
            List<(string leadName, string follower)> pairs)
        {
            // Apart from the prompt text, the status wording and which marker is set, this follows
            // LoadNoLadderToQueue step for step.
            if (pairs == null || pairs.Count == 0)
                return 0;

            if (_queue.Slots.Count > 0 || _pendingFromBracket.Count > 0)
            {
                var answer = MessageBox.Show(
                    $"Loading Chicago Shootout pairings for '{className}' will clear the current staging queue " +
                    $"({_queue.Slots.Count} visible slot(s), {_pendingFromBracket.Count} pending). Continue?",
                    "Replace staging queue?",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning,
                    MessageBoxResult.No);
                if (answer != MessageBoxResult.Yes)
                {
                    StatusMessage = "Round load canceled — queue preserved";
                    return 0;
                }
            }

            var driversByName = _allDrivers
                .GroupBy(d => d.Name, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

            var entries = new List<StagingEntry>();
            foreach (var (leadName, follower) in pairs)
            {
                var entry = new StagingEntry { ClassName = className };
                if (driversByName.TryGetValue(leadName, out var leftDriver))
                {
                    entry.LeftDriver = leftDriver.Name;
                    entry.LeftDialIn = leftDriver.DialIn;
                }
                else
                {
                    entry.LeftDriver = leadName;
                }

                if (driversByName.TryGetValue(follower, out var rightDriver))
                {
                    entry.RightDriver = rightDriver.Name;
                    entry.RightDialIn = rightDriver.DialIn;
                }
                else
                {
                    entry.RightDriver = follower;
                }
                entries.Add(entry);
            }

            _pendingFromBracket.Clear();
            _queue.Clear();

            int firstFill = Math.Min(BracketLoadBatchSize, entries.Count);

            for (int i = 0; i < firstFill; i++)
                _queue.Slots.Add(entries[i]);

            for (int i = firstFill; i < entries.Count; i++)
                _pendingFromBracket.Enqueue(entries[i]);

            LoadedBracketName = string.Empty;
            LoadedNoLadderClass = string.Empty;
            // Marks a Chicago round and blanks the other two markers.
            LoadedChicagoClass = className;
            SelectedSlotIndex = _queue.Slots.Count > 0 ? 0 : -1;
            NotifyQueueChanged();
            SaveQueue();

            int pendingCount = _pendingFromBracket.Count;
            StatusMessage = pendingCount > 0
                ? $"Loaded '{className}' Chicago round: {firstFill} staged, {pendingCount} pending (auto-fed)"
                : $"Loaded '{className}' Chicago round: {firstFill} staged";
            return entries.Count;
        }

        // Tops the visible slots back up from the pending overflow. Once the
        // overflow is drained, the loaded bracket/round markers are cleared.
        private void RefillFromBracket()
        {
            // Tops up only to BracketLoadBatchSize. For example, 2 visible and 4 pending become 5
            // visible and 1 pending, while a queue already at five or more takes nothing.
            while (_queue.Slots.Count < BracketLoadBatchSize && _pendingFromBracket.Count > 0)
                _queue.Slots.Add(_pendingFromBracket.Dequeue());

            // The markers clear once the overflow is empty and the queue has run dry, so they hold
            // until the load's last pair has run.
            if (_pendingFromBracket.Count == 0 && _queue.Slots.Count == 0)
            {
                if (!string.IsNullOrEmpty(LoadedBracketName))
                    LoadedBracketName = string.Empty;
                if (!string.IsNullOrEmpty(LoadedNoLadderClass))
                    LoadedNoLadderClass = string.Empty;
                if (!string.IsNullOrEmpty(LoadedChicagoClass))
                    LoadedChicagoClass = string.Empty;
            }
        }

        private void SaveQueue()
        {
            // Without a database or an active event, nothing is written, including the overflow.
            if (_database == null) return;

            var evt = _database.GetActiveEvent();
            if (evt == null) return;

            // The overflow and markers are written before the slots.
            SavePendingBracketToDatabase();

            // Classes and drivers are read fresh from the database rather than from _allDrivers.
            var classes = _database.GetClasses();
            var drivers = _database.GetDrivers();
            var rows = new List<StagingSlotEntity>(_queue.Slots.Count);
            for (int i = 0; i < _queue.Slots.Count; i++)
            {
                var slot = _queue.Slots[i];
                // Names resolve to ids case-insensitively, taking the first match. A name with no
                // match stores a null id, so on reload that lane shows "- none -" and its name is
                // gone.
                var raceClass = classes.FirstOrDefault(c =>
                    string.Equals(c.Name, slot.ClassName, StringComparison.OrdinalIgnoreCase));
                var leftDriver = slot.LeftDriver != "- none -"
                    ? drivers.FirstOrDefault(d => string.Equals(d.Name, slot.LeftDriver, StringComparison.OrdinalIgnoreCase))
                    : null;
                var rightDriver = slot.RightDriver != "- none -"
                    ? drivers.FirstOrDefault(d => string.Equals(d.Name, slot.RightDriver, StringComparison.OrdinalIgnoreCase))
                    : null;

                // SlotNumber is 1-based and follows the current visible order.
                rows.Add(new StagingSlotEntity
                {
                    EventId = evt.Id,
                    SlotNumber = i + 1,
                    ClassId = raceClass?.Id,
                    LeftDriverId = leftDriver?.Id,
                    RightDriverId = rightDriver?.Id,
                    LeftDialIn = slot.LeftDialIn,
                    RightDialIn = slot.RightDialIn
                });
            }
            // Replaces all staging rows for the event with exactly these rows, so removed slots
            // vanish from storage.
            _database.ReplaceStagingQueue(evt.Id, rows);
        }
    }
}
