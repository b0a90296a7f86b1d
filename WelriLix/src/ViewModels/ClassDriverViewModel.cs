/*
 * Backs a WPF screen that edits race classes and their drivers. It holds observable Classes and
 * Drivers lists, plus FilteredDrivers, which is rebuilt from the selected class and the search
 * text. The selected class is copied into text and index editor fields, and BuildClassFromEditor
 * validates those fields back into a new RaceClass. Each add, update, move, toggle or delete
 * command changes the in-memory lists and then writes that one change through IDataService at
 * once, while SaveAll flushes both lists and deletes stored rows that are no longer in memory. One
 * dirty flag for the class form and one for the selected driver feed a Yes/No/Cancel prompt, which
 * the selection setters raise before moving away. A set of suppression flags lets programmatic
 * loads and selections skip that prompt.
 */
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

namespace WelriLix.ViewModels
{
    /// <summary>
    /// ViewModel for Class/Driver management.
    /// </summary>
    public class ClassDriverViewModel : ViewModelBase, IUnsavedEditGuard
    {
        private readonly FileService _fileService;
        /// <summary>
        /// Data source for every load and write. When it is null, LoadData leaves both lists empty
        /// and each persist or delete method returns without touching storage.
        /// </summary>
        private IDataService? _database;

        /// <summary>True while the class editor or the selected driver has unsaved edits.</summary>
        public bool HasUnsavedEdits => _classFormDirty || _driverDirty;

        /// <summary>
        /// Asks about the class form first, then about the selected driver. Because &amp;&amp;
        /// short-circuits, Cancel on the class prompt skips the driver prompt, and true comes back
        /// only when both sides end up clean, saved or discarded.
        /// </summary>
        public bool ConfirmProceedWithUnsaved()
            => ConfirmProceedClass() && ConfirmProceedDriver();

        // ----- Unsaved-changes confirmation -----
        //
        // The class form and the selected driver's inline grid row are
        // separate descriptors, so each prompts on its own. The prompt
        // is explicit — unsaved edits are never discarded silently.
        private bool ConfirmProceedClass()
        {
            // Returns true without a dialog when the form is clean or a prompt is already open.
            // The flag is reset in finally so an exception from a save cannot suppress every later
            // prompt.
            if (_inUnsavedPrompt || !_classFormDirty) return true;
            _inUnsavedPrompt = true;
            try { return PromptForClass(); }
            finally { _inUnsavedPrompt = false; }
        }

        private bool PromptForClass()
        {
            // Cancel is the default button, so pressing Enter keeps the user where they are, and
            // closing the box gives Cancel as well.
            var result = MessageBox.Show(
                $"You have unsaved changes to class \"{EditClassName}\".\n\n" +
                "Save them before continuing?",
                "Unsaved changes",
                MessageBoxButton.YesNoCancel,
                MessageBoxImage.Warning,
                MessageBoxResult.Cancel);

            // With no selected class, the form holds a class not yet in the list, so it is added
            // instead of updated. Either call returns false when validation fails, which the
            // caller treats like Cancel, and the selection does not move.
            if (result == MessageBoxResult.Yes)
                return SelectedClass != null ? OnUpdateClass() : OnAddClass();

            // Reloads the form from the selected class; PopulateClassEditor clears the dirty flag
            // itself.
            if (result == MessageBoxResult.No)
                return DiscardClassEdits();

            return false; // Cancel — stay on the current selection
        }

        private bool ConfirmProceedDriver()
        {
            // Same pattern as the class prompt. It shares _inUnsavedPrompt, so at most one dialog
            // is open across both prompts.
            if (_inUnsavedPrompt || !_driverDirty) return true;
            _inUnsavedPrompt = true;
            try { return PromptForDriver(); }
            finally { _inUnsavedPrompt = false; }
        }

        private bool PromptForDriver()
        {
            var result = MessageBox.Show(
                $"You have unsaved changes to driver \"{SelectedDriver?.Name}\".\n\n" +
                "Save them before continuing?",
                "Unsaved changes",
                MessageBoxButton.YesNoCancel,
                MessageBoxImage.Warning,
                MessageBoxResult.Cancel);

            // OnUpdateDriver returns false for a blank name, which leaves the driver dirty and the
            // selection unchanged.
            if (result == MessageBoxResult.Yes)
                return OnUpdateDriver();

            if (result == MessageBoxResult.No)
                return DiscardDriverEdits();

            return false; // Cancel
        }

        /// <summary>
        /// Reverts the class editor to the selected class's stored
        /// values, discarding unsaved edits.
        /// </summary>
        private bool DiscardClassEdits()
        {
            // PopulateClassEditor resets _classFormDirty in its finally block, so nothing more is
            // needed to mark the form clean.
            PopulateClassEditor();
            return true;
        }

        /// <summary>
        /// Reverts the selected driver to its stored values (reloaded
        /// from the database), discarding unsaved grid edits. Drivers
        /// without a database record remain as edited.
        /// </summary>
        private bool DiscardDriverEdits()
        {
            // Only drivers that already have a database row can be restored. A new driver (DbId 0)
            // or one whose row is gone keeps its edits, yet the dirty flag below is still cleared.
            if (_database != null && _selectedDriver is Driver d && d.DbId > 0)
            {
                var stored = _database.GetDriver(d.DbId);
                if (stored != null)
                {
                    // Each assignment below raises PropertyChanged on the selected driver, which
                    // would otherwise set _driverDirty again through OnSelectedDriverChanged.
                    _suppressDriverDirty = true;
                    d.Name = stored.Name;
                    d.Number = stored.Number;
                    d.DialIn = stored.DialIn;
                    d.IsActive = stored.IsActive;
                    d.Custom1 = stored.Custom1;
                    d.Custom2 = stored.Custom2;
                    d.Custom3 = stored.Custom3;
                    d.Custom4 = stored.Custom4;
                    d.Custom5 = stored.Custom5;
                    d.Custom6 = stored.Custom6;
                    d.Custom7 = stored.Custom7;
                    _suppressDriverDirty = false;
                }
            }
            _driverDirty = false;
            return true;
        }
        /// <summary>
        /// Supplies TrackRaceLength, the race-length default for an empty class form; 1320 is used
        /// when Config is null.
        /// </summary>
        public Models.AppConfiguration? Config { get; set; }

        /// <summary>
        /// Plain assignment that loads nothing by itself, so LoadData must be called afterwards to
        /// fill the lists.
        /// </summary>
        public IDataService? Database
        {
            get => _database;
            set => _database = value;
        }

        // ----- Collections -----
        public ObservableCollection<RaceClass> Classes { get; } = new();
        /// <summary>
        /// Drivers of every class. FilteredDrivers is the subset that FilterDriversByClass rebuilds
        /// from this list.
        /// </summary>
        public ObservableCollection<Driver> Drivers { get; } = new();
        public ObservableCollection<Driver> FilteredDrivers { get; } = new();

        // ----- Class editor option lists (for UI binding) -----
        public static (string Label, string Code)[] TreeTypes => RaceClass.TreeTypes;
        /// <summary>
        /// Each option list forwards a static array from RaceClass. The matching Edit...Index
        /// property holds a position in that array, and BuildClassFromEditor turns the position
        /// back into its Code or Feet value.
        /// </summary>
        public static (string Label, string Code)[] LadderSeedOptions => RaceClass.LadderSeedOptions;
        public static (string Label, string Code)[] MaxLossesOptions => RaceClass.MaxLossesOptions;
        public static (string Label, string Code)[] QuickTypeOptions => RaceClass.QuickTypeOptions;
        public static (string Label, string Code)[] CSelimTypeOptions => RaceClass.CSelimTypeOptions;
        public static (string Label, string Code)[] ClassIndexOptions => RaceClass.ClassIndexOptions;
        public static (string Label, string Code)[] LadderSortOptions => RaceClass.LadderSortOptions;
        public static (string Label, string Code)[] AutostartOptions => RaceClass.AutostartOptions;
        public static (string Label, int Feet)[] RaceLengthOptions => RaceClass.RaceLengthOptions;

        // ----- Class editor index bindings -----
        private int _editTreeTypeIndex;
        /// <summary>
        /// Positions in the option arrays. They can fall outside the array, for example -1 from a
        /// combo box with no selection, so BuildClassFromEditor clamps each one before indexing.
        /// </summary>
        private int _editLadderSeedIndex;
        private int _editMaxLossesIndex;
        private int _editQuickTypeIndex;
        private int _editCSelimTypeIndex;
        private int _editClassIndexIndex;
        private int _editLadderSortIndex;
        private int _editAutostartIndex;
        private int _editRaceLengthIndex;
        private bool _editCrosstalk;
        /// <summary>
        /// True from the moment OnSaveAll queues a save until PerformSave finishes, so a second
        /// request is ignored.
        /// </summary>
        private bool _isSaving;

        /// <summary>
        /// Every form property's name starts with "Edit", which is what the constructor's handler
        /// watches to mark the class form dirty.
        /// </summary>
        public int EditRaceLengthIndex { get => _editRaceLengthIndex; set => SetProperty(ref _editRaceLengthIndex, value); }
        public bool EditCrosstalk { get => _editCrosstalk; set => SetProperty(ref _editCrosstalk, value); }

        // ----- Selection & properties -----
        private RaceClass? _selectedClass;
        public RaceClass? SelectedClass
        {
            get => _selectedClass;
            set
            {
                if (_selectedClass == value) return;
                // Switching class refilters the driver list, so both the class form and the
                // selected driver are checked. _internalSelect skips the prompt for selections
                // made by the add, update, delete and sort paths.
                if (!_internalSelect && HasUnsavedEdits && !ConfirmProceedWithUnsaved())
                {
                    // Raising PropertyChanged without changing the field makes the bound control
                    // read the old class back, which undoes the user's click in the view.
                    OnPropertyChanged(nameof(SelectedClass));
                    return;
                }
                // _suppressRepopulate is set only while Classes is being reordered, when the
                // editor already holds the right values.
                if (SetProperty(ref _selectedClass, value) && !_suppressRepopulate)
                {
                    // The previous value is restored rather than cleared, so a call nested inside
                    // another internal operation leaves that operation's flag intact.
                    bool prev = _internalSelect;
                    _internalSelect = true;
                    try
                    {
                        // Both calls run as internal selections, so any driver selection change
                        // they cause does not prompt after the class change has been confirmed.
                        PopulateClassEditor();
                        FilterDriversByClass();
                    }
                    finally { _internalSelect = prev; }
                }
            }
        }

        private Driver? _selectedDriver;
        public Driver? SelectedDriver
        {
            get => _selectedDriver;
            set
            {
                if (_selectedDriver == value) return;
                // Only the driver flag is checked here, because changing drivers leaves the class
                // form untouched.
                if (!_internalSelect && _driverDirty && !ConfirmProceedDriver())
                {
                    OnPropertyChanged(nameof(SelectedDriver));
                    return;
                }
                // The change handler follows the selection. It is detached from the outgoing
                // driver so edits there stop counting, then attached to the new one.
                if (_selectedDriver != null)
                    _selectedDriver.PropertyChanged -= OnSelectedDriverChanged;

                SetProperty(ref _selectedDriver, value);

                if (_selectedDriver != null)
                    _selectedDriver.PropertyChanged += OnSelectedDriverChanged;

                // Reset on every accepted switch, internal ones included, so edits on the outgoing
                // driver are not carried over. On the user path the prompt has already saved or
                // discarded them.
                _driverDirty = false;
            }
        }

        private void OnSelectedDriverChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Any property change on the selected driver counts, including grid edits and the
            // cleaning assignments in OnUpdateDriver. Methods that save afterwards clear the flag
            // themselves.
            if (!_suppressDriverDirty)
                _driverDirty = true;
        }

        private string _driverSearchText = string.Empty;
        public string DriverSearchText
        {
            get => _driverSearchText;
            // Refilters on every keystroke, using both the selected class and this text.
            set { if (SetProperty(ref _driverSearchText, value)) FilterDriversByClass(); }
        }

        // ----- Class editor fields -----
        private string _editClassName = string.Empty;
        public string EditClassName { get => _editClassName; set => SetProperty(ref _editClassName, value); }

        /// <summary>
        /// Min and Max ET are held as text with three decimals. BuildClassFromEditor parses them,
        /// and text that does not parse becomes 0.
        /// </summary>
        private string _editMinET = "0.000";
        public string EditMinET { get => _editMinET; set => SetProperty(ref _editMinET, value); }

        private string _editMaxET = "0.000";
        public string EditMaxET { get => _editMaxET; set => SetProperty(ref _editMaxET, value); }

        public int EditTreeTypeIndex { get => _editTreeTypeIndex; set => SetProperty(ref _editTreeTypeIndex, value); }
        public int EditLadderSeedIndex { get => _editLadderSeedIndex; set => SetProperty(ref _editLadderSeedIndex, value); }
        public int EditMaxLossesIndex { get => _editMaxLossesIndex; set => SetProperty(ref _editMaxLossesIndex, value); }
        public int EditQuickTypeIndex { get => _editQuickTypeIndex; set => SetProperty(ref _editQuickTypeIndex, value); }
        public int EditCSelimTypeIndex { get => _editCSelimTypeIndex; set => SetProperty(ref _editCSelimTypeIndex, value); }
        public int EditClassIndexIndex { get => _editClassIndexIndex; set => SetProperty(ref _editClassIndexIndex, value); }
        public int EditLadderSortIndex { get => _editLadderSortIndex; set => SetProperty(ref _editLadderSortIndex, value); }
        public int EditAutostartIndex { get => _editAutostartIndex; set => SetProperty(ref _editAutostartIndex, value); }

        /// <summary>
        /// Auto-start times are edited in "S.t" form, such as "1.5", and stored as two digits, such
        /// as "15". FormatAutostartTime and ParseAutostartTime convert between the two.
        /// </summary>
        private string _editAutostartSTG = "0.0";
        public string EditAutostartSTG { get => _editAutostartSTG; set => SetProperty(ref _editAutostartSTG, value); }

        private string _editAutostartGO = "0.0";
        public string EditAutostartGO { get => _editAutostartGO; set => SetProperty(ref _editAutostartGO, value); }

        /// <summary>
        /// Timeout is edited as whole seconds and stored as two characters after padding, for
        /// example "05".
        /// </summary>
        private string _editAutostartOUT = "00";
        public string EditAutostartOUT { get => _editAutostartOUT; set => SetProperty(ref _editAutostartOUT, value); }

        // ----- Status -----
        private bool _hasUnsavedChanges;
        /// <summary>
        /// Cleared after each successful single write, delete or load. A failed write leaves it as
        /// it was.
        /// </summary>
        public bool HasUnsavedChanges
        {
            get => _hasUnsavedChanges;
            set => SetProperty(ref _hasUnsavedChanges, value);
        }
        public bool IsSaving { get => _isSaving; set => SetProperty(ref _isSaving, value); }

        private string _statusMessage = string.Empty;
        public string StatusMessage
        {
            get => _statusMessage;
            set => SetProperty(ref _statusMessage, value);
        }

        // ----- Commands -----
        public ICommand AddClassCommand { get; }
        public ICommand UpdateClassCommand { get; }
        public ICommand DeleteClassCommand { get; }
        public ICommand AddDriverCommand { get; }
        public ICommand UpdateDriverCommand { get; }
        public ICommand DeleteDriverCommand { get; }
        public ICommand MoveDriverCommand { get; }
        public ICommand ToggleActiveCommand { get; }

        // ----- Constructor -----
        public ClassDriverViewModel(FileService fileService)
        {
            _fileService = fileService;

            // The bool-returning save methods are wrapped in lambdas that drop the result; only
            // the unsaved-changes prompts use it.
            AddClassCommand = new RelayCommand(_ => OnAddClass());
            UpdateClassCommand = new RelayCommand(() => OnUpdateClass(), () => SelectedClass != null);
            DeleteClassCommand = new RelayCommand(OnDeleteClass, () => SelectedClass != null);
            AddDriverCommand = new RelayCommand(OnAddDriver);
            UpdateDriverCommand = new RelayCommand(() => OnUpdateDriver(), () => SelectedDriver != null);
            DeleteDriverCommand = new RelayCommand(OnDeleteDriver, () => SelectedDriver != null);
            // Move is enabled only while a driver is selected and the command parameter is a
            // string naming the target class.
            MoveDriverCommand = new RelayCommand(OnMoveDriver, CanMoveDriver);
            ToggleActiveCommand = new RelayCommand(OnToggleActive, () => SelectedDriver != null);
            // Class-editor field changes count as unsaved edits.
            // _suppressClassDirty mutes this for programmatic loads.
            PropertyChanged += (_, e) =>
            {
                if (_suppressClassDirty) return;
                var name = e.PropertyName;
                // Matching is by name prefix, ordinal and case-sensitive. Any new property
                // starting with "Edit" will mark the form dirty, and a form property named any
                // other way will not.
                if (name != null && name.StartsWith("Edit", System.StringComparison.Ordinal))
                    _classFormDirty = true;
            };
        }

        /// <summary>
        /// Load all data from the database via the mapper into the two
        /// observable collections that the DataGrids bind against.
        /// </summary>
        public void LoadData()
        {
            // Replaces both lists wholesale and clears the dirty flags without prompting, so
            // unsaved edits are dropped. SelectedClass and the editor fields are left as they
            // were.
            Classes.Clear();
            Drivers.Clear();

            if (_database != null)
            {
                foreach (var c in DatabaseModelMapper.LoadClasses(_database))
                    Classes.Add(c);

                foreach (var d in DatabaseModelMapper.LoadDrivers(_database))
                    Drivers.Add(d);
            }

            // Rebuilds the filtered list from the current class and search text, because clearing
            // Drivers did not touch it.
            FilterDriversByClass();
            HasUnsavedChanges = false;
            _classFormDirty = false;
            _driverDirty = false;
            // The counts reflect what was read. They are both 0 when no database is set.
            StatusMessage = $"Loaded {Classes.Count} classes, {Drivers.Count} drivers";
        }

        // Set while the editor is populated programmatically, so the
        // property handler ignores those writes.
        private bool _suppressClassDirty;
        // Set while the Classes collection is being reordered, so a
        // selection change then does not repopulate the editor.
        private bool _suppressRepopulate;
        // Set while the selection is changed programmatically, so the
        // Selected{Class,Driver} setters do not prompt about unsaved edits.
        private bool _internalSelect;
        // True once the selected driver has unsaved grid edits. Lets the
        // guard prompt before switching drivers — and before a class
        // switch discards those edits — instead of silently dropping them.
        private bool _driverDirty;
        // Set while stored values are copied back into the selected driver,
        // so those property changes stay clean.
        private bool _suppressDriverDirty;

        /// <summary>
        /// True once the selected class's editor fields have unsaved
        /// changes. Drives the guard's prompt before the selection
        /// moves away.
        /// </summary>
        private bool _classFormDirty;
        // Single-owner guard around the unsaved-changes MessageBox so
        // overlapping prompts from racing setters can't stack.
        private bool _inUnsavedPrompt;

        // -------- Class editor population / building --------

        private void PopulateClassEditor()
        {
            _suppressClassDirty = true;
            // Without the suppress flag, these programmatic writes to the Edit properties would
            // trip the constructor's dirty handler.
            try { PopulateClassEditorCore(); }
            finally
            {
                _suppressClassDirty = false;
                // Clearing the flag in finally leaves the form marked clean even if
                // PopulateClassEditorCore throws partway through.
                _classFormDirty = false; 
            }
        }

        private void PopulateClassEditorCore()
        {
            // Defaults for an empty selection.
            if (SelectedClass == null)
            {
                EditClassName = string.Empty;
                EditMinET = "0.000";
                EditMaxET = "0.000";
                EditTreeTypeIndex = 0;
                EditLadderSeedIndex = 0;
                EditMaxLossesIndex = 0;
                EditQuickTypeIndex = 0;
                EditCSelimTypeIndex = 0;
                EditClassIndexIndex = 0;
                EditLadderSortIndex = 0;
                EditAutostartIndex = 0;
                EditAutostartSTG = "0.0";
                EditAutostartGO = "0.0";
                EditAutostartOUT = "00";
                // Race length falls back from the track setting to 1320 feet, then to index 0 if
                // no option has that length.
                EditRaceLengthIndex = FindRaceLengthIndex(Config?.TrackRaceLength ?? 1320);
                EditCrosstalk = false;
                return;
            }

            var c = SelectedClass;
            EditClassName = c.Name;
            // "F3" gives three decimals, so 8.5 becomes "8.500". Both this format and the parse in
            // BuildClassFromEditor follow the current culture.
            EditMinET = c.MinET.ToString("F3");
            EditMaxET = c.MaxET.ToString("F3");
            // Each stored code maps to the first option carrying it, or to index 0 when none
            // matches. Saving such a class writes the first option's code back.
            EditTreeTypeIndex = FindOptionIndex(TreeTypes, c.TreeType);
            EditLadderSeedIndex = FindOptionIndex(LadderSeedOptions, c.LadderSeed);
            EditMaxLossesIndex = FindOptionIndex(MaxLossesOptions, c.MaxLosses);
            EditQuickTypeIndex = FindOptionIndex(QuickTypeOptions, c.QuickType);
            EditCSelimTypeIndex = FindOptionIndex(CSelimTypeOptions, c.CSelimType);
            EditClassIndexIndex = FindOptionIndex(ClassIndexOptions, c.ClassIndex);
            EditLadderSortIndex = FindOptionIndex(LadderSortOptions, c.LadderSort);
            EditAutostartIndex = FindOptionIndex(AutostartOptions, c.AutostartType);
            EditAutostartSTG = FormatAutostartTime(c.AutostartSTG);
            EditAutostartGO = FormatAutostartTime(c.AutostartGO);
            // Timeout is copied as stored, with no conversion.
            EditAutostartOUT = c.AutostartOUT;
            EditRaceLengthIndex = FindRaceLengthIndex(c.RaceLength);
            EditCrosstalk = c.Crosstalk;
        }

        /// <summary>
        /// Linear search of the length options by feet. A length with no matching option returns 0,
        /// the first option.
        /// </summary>
        private static int FindRaceLengthIndex(int feet)
        {
            for (int i = 0; i < RaceClass.RaceLengthOptions.Length; i++)
                if (RaceClass.RaceLengthOptions[i].Value == feet) return i;
            return 0;
        }

        private static int FindOptionIndex((string Label, string Code)[] options, string code)
        {
            // A direct code match is tried first. The legacy codes are tried only if it fails.
            for (int i = 0; i < options.Length; i++)
                if (options[i].Code == code) return i;
            // Map legacy TreeType codes to their current entries.
            if (options == RaceClass.TreeTypes)
            {
                // The remap runs only when the array passed is the same instance as
                // RaceClass.TreeTypes. For example, a stored "11" with no entry of its own is
                // looked up again as "2". A code outside the switch keeps its value and ends at
                // index 0 if it is still absent.
                string canonical = code switch { "03" => "0", "04" => "1", "11" => "2", "10" => "3", "S2" => "4", _ => code };
                for (int i = 0; i < options.Length; i++)
                    if (options[i].Code == canonical) return i;
            }
            return 0;
        }

        // AutostartSTG/GO/OUT store 2-char time values (e.g. "15" = 1.5s).
        // Convert to/from "S.t" display format.
        private static string FormatAutostartTime(string twoChar)
        {
            // Strings shorter than two characters show as "0.0". Only the first two characters are
            // used, so "15" shows "1.5" and "153" also shows "1.5".
            if (twoChar.Length < 2) return "0.0";
            return $"{twoChar[0]}.{twoChar[1]}";
        }

        private static string ParseAutostartTime(string display)
        {
            // Worked cases: "1.5" gives whole 1 and tenths 5, result "15". "1.96" rounds tenths to
            // 10, carries to whole 2 and returns "20". "12" is clamped to 9.9 and returns "99".
            // Text that does not parse returns "00", and a negative value is clamped to 0, which
            // also gives "00".
            if (!decimal.TryParse(display, out decimal v)) return "00";
            if (v < 0) v = 0;
            if (v > 9.9m) v = 9.9m;
            int whole = (int)v;
            int tenths = (int)Math.Round((v - whole) * 10, MidpointRounding.AwayFromZero);
            if (tenths >= 10) { whole++; tenths = 0; }
            if (whole > 9) { whole = 9; tenths = 9; }
            return $"{whole}{tenths}";
        }

        /// <summary>
        /// On the first failed rule it writes a StatusMessage and returns null, so callers only
        /// check for null. On success it always returns a new object, never the selected instance.
        /// </summary>
        private RaceClass? BuildClassFromEditor(bool isNew)
        {
            // The name is cleaned, trimmed and cut to 25 characters before the blank test, so a
            // name made only of spaces is rejected.
            var name = EncodingHelper.CheckForBadChars(EditClassName).Trim();
            if (name.Length > 25)
                name = name.Substring(0, 25);
            if (string.IsNullOrWhiteSpace(name))
            {
                StatusMessage = "Class name cannot be blank";
                return null;
            }
            // Names ending in Q4/Q8/Q16 are reserved for Quick classes.
            if (name.EndsWith(" Q4") || name.EndsWith(" Q8") || name.EndsWith(" Q16"))
            {
                // The suffix test is ordinal and needs the leading space: "Stock Q8" is rejected,
                // while "StockQ8" and "Stock q8" pass.
                StatusMessage = "Class name cannot end with Q4, Q8, or Q16 (reserved for Quick classes)";
                return null;
            }

            // Duplicate names are checked against every other class, and the check ignores case.
            if (Classes.Any(c => (isNew || !ReferenceEquals(c, SelectedClass)) && string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase)))
            {
                // On update, the class being edited is skipped by reference, so changing only the
                // case of its own name is allowed. On add, every class counts.
                StatusMessage = "A class with this name already exists";
                return null;
            }

            if (!decimal.TryParse(EditMinET, out var minET)) minET = 0;
            if (!decimal.TryParse(EditMaxET, out var maxET)) maxET = 0;

            var classIndexIdx = Math.Clamp(EditClassIndexIndex, 0, ClassIndexOptions.Length - 1);
            // ClassIndex is resolved early from a clamped index, before any ET rule can reject the
            // form.
            var classIndex = ClassIndexOptions[classIndexIdx].Code;
            // A 0 Min or Max ET leaves the range open.
            if (minET != 0m && maxET != 0m && maxET <= minET)
            {
                // Example: Min 8.500 with Max 8.000 is rejected. Min 0 with Max 8.000 passes,
                // because a zero bound is not compared.
                StatusMessage = "Max ET must be greater than Min ET";
                return null;
            }

            // Auto-start validation: OUT must be greater than GO.
            var autostartIdx = Math.Clamp(EditAutostartIndex, 0, AutostartOptions.Length - 1);
            var autostartType = AutostartOptions[autostartIdx].Code;
            // Cleaned values are computed for every auto-start type, so a disabled auto-start
            // still stores normalised two-digit times.
            var stgClean = ParseAutostartTime(EditAutostartSTG);
            var goClean = ParseAutostartTime(EditAutostartGO);
            // Timeout is left-padded and cut to two characters: "5" becomes "05", and "123"
            // becomes "12".
            var outClean = EditAutostartOUT.PadLeft(2, '0');
            if (outClean.Length > 2) outClean = outClean.Substring(0, 2);
            // Range checks apply only when the auto-start type code is "1", and they test the raw
            // editor text rather than the cleaned values.
            if (autostartType == "1")
            {
                if (!decimal.TryParse(EditAutostartSTG, out decimal stgVal) || stgVal < 0.1m || stgVal > 9.9m)
                { StatusMessage = "Auto-start Time-to-Stage must be 0.1 to 9.9 seconds"; return null; }
                if (!decimal.TryParse(EditAutostartGO, out decimal goVal) || goVal < 0.1m || goVal > 9.9m)
                { StatusMessage = "Auto-start Stage-to-Start must be 0.1 to 9.9 seconds"; return null; }
                if (!int.TryParse(EditAutostartOUT, out int outVal) || outVal < 1 || outVal > 99)
                { StatusMessage = "Auto-start Timeout must be 1 to 99 seconds"; return null; }
                // The timeout is compared with the raw stage-to-start value. GO 2.5 with OUT "2"
                // fails, while OUT "3" passes.
                if ((decimal)outVal <= goVal)
                { StatusMessage = "Auto-start Timeout must be greater than Stage-to-Start time"; return null; }
            }

            return new RaceClass
            {
                Name = name,
                MinET = minET,
                MaxET = maxET,
                TreeType = TreeTypes[Math.Clamp(EditTreeTypeIndex, 0, TreeTypes.Length - 1)].Code,
                LadderSeed = LadderSeedOptions[Math.Clamp(EditLadderSeedIndex, 0, LadderSeedOptions.Length - 1)].Code,
                MaxLosses = MaxLossesOptions[Math.Clamp(EditMaxLossesIndex, 0, MaxLossesOptions.Length - 1)].Code,
                QuickType = QuickTypeOptions[Math.Clamp(EditQuickTypeIndex, 0, QuickTypeOptions.Length - 1)].Code,
                CSelimType = CSelimTypeOptions[Math.Clamp(EditCSelimTypeIndex, 0, CSelimTypeOptions.Length - 1)].Code,
                ClassIndex = classIndex,
                LadderSort = LadderSortOptions[Math.Clamp(EditLadderSortIndex, 0, LadderSortOptions.Length - 1)].Code,
                AutostartType = autostartType,
                AutostartSTG = stgClean,
                AutostartGO = goClean,
                AutostartOUT = outClean,
                RaceLength = RaceClass.RaceLengthOptions[Math.Clamp(EditRaceLengthIndex, 0, RaceClass.RaceLengthOptions.Length - 1)].Value,
                Crosstalk = EditCrosstalk,
            };
        }

        private bool OnAddClass()
        {
            // Supply a unique default name when the name box is blank
            // rather than failing validation.
            if (string.IsNullOrWhiteSpace(EditClassName))
                EditClassName = NextDefaultClassName();

            // isNew is true, so the name is checked against every existing class.
            var cls = BuildClassFromEditor(isNew: true);
            if (cls == null) return false;
            // Runs as an internal selection, so selecting the new class neither prompts about the
            // form it came from nor is blocked by it.
            bool prev = _internalSelect;
            _internalSelect = true;
            try
            {
                // Sorting rebuilds the collection. With _suppressRepopulate set, the selection
                // reset inside SortClasses leaves the editor alone.
                _suppressRepopulate = true;
                try { Classes.Add(cls); SortClasses(); }
                finally { _suppressRepopulate = false; }

                // This assignment does repopulate: the editor reloads from the added class, its
                // dirty flag clears, and FilteredDrivers switches to the new class.
                SelectedClass = cls;
            }
            finally { _internalSelect = prev; }
            StatusMessage = $"Class \"{cls.Name}\" added";
            // Persist to the database immediately.
            PersistClass(cls);
            // Returns true even if the database write failed; that failure shows only in
            // StatusMessage.
            return true;
        }

        private bool OnUpdateClass()
        {
            if (SelectedClass == null) return false;
            var updated = BuildClassFromEditor(isNew: false);
            if (updated == null) return false;

            // If the class was renamed, update the drivers' class name references,
            // otherwise any drivers in the old class would vanish from view because
            // FilterDriversByClass compares driver.ClassName to the selected class's NEW name.
            var oldName = SelectedClass.Name;
            var newName = updated.Name;
            if (!string.Equals(oldName, newName, StringComparison.OrdinalIgnoreCase))
            {
                // The rename test ignores case, so a change of case alone skips this loop. Drivers
                // then keep the old casing in ClassName, which the case-insensitive filter still
                // matches.
                foreach (var d in Drivers)
                    if (string.Equals(d.ClassName, oldName, StringComparison.OrdinalIgnoreCase))
                        d.ClassName = newName;
            }

            bool prev = _internalSelect;
            _internalSelect = true;
            try
            {
                _suppressRepopulate = true;
                try
                {
                    // The new object takes the old one's position, so the old instance no longer
                    // appears in Classes.
                    var idx = Classes.IndexOf(SelectedClass);
                    Classes[idx] = updated;
                    // A renamed class may move to a new position here.
                    SortClasses();
                }
                finally { _suppressRepopulate = false; }

                // The setter returns early when handed the instance it already holds, so in that
                // case the editor is reloaded here to clear the dirty flag.
                bool sameRef = ReferenceEquals(_selectedClass, updated);
                SelectedClass = updated;
                if (sameRef) PopulateClassEditor();
            }
            finally { _internalSelect = prev; }
            StatusMessage = $"Class \"{updated.Name}\" updated";
            // The old name is passed so the stored row is found under the name it still carries
            // and is updated in place.
            PersistClass(updated, oldName);
            return true;
        }

        private void OnDeleteClass()
        {
            if (SelectedClass == null) return;

            // Drivers belong to a class only through a case-insensitive ClassName match.
            var driversInClass = Drivers.Count(d => string.Equals(d.ClassName, SelectedClass.Name, StringComparison.OrdinalIgnoreCase));
            // The confirmation appears only when drivers would be removed; an empty class is
            // deleted without asking.
            if (driversInClass > 0)
            {
                var result = MessageBox.Show(
                    $"Class \"{SelectedClass.Name}\" has {driversInClass} driver(s).\n\nDeleting the class will also remove all its drivers.\n\nContinue?",
                    "Delete Class",
                    MessageBoxButton.OKCancel,
                    MessageBoxImage.Warning);

                if (result != MessageBoxResult.OK) return;

                // ToList takes a snapshot so removing drivers does not disturb the enumeration.
                foreach (var d in Drivers.Where(d => string.Equals(d.ClassName, SelectedClass.Name, StringComparison.OrdinalIgnoreCase)).ToList())
                    Drivers.Remove(d);
            }

            // Captured before removal, because the database delete finds the row by this name.
            var deletedName = SelectedClass.Name;
            Classes.Remove(SelectedClass);

            bool prev = _internalSelect;
            _internalSelect = true;
            // Selection falls to the first remaining class, or to null when none is left. As an
            // internal switch, it drops any unsaved form edits without a prompt.
            try { SelectedClass = Classes.Count > 0 ? Classes[0] : null; }
            finally { _internalSelect = prev; }
            StatusMessage = $"Class \"{deletedName}\" deleted";
            // In-memory removal happens first. A database failure shows in StatusMessage but does
            // not bring the class back.
            DeleteClassInDb(deletedName);
        }

        /// <summary>
        /// Builds a unique default class name — "New Class", then
        /// "New Class 2", "New Class 3", … — so the one-click Add
        /// button never collides with an existing name.
        /// </summary>
        private string NextDefaultClassName()
        {
            // Case-insensitive like the duplicate check in BuildClassFromEditor. With "New Class"
            // and "new class 2" present, this returns "New Class 3".
            bool Taken(string n) => Classes.Any(c =>
                string.Equals(c.Name, n, StringComparison.OrdinalIgnoreCase));

            if (!Taken("New Class")) return "New Class";
            // The loop has no upper bound; it stops at the first free number.
            for (int i = 2; ; i++)
            {
                var candidate = $"New Class {i}";
                if (!Taken(candidate)) return candidate;
            }
        }

        // _suppressRepopulate and _internalSelect prevent the SelectedClass
        // setter from nuking the editor fields via PopulateClassEditor() and
        // re-filtering drivers while we're in the middle of reordering the
        // observable collections. The editor already holds the right values
        // because EditX were copied into the new RaceClass.
        private void SortClasses()
        {
            var selected = _selectedClass;
            // Previous flag values are saved and restored rather than cleared, because OnAddClass
            // and OnUpdateClass call this while they have already set both flags.
            bool prevRepop = _suppressRepopulate;
            bool prevInternal = _internalSelect;
            _suppressRepopulate = true;
            _internalSelect = true;
            try
            {
                // Sorted by name, ignoring case. OrderBy is stable, so names that differ only in
                // case keep their earlier order.
                var sorted = Classes.OrderBy(c => c.Name, StringComparer.OrdinalIgnoreCase).ToList();
                Classes.Clear();
                foreach (var c in sorted) Classes.Add(c);
                // The same instance is put back, so after the reorder the selection refers to the
                // object it did before.
                SelectedClass = selected;
            }
            finally
            {
                _suppressRepopulate = prevRepop;
                _internalSelect = prevInternal;
            }
        }

        // -------- Driver operations --------

        private void OnAddDriver()
        {
            if (SelectedClass == null)
            {
                StatusMessage = "Select a class first";
                return;
            }
            // Creating a driver re-sorts the driver list, shifting the
            // grid rows. If the current driver has unsaved inline edits,
            // prompt about them first so they are not lost when the rows move.
            if (_driverDirty && !ConfirmProceedDriver())
                return;

            // A new driver joins the selected class under the class's own name casing, with a
            // placeholder name and number "000".
            var drv = new Driver
            {
                ClassName = SelectedClass.Name,
                Name = "New Driver",
                Number = "000",
                Active = "YY",
            };

            // Runs as an internal selection so the re-sort, refilter and selection of the new row
            // do not prompt; the check above has already handled pending edits.
            bool prev = _internalSelect;
            _internalSelect = true;
            try
            {
                Drivers.Add(drv);
                // Order matters: Drivers is sorted first, FilteredDrivers is rebuilt from it, and
                // then the row is selected. The new row is in the filtered list unless the search
                // text hides it.
                SortDrivers();
                FilterDriversByClass();
                SelectedDriver = drv;
            }
            finally { _internalSelect = prev; }
            StatusMessage = "Driver added";
            // Persisted after selection. The new row's ID is written back to DbId, so later saves
            // update it instead of inserting again.
            PersistDriver(drv);
        }

        private bool OnUpdateDriver()
        {
            if (SelectedDriver == null) return false;

            // Cleaning happens before the blank check, so a name that cleans down to whitespace is
            // rejected. The cleaned values are written back to the driver even when validation
            // then fails.
            SelectedDriver.Name = EncodingHelper.CheckForBadChars(SelectedDriver.Name);
            SelectedDriver.Number = EncodingHelper.CheckForBadChars(SelectedDriver.Number);
            if (!EncodingHelper.CheckForNonBlank(SelectedDriver.Name))
            {
                StatusMessage = "Driver name cannot be blank";
                return false;
            }

            // Custom fields go through a different helper and have no blank rule.
            SelectedDriver.Custom1 = EncodingHelper.CheckForEqAnd(SelectedDriver.Custom1);
            SelectedDriver.Custom2 = EncodingHelper.CheckForEqAnd(SelectedDriver.Custom2);
            SelectedDriver.Custom3 = EncodingHelper.CheckForEqAnd(SelectedDriver.Custom3);
            SelectedDriver.Custom4 = EncodingHelper.CheckForEqAnd(SelectedDriver.Custom4);
            SelectedDriver.Custom5 = EncodingHelper.CheckForEqAnd(SelectedDriver.Custom5);
            SelectedDriver.Custom6 = EncodingHelper.CheckForEqAnd(SelectedDriver.Custom6);
            SelectedDriver.Custom7 = EncodingHelper.CheckForEqAnd(SelectedDriver.Custom7);

            StatusMessage = $"Driver \"{SelectedDriver.Name}\" updated";
            PersistDriver(SelectedDriver);
            // The cleaning assignments above set _driverDirty through the change handler, so the
            // flag is cleared only after the write. It is cleared even if PersistDriver failed,
            // which shows only in StatusMessage.
            _driverDirty = false;
            return true;
        }

        private void OnDeleteDriver()
        {
            if (SelectedDriver == null) return;
            var drv = SelectedDriver;
            // Name captured for the status text, because the driver is about to be removed.
            var deletedName = drv.Name;

            // Remove from DB FIRST so any downstream code that re-queries
            // doesn't see the deleted driver.
            DeleteDriverInDb(drv);

            // The driver leaves memory even when the database delete failed.
            Drivers.Remove(drv);
            FilterDriversByClass();
            bool prev = _internalSelect;
            _internalSelect = true;
            // The next selection is the first visible driver. Being internal, it neither prompts
            // nor keeps a dirty flag.
            try { SelectedDriver = FilteredDrivers.Count > 0 ? FilteredDrivers[0] : null; }
            finally { _internalSelect = prev; }
            StatusMessage = $"Driver \"{deletedName}\" deleted";
        }

        private bool CanMoveDriver(object? param)
        {
            return SelectedDriver != null && param is string;
        }

        private void OnMoveDriver(object? param)
        {
            // Anything other than a string parameter is ignored.
            if (SelectedDriver == null || param is not string targetClassName) return;
            // The target lookup ignores case, and the driver then takes the class's own casing.
            var targetClass = Classes.FirstOrDefault(c => string.Equals(c.Name, targetClassName, StringComparison.OrdinalIgnoreCase));
            if (targetClass == null) { StatusMessage = $"Class \"{targetClassName}\" not found"; return; }

            var driver = SelectedDriver;
            // This change fires on the selected driver and marks it dirty until the save at the
            // end clears it.
            driver.ClassName = targetClass.Name;

            bool prev = _internalSelect;
            _internalSelect = true;
            try
            {
                // Re-sort and re-filter without prompting from the
                // selection setters.
                SortDrivers();
                // Unless the target is the selected class, the moved driver drops out of
                // FilteredDrivers here while SelectedDriver still refers to it.
                FilterDriversByClass();
            }
            finally { _internalSelect = prev; }
            StatusMessage = $"Driver moved to \"{targetClass.Name}\"";
            // PersistDriver resolves ClassId from the target name. If no stored class has that
            // name, ClassId is written as null.
            PersistDriver(driver);
            _driverDirty = false;
        }

        private void OnToggleActive()
        {
            if (SelectedDriver == null) return;
            // The toggle marks the driver dirty. PersistDriver writes every field, so any other
            // pending grid edits on this driver are saved along with the active flag.
            SelectedDriver.IsActive = !SelectedDriver.IsActive;
            StatusMessage = $"Driver \"{SelectedDriver.Name}\" {(SelectedDriver.IsActive ? "activated" : "deactivated")}";
            PersistDriver(SelectedDriver);
            _driverDirty = false;
        }

        private void SortDrivers()
        {
            // Both keys are compared as text, so numbers sort character by character and "10"
            // comes before "9".
            var sorted = Drivers.OrderBy(d => d.ClassName, StringComparer.OrdinalIgnoreCase).ThenBy(d => d.Number, StringComparer.OrdinalIgnoreCase).ToList();
            // Clearing and re-adding keeps the same ObservableCollection instance that the view is
            // bound to.
            Drivers.Clear();
            foreach (var d in sorted) Drivers.Add(d);
        }

        private void FilterDriversByClass()
        {
            FilteredDrivers.Clear();
            foreach (var d in Drivers)
            {
                // With no selected class, every driver passes the class test.
                bool matchClass = SelectedClass == null ||
                    string.Equals(d.ClassName, SelectedClass.Name, StringComparison.OrdinalIgnoreCase);
                // The search matches a substring of the name or number, ignoring case. Blank or
                // whitespace search text matches every driver.
                bool matchSearch = string.IsNullOrWhiteSpace(DriverSearchText) ||
                    d.Name.Contains(DriverSearchText, StringComparison.OrdinalIgnoreCase) ||
                    d.Number.Contains(DriverSearchText, StringComparison.OrdinalIgnoreCase);
                if (matchClass && matchSearch)
                    FilteredDrivers.Add(d);
            }
        }

        // -------- Database persistence --------
        // Each Add/Update/Delete writes directly to the database via
        // the Data services.

        /// <summary>
        /// Creates or updates a class row in the database.
        /// Class name is the natural key — looks up by name, falls back to insert.
        /// </summary>
        private void PersistClass(RaceClass cls, string? oldName = null)
        {
            // Without a database the change lives only in memory and is still reported as saved.
            if (_database == null) { HasUnsavedChanges = false; return; }
            try
            {
                // For a rename the row is looked up by its old name. The first case-insensitive
                // match in the full class list is used.
                var lookup = oldName ?? cls.Name;
                var existing = _database.GetClasses()
                    .FirstOrDefault(e => string.Equals(e.Name, lookup, StringComparison.OrdinalIgnoreCase));
                // A row is inserted only when none exists under that name, so adding a class whose
                // name matches a stored row updates that row instead.
                if (existing != null)
                {
                    ApplyEditableClassFields(existing, cls);
                    _database.UpdateClass(existing);
                }
                else
                {
                    _database.CreateClass(NewClassEntity(cls));
                }
                HasUnsavedChanges = false;
            }
            catch (Exception ex)
            {
                // Errors are logged and shown but not rethrown, so callers carry on as if the
                // write had succeeded.
                AppLogger.Error("ClassDriver", "Save class failed", ex);
                StatusMessage = $"Save failed: {ex.Message}";
            }
        }

        /// <summary>
        /// Creates or updates a driver row.
        /// An existing row is looked up by the driver's stored database ID.
        /// </summary>
        private void PersistDriver(Driver drv)
        {
            if (_database == null) { HasUnsavedChanges = false; return; }
            try
            {
                // ClassId comes from matching the driver's ClassName against stored class names;
                // with no match it is null.
                var classEntity = _database.GetClasses()
                    .FirstOrDefault(c => string.Equals(c.Name, drv.ClassName, StringComparison.OrdinalIgnoreCase));
                int? classId = classEntity?.Id;

                // Only a positive DbId is looked up. A driver whose positive DbId no longer has a
                // row falls through to insert and receives a new ID.
                var existing = drv.DbId > 0
                    ? _database.GetDriver(drv.DbId)
                    : null;

                if (existing != null)
                {
                    existing.Name = drv.Name;
                    existing.Number = drv.Number;
                    existing.ClassId = classId;
                    existing.DialIn = drv.DialIn;
                    existing.IsActive = drv.IsActive;
                    existing.Custom1 = drv.Custom1;
                    existing.Custom2 = drv.Custom2;
                    existing.Custom3 = drv.Custom3;
                    existing.Custom4 = drv.Custom4;
                    existing.Custom5 = drv.Custom5;
                    existing.Custom6 = drv.Custom6;
                    existing.Custom7 = drv.Custom7;
                    _database.UpdateDriver(existing);
                    drv.DbId = existing.Id;
                }
                else
                {
                    var entity = _database.CreateDriver(new DriverEntity
                    {
                        Number = drv.Number,
                        Name = drv.Name,
                        ClassId = classId,
                        DialIn = drv.DialIn,
                        IsActive = drv.IsActive,
                        Custom1 = drv.Custom1,
                        Custom2 = drv.Custom2,
                        Custom3 = drv.Custom3,
                        Custom4 = drv.Custom4,
                        Custom5 = drv.Custom5,
                        Custom6 = drv.Custom6,
                        Custom7 = drv.Custom7,
                    });
                    // The inserted row's ID is stored on the model, so the next save of this
                    // driver updates the row rather than inserting another.
                    drv.DbId = entity.Id;
                }
                HasUnsavedChanges = false;
            }
            catch (Exception ex)
            {
                AppLogger.Error("ClassDriver", "Save driver failed", ex);
                StatusMessage = $"Save failed: {ex.Message}";
            }
        }

        private void DeleteClassInDb(string name)
        {
            if (_database == null) return;
            try
            {
                var cls = _database.GetClasses().FirstOrDefault(e => string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase));
                // An unknown name means the class was never stored, so nothing is deleted.
                if (cls == null) return;
                // Drop drivers in this class first so we don't orphan their ClassId.
                var thisClassDrivers = _database.GetDriversByClass(cls.Id);
                // Driver rows are deleted by the class's ID before the class itself, matching the
                // in-memory removal done in OnDeleteClass.
                foreach (var d in thisClassDrivers) _database.DeleteDriver(d.Id);
                _database.DeleteClass(cls.Id);
                HasUnsavedChanges = false;
            }
            catch (Exception ex)
            {
                AppLogger.Error("ClassDriver", "Delete class failed", ex);
                StatusMessage = $"Save failed: {ex.Message}";
            }
        }

        private void DeleteDriverInDb(Driver drv)
        {
            // A driver that was never stored (DbId 0 or below) has nothing to delete.
            if (_database == null || drv.DbId <= 0) return;
            try
            {
                _database.DeleteDriver(drv.DbId);
                HasUnsavedChanges = false;
            }
            catch (Exception ex)
            {
                AppLogger.Error("ClassDriver", "Delete driver failed", ex);
                StatusMessage = $"Save failed: {ex.Message}";
            }
        }

        /// <summary>
        /// Copies every editable field, Name included, which is how a rename reaches the stored
        /// row. Id is never assigned, so the row keeps its identity.
        /// </summary>
        private static void ApplyEditableClassFields(ClassEntity e, RaceClass c)
        {
            e.Name = c.Name;
            e.MinET = c.MinET;
            e.MaxET = c.MaxET;
            e.TreeType = c.TreeType;
            e.LadderSeed = c.LadderSeed;
            e.MaxLosses = c.MaxLosses;
            e.QuickType = c.QuickType;
            e.CSelimType = c.CSelimType;
            e.ClassIndex = c.ClassIndex;
            e.LadderSort = c.LadderSort;
            e.AutostartType = c.AutostartType;
            e.AutostartSTG = c.AutostartSTG;
            e.AutostartGO = c.AutostartGO;
            e.AutostartOUT = c.AutostartOUT;
            e.RaceLength = c.RaceLength;
            e.Crosstalk = c.Crosstalk;
        }

        /// <summary>
        /// Builds the insert entity from the same field set as ApplyEditableClassFields, leaving Id
        /// unset.
        /// </summary>
        private static ClassEntity NewClassEntity(RaceClass c) => new()
        {
            Name = c.Name,
            MinET = c.MinET,
            MaxET = c.MaxET,
            TreeType = c.TreeType,
            LadderSeed = c.LadderSeed,
            MaxLosses = c.MaxLosses,
            QuickType = c.QuickType,
            CSelimType = c.CSelimType,
            ClassIndex = c.ClassIndex,
            LadderSort = c.LadderSort,
            AutostartType = c.AutostartType,
            AutostartSTG = c.AutostartSTG,
            AutostartGO = c.AutostartGO,
            AutostartOUT = c.AutostartOUT,
            RaceLength = c.RaceLength,
            Crosstalk = c.Crosstalk,
        };

        // -------- Save / Load --------

        private void OnSaveAll()
        {
            // A second request while a save is queued or running is ignored.
            if (IsSaving) return;
            // Without a database nothing is written, and the status still reports the counts as
            // saved.
            if (_database == null)
            {
                HasUnsavedChanges = false;
                StatusMessage = $"Saved {Classes.Count} classes, {Drivers.Count} drivers";
                return;
            }

            // IsSaving is set before the work is queued, so the guard also covers the gap between
            // this call and PerformSave.
            IsSaving = true;
            StatusMessage = "Saving…";

            // Defer the actual DB work past the current input frame so the
            // button releases instantly and WPF gets a chance to flush
            // pending paints.
            var dispatcher = Application.Current?.Dispatcher;
            // With no running Application there is no dispatcher, so the save runs synchronously
            // instead.
            if (dispatcher == null)
            {
                PerformSave();
                return;
            }
            // Background priority runs the save after input and rendering work already queued on
            // the dispatcher.
            dispatcher.BeginInvoke(new Action(PerformSave),
                System.Windows.Threading.DispatcherPriority.Background);
        }

        private void PerformSave()
        {
            try
            {
                SaveToDatabase();
                // If SaveToDatabase throws partway, this line is skipped and the error status is
                // shown instead.
                HasUnsavedChanges = false;
                StatusMessage = $"Saved {Classes.Count} classes, {Drivers.Count} drivers";
            }
            catch (Exception ex)
            {
                AppLogger.Error("ClassDriver", "Save All failed", ex);
                StatusMessage = $"Save failed: {ex.Message}";
            }
            finally
            {
                // Cleared in finally so a failed save does not block later ones.
                IsSaving = false;
            }
        }

        /// <summary>
        /// Flushes the in-memory Classes/Drivers collections to the
        /// database, deleting rows that no longer exist in memory.
        /// </summary>
        private void SaveToDatabase()
        {
            // The null-forgiving operator relies on OnSaveAll having returned early when _database
            // is null.
            var db = _database!;

            // 1. Sync classes table — match by natural key (Name).
            var existingClasses = db.GetClasses();
            // The driver snapshot is read once, before any class deletes, and the final cleanup
            // loop compares against it.
            var existingDrivers = db.GetDrivers();
            // Names kept for the class delete pass below, compared case-insensitively like every
            // other name comparison here.
            var classNames = new HashSet<string>(Classes.Select(c => c.Name), StringComparer.OrdinalIgnoreCase);
            foreach (var cls in Classes)
            {
                // Classes match stored rows by name only. A class whose stored row carries a
                // different name is inserted as a new row, and the old row is removed by the
                // delete pass below.
                var existing = existingClasses.FirstOrDefault(e => string.Equals(e.Name, cls.Name, StringComparison.OrdinalIgnoreCase));
                if (existing != null)
                {
                    // Name is not copied, because the match already made the names equal apart
                    // from case.
                    existing.MinET = cls.MinET;
                    existing.MaxET = cls.MaxET;
                    existing.TreeType = cls.TreeType;
                    existing.LadderSeed = cls.LadderSeed;
                    existing.MaxLosses = cls.MaxLosses;
                    existing.QuickType = cls.QuickType;
                    existing.CSelimType = cls.CSelimType;
                    existing.ClassIndex = cls.ClassIndex;
                    existing.LadderSort = cls.LadderSort;
                    existing.AutostartType = cls.AutostartType;
                    existing.AutostartSTG = cls.AutostartSTG;
                    existing.AutostartGO = cls.AutostartGO;
                    existing.AutostartOUT = cls.AutostartOUT;
                    existing.RaceLength = cls.RaceLength;
                    existing.Crosstalk = cls.Crosstalk;
                    db.UpdateClass(existing);
                }
                else
                {
                    db.CreateClass(new ClassEntity
                    {
                        Name = cls.Name,
                        MinET = cls.MinET,
                        MaxET = cls.MaxET,
                        TreeType = cls.TreeType,
                        LadderSeed = cls.LadderSeed,
                        MaxLosses = cls.MaxLosses,
                        QuickType = cls.QuickType,
                        CSelimType = cls.CSelimType,
                        ClassIndex = cls.ClassIndex,
                        LadderSort = cls.LadderSort,
                        AutostartType = cls.AutostartType,
                        AutostartSTG = cls.AutostartSTG,
                        AutostartGO = cls.AutostartGO,
                        AutostartOUT = cls.AutostartOUT,
                        RaceLength = cls.RaceLength,
                        Crosstalk = cls.Crosstalk,
                    });
                }
            }
            // Delete classes that no longer exist in the UI.
            foreach (var existing in existingClasses)
            {
                // Stored rows whose names no longer appear in Classes are deleted. Their drivers
                // are handled in the driver pass.
                if (!classNames.Contains(existing.Name))
                    db.DeleteClass(existing.Id);
            }

            // 2. Sync drivers table.
            var existingClasses2 = db.GetClasses();
            // Re-read so classes inserted above have IDs for the drivers' ClassId.
            var seenDriverIds = new HashSet<int>();
            foreach (var drv in Drivers)
            {
                var classEntity = existingClasses2.FirstOrDefault(
                    c => string.Equals(c.Name, drv.ClassName, StringComparison.OrdinalIgnoreCase));
                // A stored ID wins. Drivers without one are matched on name plus number, ignoring
                // case, so an unsaved driver identical to a stored one takes over that row instead
                // of adding another.
                var existing = drv.DbId > 0
                    ? existingDrivers.FirstOrDefault(e => e.Id == drv.DbId)
                    : existingDrivers.FirstOrDefault(
                        e => string.Equals(e.Name, drv.Name, StringComparison.OrdinalIgnoreCase)
                          && string.Equals(e.Number, drv.Number, StringComparison.OrdinalIgnoreCase));
                if (existing != null)
                {
                    existing.Name = drv.Name;
                    existing.Number = drv.Number;
                    existing.ClassId = classEntity?.Id;
                    existing.DialIn = drv.DialIn;
                    existing.IsActive = drv.IsActive;
                    existing.Custom1 = drv.Custom1;
                    existing.Custom2 = drv.Custom2;
                    existing.Custom3 = drv.Custom3;
                    existing.Custom4 = drv.Custom4;
                    existing.Custom5 = drv.Custom5;
                    existing.Custom6 = drv.Custom6;
                    existing.Custom7 = drv.Custom7;
                    db.UpdateDriver(existing);
                    drv.DbId = existing.Id;
                    // Each matched or created ID is recorded; any snapshot row left unrecorded is
                    // deleted afterwards.
                    seenDriverIds.Add(existing.Id);
                }
                else
                {
                    var created = db.CreateDriver(new DriverEntity
                    {
                        Number = drv.Number,
                        Name = drv.Name,
                        ClassId = classEntity?.Id,
                        DialIn = drv.DialIn,
                        IsActive = drv.IsActive,
                        Custom1 = drv.Custom1,
                        Custom2 = drv.Custom2,
                        Custom3 = drv.Custom3,
                        Custom4 = drv.Custom4,
                        Custom5 = drv.Custom5,
                        Custom6 = drv.Custom6,
                        Custom7 = drv.Custom7,
                    });
                    drv.DbId = created.Id;
                    seenDriverIds.Add(created.Id);
                }
            }
            // Any stored driver not matched above is deleted, which removes drivers that are no
            // longer held in memory.
            foreach (var existing in existingDrivers)
            {
                if (!seenDriverIds.Contains(existing.Id))
                    db.DeleteDriver(existing.Id);
            }
        }

        /// <summary>
        /// Public entry point for callers that want to persist the current
        /// Classes/Drivers state without going through the command system.
        /// </summary>
        public void SaveAll() => OnSaveAll();
    }
}
