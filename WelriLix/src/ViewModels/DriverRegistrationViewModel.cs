/*
 * Backs a driver registration screen. It loads classes, drivers and configuration from an optional
 * data service and shows the drivers of the selected class. Choosing a driver loads a detached
 * copy of it into EditDriver. Saving copies the form back into the in-memory list and, when a data
 * service is set, writes it to the database and reloads the list. A string snapshot of the form,
 * taken after each load, clear or save, lets navigation, New and outside callers detect unsaved
 * edits and ask Save/Discard/Cancel. Several boolean flags mark the view model's own property
 * changes so that its handlers ignore them.
 */
using WelriLix.Data;
using WelriLix.Helpers;
using WelriLix.Models;
using WelriLix.Services;
using System.Collections.ObjectModel;
using System.Windows;

namespace WelriLix.ViewModels;

/// <summary>
/// HasUnsavedEdits and ConfirmProceedWithUnsaved are public, so code outside the view model can run
/// the same unsaved-edit check before it moves away.
/// </summary>
public class DriverRegistrationViewModel : ViewModelBase, IUnsavedEditGuard
{
    private readonly FileService _fileService;
    /// <summary>
    /// Optional. When it is null, LoadData yields no classes or drivers, and save and delete change
    /// only the in-memory list.
    /// </summary>
    private IDataService? _database;

    /// <summary>
    /// Holds every loaded class; the RaceLength lookups for index auto-fill and the breakout
    /// warning read from it.
    /// </summary>
    public ObservableCollection<RaceClass> Classes { get; } = [];
    /// <summary>
    /// Grid source holding only the drivers of _allDrivers that match SelectedClassName;
    /// FilterDrivers rebuilds it.
    /// </summary>
    public ObservableCollection<Driver> Drivers { get; } = [];

    private string _selectedClassName = string.Empty;
    private Driver? _selectedDriver;
    /// <summary>
    /// On every path here the form is a separate instance from the list entries, so typing in the
    /// form leaves grid rows unchanged until Save copies the fields across.
    /// </summary>
    private Driver _editDriver = new();
    /// <summary>
    /// True when the form holds an existing driver. Together with a positive DbId it makes Save
    /// update that driver instead of adding a new one.
    /// </summary>
    private bool _isEditing;
    private string _statusMessage = string.Empty;

    /// <summary>
    /// Set around code-driven form changes so that OnEditDriverPropertyChanged does not overwrite a
    /// loaded dial-in with the class index.
    /// </summary>
    private bool _suppressIndexAutoFill;
    private bool _internalSelect;
    private bool _inUnsavedPrompt;
    private bool _filtering;   // re-entrancy guard for FilterDrivers
    /// <summary>
    /// Replaced in LoadData from the configuration, then passed to every index lookup.
    /// </summary>
    private StockIndexService.Sanction _sanction = StockIndexService.Sanction.Landavel;

    // Track-specific field labels from the configuration, shown
    // instead of the generic Custom1-7 labels
    public string[] FieldLabels { get; private set; } = ["City", "State", "Model", "Make", "Engine", "Sponsor", "Designer"];

    /// <summary>
    /// Full driver list. Each database save or delete replaces it with a fresh load, so the Driver
    /// objects it holds can change identity.
    /// </summary>
    private List<Driver> _allDrivers = [];

    public DriverRegistrationViewModel(FileService fileService)
    {
        _fileService = fileService;

        SelectClassCommand = new RelayCommand(OnSelectClass);
        NewDriverCommand = new RelayCommand(_ => OnNewDriver());
        SaveDriverCommand = new RelayCommand(_ => OnSaveDriver());
        // Enabled only while a grid row is selected.
        DeleteDriverCommand = new RelayCommand(_ => OnDeleteDriver(), _ => SelectedDriver != null);
        RefreshCommand = new RelayCommand(_ => LoadData());
        BrowsePhotoCommand = new RelayCommand(_ => OnBrowsePhoto());

        // The constructor sets the first form object on the field, bypassing the EditDriver setter
        // that hooks later instances, so it is subscribed here.
        HookEditDriver(_editDriver);
    }

    public IDataService? Database
    {
        get => _database;
        set => _database = value;
    }

    public string SelectedClassName
    {
        get => _selectedClassName;
        set
        {
            // A changed class refilters the grid; an empty name shows every driver.
            if (SetProperty(ref _selectedClassName, value))
            {
                FilterDrivers();
            }
        }
    }

    public Driver? SelectedDriver
    {
        get => _selectedDriver;
        set
        {
            // The same instance causes no prompt and no reload of the form.
            if (ReferenceEquals(_selectedDriver, value)) return;

            // Only confirm genuine USER-initiated navigation. _internalSelect
            // marks our own code setting SelectedDriver (class filter,
            // new/save/delete resets); without it, clearing the selection of a
            // filtered-out driver would re-enter this prompt and snap the
            // selection back.
            if (!_internalSelect && HasUnsavedEdits && !ConfirmProceedWithUnsaved())
            {
                OnPropertyChanged(nameof(SelectedDriver)); // re-select the grid row
                return;
            }

            // A null selection leaves the form as it is; only a non-null driver loads its copy
            // into the form.
            if (SetProperty(ref _selectedDriver, value) && value != null)
            {
                PopulateEditForm(value);
            }
        }
    }

    // === Unsaved-edit guard ==================================================
    // Clean snapshot taken whenever the edit form is loaded/cleared/saved; a
    // difference means unsaved user edits.
    private string _cleanSnapshot = string.Empty;

    /// <summary>
    /// Compares whole snapshots of the form's fields, so a change the user undoes by hand counts as
    /// clean again.
    /// </summary>
    public bool HasUnsavedEdits =>
        !string.Equals(_cleanSnapshot, Snapshot(EditDriver), StringComparison.Ordinal);

    private void MarkClean() => _cleanSnapshot = Snapshot(EditDriver);

    /// <summary>
    /// Fields are joined with a unit-separator character so neighbouring values stay apart: Name
    /// "AB" with Number "C" gives a different string from "A" with "BC". DialIn is formatted with
    /// the invariant culture so the snapshot does not depend on locale.
    /// </summary>
    private static string Snapshot(Driver d) => d == null ? string.Empty :
        string.Join('\u001f',
            d.DbId, d.ClassName, d.Number, d.Name,
            d.DialIn.ToString(System.Globalization.CultureInfo.InvariantCulture),
            d.Flag1, d.Active,
            d.Custom1, d.Custom2, d.Custom3, d.Custom4, d.Custom5,
            d.Custom6, d.Custom7, d.PhotoPath);

    /// <summary>
    /// If the edit form has unsaved changes, ask Save/Discard/Cancel.
    /// True = safe to proceed; false = user cancelled. The guard flag prevents
    /// the modal's own focus changes re-entering the prompt.
    /// </summary>
    public bool ConfirmProceedWithUnsaved()
    {
        if (_inUnsavedPrompt) return true;
        if (!HasUnsavedEdits) return true;

        _inUnsavedPrompt = true;
        try
        {
            // Cancel is the default button, and closing the dialog also gives a result that is
            // neither Yes nor No. Both fall to false, so the caller stays where it is.
            var result = MessageBox.Show(
                $"You have unsaved changes to driver \"{EditDriver.Name}\".\n\n" +
                "Save them before continuing?",
                "Unsaved changes", MessageBoxButton.YesNoCancel,
                MessageBoxImage.Warning, MessageBoxResult.Cancel);

            return result switch
            {
                MessageBoxResult.Yes => OnSaveDriver(),   // false if save failed/cancelled
                MessageBoxResult.No => DiscardDriverEdits(),
                _ => false
            };
        }
        finally
        {
            _inUnsavedPrompt = false;
        }
    }

    /// <summary>
    /// Restores the form from the selected driver, or empties it for a new entry in the current
    /// class. Both branches take a new clean snapshot, so the method always reports true.
    /// </summary>
    private bool DiscardDriverEdits()
    {
        if (SelectedDriver != null)
        {
            PopulateEditForm(SelectedDriver);
        }
        else
        {
            _suppressIndexAutoFill = true;
            EditDriver = new Driver { ClassName = SelectedClassName, Active = "YY" };
            _suppressIndexAutoFill = false;
            OnPropertyChanged(nameof(EditDriver));
            MarkClean();
        }
        return true;
    }

    public Driver EditDriver
    {
        get => _editDriver;
        set
        {
            // Moves the ClassName listener from the old form object to the new one, so only the
            // current form triggers index auto-fill.
            var oldDriver = _editDriver;
            if (SetProperty(ref _editDriver, value))
            {
                if (oldDriver != null)
                {
                    oldDriver.PropertyChanged -= OnEditDriverPropertyChanged;
                }
                HookEditDriver(value);
            }
        }
    }

    private void HookEditDriver(Driver d)
    {
        if (d != null)
        {
            d.PropertyChanged += OnEditDriverPropertyChanged;
        }
    }

    /// <summary>
    /// Reacts only to ClassName changes on the form. A class not in Classes defaults to 1320,
    /// labelled "1/4"; only 660 shows "1/8". Example status: "Index for X (1/8 LANDAVEL): 10.500".
    /// </summary>
    private void OnEditDriverPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (_suppressIndexAutoFill) return;
        if (e.PropertyName != nameof(Driver.ClassName)) return;
        if (sender is not Driver d) return;
        var raceLength = Classes.FirstOrDefault(c =>
            string.Equals(c.Name, d.ClassName, StringComparison.OrdinalIgnoreCase))?.RaceLength ?? 1320;
        // When no index is known for the class, the dial-in and the status message stay as they
        // were.
        if (StockIndexService.TryGetIndex(d.ClassName, raceLength, _sanction, out var idx))
        {
            // Writing DialIn raises its own change notification. The flag makes that notification
            // return at the first check.
            _suppressIndexAutoFill = true;
            d.DialIn = idx;
            _suppressIndexAutoFill = false;
            StatusMessage = $"Index for {d.ClassName} ({(raceLength == 660 ? "1/8" : "1/4")} {_sanction.ToString().ToUpperInvariant()}): {idx:F3}";
        }
    }

    public bool IsEditing
    {
        get => _isEditing;
        set => SetProperty(ref _isEditing, value);
    }

    public string StatusMessage
    {
        get => _statusMessage;
        set => SetProperty(ref _statusMessage, value);
    }

    public System.Windows.Input.ICommand SelectClassCommand { get; }
    public System.Windows.Input.ICommand NewDriverCommand { get; }
    public System.Windows.Input.ICommand SaveDriverCommand { get; }
    public System.Windows.Input.ICommand DeleteDriverCommand { get; }
    public System.Windows.Input.ICommand RefreshCommand { get; }
    public System.Windows.Input.ICommand BrowsePhotoCommand { get; }

    private void OnBrowsePhoto()
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "Image files|*.png;*.jpg;*.jpeg;*.bmp;*.gif|All files|*.*",
            Title = "Select Driver Photo"
        };
        // ShowDialog returns a nullable bool, and only an explicit true sets the photo. Only the
        // path is stored; the file is not read or copied here.
        if (dlg.ShowDialog() == true)
        {
            EditDriver.PhotoPath = dlg.FileName;
            OnPropertyChanged(nameof(EditDriver));
            StatusMessage = $"Photo: {System.IO.Path.GetFileName(dlg.FileName)}";
        }
    }

    public void LoadData()
    {
        // Load from database if available
        var classes = _database != null
            ? DatabaseModelMapper.LoadClasses(_database)
            : [];
        _allDrivers = _database != null
            ? DatabaseModelMapper.LoadDrivers(_database)
            : [];

        // Only rebuild classes if they actually changed — this preserves
        // the user's selected row when nothing changed.
        if (!Classes.Select(c => c.Name).SequenceEqual(classes.Select(c => c.Name), StringComparer.OrdinalIgnoreCase))
        {
            Classes.Clear();
            foreach (var c in classes)
            {
                Classes.Add(c);
            }
        }

        // Track-specific field labels + sanction (from the loaded config)
        var cfg = _database?.LoadConfiguration() ?? new AppConfiguration();
        FieldLabels = cfg.RegNotes;   // XAML binds positionally by Field1..7
        _sanction = StockIndexService.ParseSanction(cfg.TrackSanctioningBody);
        OnPropertyChanged(nameof(FieldLabels));

        // The refilter runs before MarkClean; the baseline is taken only on the first load, so a
        // refresh keeps unsaved form edits detectable.
        FilterDrivers();
        if (_cleanSnapshot.Length == 0) MarkClean();
        StatusMessage = $"Loaded {_allDrivers.Count} drivers";
    }

    /// <summary>
    /// Accepts a class object or a bare name as the parameter. Any other value, including null,
    /// leaves the class unchanged.
    /// </summary>
    private void OnSelectClass(object? param)
    {
        if (param is RaceClass rc)
        {
            SelectedClassName = rc.Name;
        }
        else if (param is string name)
        {
            SelectedClassName = name;
        }
    }

    /// <summary>
    /// Rebuilds the grid from _allDrivers and finds the selection again, because after a reload the
    /// selected object is no longer in the list.
    /// </summary>
    private void FilterDrivers()
    {
        // Guard against re-entrancy while the Drivers collection is rebuilt.
        if (_filtering) return;
        _filtering = true;
        // Rebuild can change the selected class/grid source; silence the
        // unsaved-guard during our own refilter
        var prevSilence = _internalSelect;
        _internalSelect = true;
        try
        {
        // Kept by DbId rather than by reference, because saves and deletes replace _allDrivers
        // with new objects. A driver with DbId 0 is never kept.
        var keepId = _selectedDriver?.DbId ?? 0;
        Drivers.Clear();
        foreach (var d in _allDrivers)
        {
            if (string.IsNullOrEmpty(SelectedClassName) ||
                string.Equals(d.ClassName, SelectedClassName, StringComparison.OrdinalIgnoreCase))
            {
                Drivers.Add(d);
            }
        }
        // Preserve the selected driver if still present; otherwise clear
        var keep = keepId > 0 ? Drivers.FirstOrDefault(d => d.DbId == keepId) : null;
        // Set on the field instead of through the setter, so the form is not reloaded from the
        // kept driver and unsaved edits survive the refilter. The grid still gets a change
        // notification.
        SetProperty(ref _selectedDriver, keep, nameof(SelectedDriver));
        }
        finally
        {
            _internalSelect = prevSilence;
            _filtering = false;
        }
    }

    /// <summary>
    /// Copies field by field into a new object, so form edits reach the list only on Save. Every
    /// field that Snapshot reads is copied, so the baseline taken afterwards matches the form.
    /// </summary>
    private void PopulateEditForm(Driver d)
    {
        _suppressIndexAutoFill = true;
        EditDriver = new Driver
        {
            DbId = d.DbId,
            ClassName = d.ClassName,
            Number = d.Number,
            Name = d.Name,
            DialIn = d.DialIn,
            Flag1 = d.Flag1,
            Active = d.Active,
            Custom1 = d.Custom1,
            Custom2 = d.Custom2,
            Custom3 = d.Custom3,
            Custom4 = d.Custom4,
            Custom5 = d.Custom5,
            Custom6 = d.Custom6,
            Custom7 = d.Custom7,
            PhotoPath = d.PhotoPath
        };
        _suppressIndexAutoFill = false;
        // Marks the form as an existing driver, which Save uses to choose update over add.
        IsEditing = true;
        MarkClean();
        OnPropertyChanged(nameof(EditDriver));
    }

    private void OnNewDriver()
    {
        // Prompts only when edits exist; Cancel leaves the form and the selection untouched.
        if (HasUnsavedEdits && !ConfirmProceedWithUnsaved()) return;
        _suppressIndexAutoFill = true;
        EditDriver = new Driver
        {
            ClassName = SelectedClassName,
            Active = "YY"
        };
        _suppressIndexAutoFill = false;
        // Fills the dial-in here directly, because ClassName was set in the initializer before the
        // listener was attached. With no class selected, the dial-in keeps its default.
        if (!string.IsNullOrEmpty(SelectedClassName))
        {
            var raceLength = Classes.FirstOrDefault(c =>
                string.Equals(c.Name, SelectedClassName, StringComparison.OrdinalIgnoreCase))?.RaceLength ?? 1320;
            if (StockIndexService.TryGetIndex(SelectedClassName, raceLength, _sanction, out var idx))
            {
                EditDriver.DialIn = idx;
            }
        }
        IsEditing = false;
        var prev = _internalSelect;
        _internalSelect = true;
        // Cleared as an internal change so the setter does not prompt again; a null value leaves
        // the new form in place.
        try { SelectedDriver = null; } finally { _internalSelect = prev; }
        // Taken after the index pre-fill, so the pre-filled dial-in does not count as an unsaved
        // edit.
        MarkClean();
        OnPropertyChanged(nameof(EditDriver));
        StatusMessage = "Enter new driver details";
    }

    /// <summary>
    /// Returns false when validation fails or the user declines the breakout warning, which stops
    /// ConfirmProceedWithUnsaved from moving on. On success the form stays loaded, is marked clean
    /// and stays selected once it has an id.
    /// </summary>
    private bool OnSaveDriver()
    {
        // Name and number are cleaned before validation, so the blank check sees the values that
        // will be stored.
        EditDriver.Name = EncodingHelper.CheckForBadChars(EditDriver.Name);
        EditDriver.Number = EncodingHelper.CheckForBadChars(EditDriver.Number);

        if (!EncodingHelper.CheckForNonBlank(EditDriver.Name))
        {
            StatusMessage = "Driver name cannot be blank";
            return false;
        }

        if (string.IsNullOrWhiteSpace(EditDriver.ClassName))
        {
            StatusMessage = "Select a class";
            return false;
        }

        // Index floor: dial-ins below the class index risk a breakout
        var saveLength = Classes.FirstOrDefault(c =>
            string.Equals(c.Name, EditDriver.ClassName, StringComparison.OrdinalIgnoreCase))?.RaceLength ?? 1320;
        // Only a positive dial-in below the index raises the warning; 0 passes. Example: with an
        // index of 10.500, a dial-in of 10.450 prompts, while 10.500 or 10.600 saves without
        // asking.
        if (StockIndexService.TryGetIndex(EditDriver.ClassName, saveLength, _sanction, out var minIdx)
            && EditDriver.DialIn > 0 && EditDriver.DialIn < minIdx)
        {
            var ok = MessageBox.Show(
                $"Dial-in {EditDriver.DialIn:F3} is faster than the {EditDriver.ClassName} index of {minIdx:F3}.\n\n" +
                "Running below the index will result in a breakout. Save anyway?",
                "Breakout Risk",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);
            if (ok != MessageBoxResult.Yes)
            {
                StatusMessage = "Save cancelled — adjust dial-in or class.";
                return false;
            }
        }

        // Encode custom fields
        EditDriver.Custom1 = EncodingHelper.CheckForEqAnd(EditDriver.Custom1);
        EditDriver.Custom2 = EncodingHelper.CheckForEqAnd(EditDriver.Custom2);
        EditDriver.Custom3 = EncodingHelper.CheckForEqAnd(EditDriver.Custom3);
        EditDriver.Custom4 = EncodingHelper.CheckForEqAnd(EditDriver.Custom4);
        EditDriver.Custom5 = EncodingHelper.CheckForEqAnd(EditDriver.Custom5);
        EditDriver.Custom6 = EncodingHelper.CheckForEqAnd(EditDriver.Custom6);
        EditDriver.Custom7 = EncodingHelper.CheckForEqAnd(EditDriver.Custom7);

        // Both conditions must hold to update a driver; otherwise the form is added as a new one.
        var existingDriver = IsEditing && EditDriver.DbId > 0;

        if (existingDriver)
        {
            // If no list entry has this id, the list is left unchanged and no status is set here;
            // the database branch below still runs.
            var match = _allDrivers.FirstOrDefault(d => d.DbId == EditDriver.DbId);
            if (match != null)
            {
                CopyDriverFields(EditDriver, match);
                StatusMessage = $"Updated: {EditDriver.Name}";
            }
        }
        else
        {
            var newDriver = new Driver();
            CopyDriverFields(EditDriver, newDriver);
            _allDrivers.Add(newDriver);
            StatusMessage = $"Added: {newDriver.Name} to {newDriver.ClassName}";
        }

        // Save to database
        if (_database != null)
        {
            // A class name with no database match stores a null ClassId.
            var dbClass = _database.GetClasses().FirstOrDefault(c =>
                string.Equals(c.Name, EditDriver.ClassName, StringComparison.OrdinalIgnoreCase));

            if (existingDriver)
            {
                var d = _database.GetDriver(EditDriver.DbId);
                // When no entity with this id is found, nothing is written to the database.
                if (d != null)
                {
                    d.Name = EditDriver.Name;
                    d.Number = EditDriver.Number;
                    d.DialIn = EditDriver.DialIn;
                    d.ClassId = dbClass?.Id;
                    d.Custom1 = EditDriver.Custom1;
                    d.Custom2 = EditDriver.Custom2;
                    d.Custom3 = EditDriver.Custom3;
                    d.Custom4 = EditDriver.Custom4;
                    d.Custom5 = EditDriver.Custom5;
                    d.Custom6 = EditDriver.Custom6;
                    d.Custom7 = EditDriver.Custom7;
                    d.PhotoPath = EditDriver.PhotoPath;
                    _database.UpdateDriver(d);
                }
            }
            else
            {
                var newDb = _database.CreateDriver(new DriverEntity
                {
                    Name = EditDriver.Name,
                    Number = EditDriver.Number,
                    DialIn = EditDriver.DialIn,
                    ClassId = dbClass?.Id,
                    Custom1 = EditDriver.Custom1,
                    Custom2 = EditDriver.Custom2,
                    Custom3 = EditDriver.Custom3,
                    Custom4 = EditDriver.Custom4,
                    Custom5 = EditDriver.Custom5,
                    Custom6 = EditDriver.Custom6,
                    Custom7 = EditDriver.Custom7,
                    PhotoPath = EditDriver.PhotoPath
                });
                // Write the assigned ID into the bound form so a second Save
                // UPDATES instead of CREATING a duplicate entity.
                if (newDb.Id > 0)
                {
                    _suppressIndexAutoFill = true;
                    EditDriver.DbId = newDb.Id;
                    _suppressIndexAutoFill = false;
                    IsEditing = true;
                }
            }

            // Reload from DB to stay in sync
            _allDrivers = DatabaseModelMapper.LoadDrivers(_database);
        }

        // Taken after the new id is written, so the assigned DbId is part of the clean baseline.
        MarkClean();

        // Keep the saved driver selected so a following save updates it
        // instead of creating a duplicate
        if (EditDriver.DbId > 0)
        {
            var prev = _internalSelect;
            _internalSelect = true;
            // Selected through the field, not the setter, so the form is not replaced with the
            // reloaded list copy.
            try { SetProperty(ref _selectedDriver, _allDrivers.FirstOrDefault(d => d.DbId == EditDriver.DbId), nameof(SelectedDriver)); }
            finally { _internalSelect = prev; }
        }
        // The refilter finds this selection again by DbId in the rebuilt grid.
        FilterDrivers();
        return true;
    }

    /// <summary>
    /// Removes the selected list driver, not the form's copy. A stored driver is deleted in the
    /// database and the list is reloaded; a driver without a stored id is removed from memory by
    /// reference. Any form edits are replaced without a prompt.
    /// </summary>
    private void OnDeleteDriver()
    {
        if (SelectedDriver == null) return;

        // Read before the selection is cleared, for the status message.
        var name = SelectedDriver.Name;

        if (_database != null && SelectedDriver.DbId > 0)
        {
            _database.DeleteDriver(SelectedDriver.DbId);
            _allDrivers = DatabaseModelMapper.LoadDrivers(_database);
        }
        else
        {
            _allDrivers.Remove(SelectedDriver);
        }

        var prev = _internalSelect;
        _internalSelect = true;
        try { SelectedDriver = null; } finally { _internalSelect = prev; }
        _suppressIndexAutoFill = true;
        EditDriver = new Driver { ClassName = SelectedClassName, Active = "YY" };
        _suppressIndexAutoFill = false;
        IsEditing = false;
        MarkClean();
        OnPropertyChanged(nameof(EditDriver));
        FilterDrivers();
        StatusMessage = $"Deleted: {name}";
    }

    /// <summary>
    /// Copies every form field except DbId, so an updated list entry keeps its own id and a new
    /// entry starts with the default id.
    /// </summary>
    private static void CopyDriverFields(Driver source, Driver target)
    {
        target.ClassName = source.ClassName;
        target.Number = source.Number;
        target.Name = source.Name;
        target.DialIn = source.DialIn;
        target.Flag1 = source.Flag1;
        target.Active = source.Active;
        target.Custom1 = source.Custom1;
        target.Custom2 = source.Custom2;
        target.Custom3 = source.Custom3;
        target.Custom4 = source.Custom4;
        target.Custom5 = source.Custom5;
        target.Custom6 = source.Custom6;
        target.Custom7 = source.Custom7;
        target.PhotoPath = source.PhotoPath;
    }
}
