using System.Collections.ObjectModel;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;
using WelriLix.Data;
using WelriLix.Helpers;
using WelriLix.Services;

namespace WelriLix.ViewModels;

/// <summary>
/// The Online Entries queue: drivers who filed pre-registrations through the
/// event's public URL, waiting for staff to work through at the counter.
///
/// CheckNow reaches the website, brings down any new entries and lists what
/// each event has so far.
///
/// Sign-in and turn-away happen HERE. The entrant's numbers are collected with
/// nothing verified — they haven't been licensed, insured, teched or paid.
/// </summary>
public class PreRegistrationViewModel : ViewModelBase
{
    private readonly MainViewModel _mainViewModel;
    private EventEntity? _selectedEvent;
    private PreRegistrationEntity? _selectedEntry;
    private bool _showDealtWith;
    private int _pendingCount;
    private bool _isBusy;
    private List<PreRegistrationEntity> _all = new();
    private ClassEntity? _promoteClass;
    private string _search = string.Empty;
    private string _statusMessage = string.Empty;
    private string _promoteDialIn = string.Empty;
    private string _cloudSummary = string.Empty;

    public ObservableCollection<EventEntity> Events { get; } = new();
    public ObservableCollection<PreRegistrationEntity> Entries { get; } = new();
    public ObservableCollection<ClassEntity> Classes { get; } = new();

    /// <summary>The field answers from the selected entry, reshaped for display.</summary>
    public ObservableCollection<ExtraAnswer> SelectedExtras { get; } = new();

    public PreRegistrationViewModel(MainViewModel mainViewModel)
    {
        _mainViewModel = mainViewModel;

        // Check now is enabled only while a cloud service exists and no check is running. Sign-in
        // and turn-away are enabled only for an entry that is still waiting.
        RefreshCommand = new RelayCommand(_ => LoadData());
        CheckNowCommand = new AsyncRelayCommand(OnCheckNow, () => CanReachCloud && !IsBusy);
        PromoteCommand = new RelayCommand(_ => OnPromote(), _ => SelectedEntry != null && SelectedEntry.IsPending);
        RejectCommand = new RelayCommand(_ => OnReject(), _ => SelectedEntry != null && SelectedEntry.IsPending);
    }

    public ICommand RefreshCommand { get; }
    public ICommand CheckNowCommand { get; }
    public ICommand PromoteCommand { get; }
    public ICommand RejectCommand { get; }

    // ------------------------------------------------------------------------
    // State
    // ------------------------------------------------------------------------

    /// <summary>
    /// True when a cloud registration service is available. Says nothing about
    /// whether the cloud is reachable right now.
    /// </summary>
    public bool CanReachCloud => _mainViewModel.CloudRegistration != null;

    public EventEntity? SelectedEvent
    {
        get => _selectedEvent;
        set
        {
            if (SetProperty(ref _selectedEvent, value))
            {
                ApplyFilter();
            }
        }
    }

    public PreRegistrationEntity? SelectedEntry
    {
        get => _selectedEntry;
        set
        {
            if (SetProperty(ref _selectedEntry, value))
            {
                LoadExtras(value);

                // Preselect the class the entry was filed under. If that class is no longer in
                // Classes, PromoteClass stays null and SelectedClassWarning explains why.
                var classId = value?.ClassId;
                PromoteClass = classId.HasValue
                    ? Classes.FirstOrDefault(c => c.Id == classId.Value)
                    : null;
                // Clear the dial-in so a value typed for the previous entrant is not carried over
                // to this one.
                PromoteDialIn = string.Empty;

                OnPropertyChanged(nameof(HasSelection));
                OnPropertyChanged(nameof(SelectedClassWarning));
                OnPropertyChanged(nameof(HasSelectedClassWarning));
            }
        }
    }

    public bool HasSelection => SelectedEntry != null;

    public string Search
    {
        get => _search;
        set
        {
            if (SetProperty(ref _search, value))
            {
                ApplyFilter();
            }
        }
    }

    /// <summary>
    /// Waiting entries only, or every entry recorded? The waiting queue is the
    /// default — the point is to empty it, and a dealt-with entry is no longer
    /// something anyone needs to do anything about.
    /// </summary>
    public bool ShowDealtWith
    {
        get => _showDealtWith;
        set
        {
            if (SetProperty(ref _showDealtWith, value))
            {
                ApplyFilter();
            }
        }
    }

    /// <summary>
    /// Status line: whether Check now found anything or failed lands here.
    /// </summary>
    public string StatusMessage
    {
        get => _statusMessage;
        set => SetProperty(ref _statusMessage, value);
    }

    /// <summary>
    /// How many entries are still waiting, for the notification badge.
    /// </summary>
    public int PendingCount
    {
        get => _pendingCount;
        private set
        {
            if (SetProperty(ref _pendingCount, value))
            {
                OnPropertyChanged(nameof(HasPending));
            }
        }
    }

    public bool HasPending => PendingCount > 0;

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (SetProperty(ref _isBusy, value))
            {
                // The Check now button's CanExecute reads IsBusy, so WPF is told to re-query it.
                // Without this, the button can stay disabled after a check until the next input.
                CommandManager.InvalidateRequerySuggested();
            }
        }
    }

    /// <summary>What each of this organization's events has had pre-registered.</summary>
    public string CloudSummary
    {
        get => _cloudSummary;
        private set => SetProperty(ref _cloudSummary, value);
    }

    public ClassEntity? PromoteClass
    {
        get => _promoteClass;
        set
        {
            if (SetProperty(ref _promoteClass, value))
            {
                CommandManager.InvalidateRequerySuggested();
            }
        }
    }

    public string PromoteDialIn
    {
        get => _promoteDialIn;
        set => SetProperty(ref _promoteDialIn, value);
    }

    /// <summary>
    /// Why the selected entry has no class to sign into, if that is the case.
    /// Empty when there's nothing to warn about.
    /// </summary>
    public string SelectedClassWarning
    {
        get
        {
            var entry = SelectedEntry;
            if (entry == null || entry.ClassId.HasValue)
            {
                return string.Empty;
            }

            return string.IsNullOrWhiteSpace(entry.ClassName)
                ? "This entry has no class. Pick one before signing them in."
                : $"\"{entry.ClassName}\" no longer matches a class here — it may have been renamed or removed since the entry was filed. Pick the class to sign them into.";
        }
    }

    public bool HasSelectedClassWarning => !string.IsNullOrWhiteSpace(SelectedClassWarning);

    // ------------------------------------------------------------------------
    // Loading
    // ------------------------------------------------------------------------

    public void LoadData()
    {
        var service = _mainViewModel.DataService;

        try
        {
            // Every pre-registration is held in memory. Event, waiting-only and search filtering
            // all run over this list without going back to the database.
            _all = service.GetPreRegistrations().ToList();

            var events = service.GetEvents();
            // Captured before the lists are rebuilt, so the same event stays selected after a
            // reload.
            var keepEventId = SelectedEvent?.Id ?? 0;

            Events.Clear();
            foreach (var e in events)
            {
                Events.Add(e);
            }

            Classes.Clear();
            foreach (var c in service.GetClasses())
            {
                Classes.Add(c);
            }

            // Writing the backing field skips the setter's ApplyFilter, so filtering runs once,
            // below. Choice order: same event by Id, then the first active event, then the first
            // event. With no events it is null, and every entry shows.
            SetProperty(ref _selectedEvent,
                events.FirstOrDefault(e => e.Id == keepEventId)
                    ?? events.FirstOrDefault(e => e.IsActive)
                    ?? events.FirstOrDefault(),
                nameof(SelectedEvent));

            // ApplyFilter already re-reads the selected row from the live list
            // (it preserves selection by Id), and re-runs LoadExtras.
            ApplyFilter();

            RefreshPendingCount();
        }
        catch (Exception ex)
        {
            AppLogger.Error("PreRegVm", "Failed to load pre-registrations", ex);
            StatusMessage = "Could not load pre-registrations: " + ex.Message;
        }
    }

    /// <summary>
    /// Re-read just the waiting count. Cheaper than LoadData(): no class or
    /// event lists, no re-filter.
    /// </summary>
    public void RefreshPendingCount()
    {
        try
        {
            PendingCount = _mainViewModel.DataService.GetPreRegistrations(pendingOnly: true).Count;
        }
        catch (Exception ex)
        {
            // A busy database shouldn't blow up a whole screen over a counter.
            AppLogger.Debug("PreRegVm", $"Could not refresh pending count: {ex.Message}");
        }
    }

    private void ApplyFilter()
    {
        // 0 when nothing is selected.
        var keepId = SelectedEntry?.Id ?? 0;

        IEnumerable<PreRegistrationEntity> filtered = _all;

        if (SelectedEvent != null)
        {
            filtered = filtered.Where(p => p.EventId == SelectedEvent.Id);
        }

        if (!ShowDealtWith)
        {
            filtered = filtered.Where(p => p.IsPending);
        }

        if (!string.IsNullOrWhiteSpace(Search))
        {
            // A search of only spaces applies no filter. Other searches are trimmed, so " 42 "
            // matches "42".
            var q = Search.Trim();

            // Matched on what the entrant typed, not anything cleaned up.
            filtered = filtered.Where(p =>
                p.ConfirmationCode.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                p.DisplayName.Contains(q, StringComparison.OrdinalIgnoreCase) ||
                p.VehicleNumber.Contains(q, StringComparison.OrdinalIgnoreCase));
        }

        Entries.Clear();
        foreach (var p in filtered)
        {
            Entries.Add(p);
        }

        // Writing the field bypasses the setter, so the class and dial-in picked so far are kept
        // while the same entry stays listed. If the filter drops the entry, the selection becomes
        // null.
        SetProperty(ref _selectedEntry, Entries.FirstOrDefault(p => p.Id == keepId), nameof(SelectedEntry));
        LoadExtras(SelectedEntry);

        OnPropertyChanged(nameof(HasSelection));

        // For example, "1 entry" or "3 entries".
        StatusMessage = Entries.Count == 0
            ? (ShowDealtWith ? "No entries." : "No entries waiting.")
            : $"{Entries.Count} entr{(Entries.Count == 1 ? "y" : "ies")}";
    }

    private void LoadExtras(PreRegistrationEntity? entry)
    {
        SelectedExtras.Clear();
        if (entry == null)
        {
            return;
        }

        // Each answer becomes one row, labelled from its key and shown in the order ParseAnswers
        // returns it.
        foreach (var (key, value) in RegistrationFieldRow.ParseAnswers(entry.ExtrasJson))
        {
            SelectedExtras.Add(new ExtraAnswer(Humanize(key), value));
        }
    }

    /// <summary>
    /// "fireExtinguisherExp" → "Fire Extinguisher Exp". The key is all this
    /// screen has to show for an answer that isn't one of the known columns.
    /// </summary>
    internal static string Humanize(string key)
    {
        // Empty or all-space keys come back unchanged. Any other key gives a non-empty string, so
        // spaced[0] below is in range.
        if (string.IsNullOrWhiteSpace(key))
        {
            return key;
        }

        // Underscores and hyphens become spaces, then a space goes before each capital that
        // follows a lowercase letter or digit. "tire_sizeRear" becomes "tire size Rear". A run of
        // capitals such as "VIN" stays together.
        var spaced = Regex.Replace(key.Replace('_', ' ').Replace('-', ' '), "(?<=[a-z0-9])(?=[A-Z])", " ");
        // Only the first character is raised. The rest keeps its case, so "tire size Rear" becomes
        // "Tire size Rear".
        return char.ToUpperInvariant(spaced[0]) + spaced[1..];
    }

    /// <summary>
    /// One extra-field answer, ready to bind.
    /// </summary>
    public sealed record ExtraAnswer(string Label, string Value);

    // ------------------------------------------------------------------------
    // Cloud
    // ------------------------------------------------------------------------

    private async Task OnCheckNow()
    {
        var cloud = _mainViewModel.CloudRegistration;
        if (cloud == null)
        {
            return;
        }

        // Disables Check now, so two polls can't overlap.
        IsBusy = true;
        StatusMessage = "Checking the cloud...";

        try
        {
            // Poll before the count, so anything it brings down is already in
            // the table when the summary and the list are read.
            var added = await cloud.PollOnceAsync();

            var mine = await cloud.GetMyEventsAsync();
            CloudSummary = mine.Count == 0
                ? "No events published for online registration."
                : string.Join("   ", mine.Select(FormatMyEvent));

            // Reloads after the poll so new entries and the pending badge show up. LoadData
            // rewrites StatusMessage through ApplyFilter, so the poll result must be set after it.
            LoadData();

            StatusMessage = added == 0
                ? "Nothing new."
                : $"{added} new entr{(added == 1 ? "y" : "ies")}.";
        }
        catch (Exception ex)
        {
            AppLogger.Error("PreRegVm", "Cloud check failed", ex);
            StatusMessage = "Cloud check failed: " + ex.Message;
        }
        finally
        {
            // Runs on failure too, so the button always comes back.
            IsBusy = false;
        }
    }

    /// <summary>
    /// For example, "Test and Tune: 12 entered, 3 not yet collected".
    /// </summary>
    private static string FormatMyEvent(VelbeTia.Contracts.MyEventDto e) =>
        $"{e.Name}: {e.EntryCount} entered, {e.UncollectedCount} not yet collected";

    // ------------------------------------------------------------------------
    // Sign-in and turn-away
    // ------------------------------------------------------------------------

    private void OnPromote()
    {
        if (SelectedEntry is not { } entry)
        {
            return;
        }

        // A class picked on screen wins over the one on the entry. With neither, the id is 0 and
        // sign-in is refused.
        var classId = PromoteClass?.Id ?? entry.ClassId ?? 0;
        if (classId <= 0)
        {
            StatusMessage = "Pick a class to sign this entrant into.";
            return;
        }

        // An empty or unparseable dial-in leaves 0. Parsing follows the current culture, and
        // negative values are clamped to 0.
        _ = decimal.TryParse(PromoteDialIn, out var dialIn);
        if (dialIn < 0)
        {
            dialIn = 0;
        }

        // No is the default button, so pressing Enter does not sign anyone in.
        var confirm = MessageBox.Show(
            $"Sign in {entry.DisplayName} (#{entry.VehicleNumber}) — confirmation {entry.ConfirmationCode}?\n\n" +
            "Nothing on this entry has been verified: it is what the entrant typed into the public form. " +
            "Only sign them in once licensing, insurance, tech and entry fees have been settled at the counter.",
            "Sign In Entrant",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question,
            MessageBoxResult.No);

        if (confirm != MessageBoxResult.Yes)
        {
            StatusMessage = "Sign-in cancelled.";
            return;
        }

        try
        {
            var riderNumber = _mainViewModel.DataService.PromotePreRegistration(entry.Id, classId, dialIn);

            // A null rider number is the only way the service reports a missing entry here.
            if (riderNumber == null)
            {
                StatusMessage = "Sign-in failed — the entry could not be found.";
                return;
            }

            StatusMessage = $"Signed in: {entry.DisplayName} (#{entry.VehicleNumber}).";
            LoadData();
        }
        catch (Exception ex)
        {
            AppLogger.Error("PreRegVm", $"Failed to sign in pre-registration {entry.ConfirmationCode}", ex);
            StatusMessage = "Sign-in failed: " + ex.Message;
            MessageBox.Show(
                $"Could not sign in {entry.DisplayName}.\n\n{ex.Message}",
                "Sign In Failed",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    private void OnReject()
    {
        if (SelectedEntry is not { } entry)
        {
            return;
        }

        var confirm = MessageBox.Show(
            $"Turn away {entry.DisplayName} (#{entry.VehicleNumber})?\n\n" +
            "The entry is kept as a record that they tried — it just stops appearing in the waiting list.",
            "Turn Away Entry",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question,
            MessageBoxResult.No);

        if (confirm != MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            // The entry is kept with this reason attached. It leaves the waiting list because it
            // is no longer pending.
            _mainViewModel.DataService.RejectPreRegistration(entry.Id, "Turned away at sign-in");
            StatusMessage = "Turned away: " + entry.DisplayName + ".";
            LoadData();
        }
        catch (Exception ex)
        {
            AppLogger.Error("PreRegVm", $"Failed to reject pre-registration {entry.ConfirmationCode}", ex);
            StatusMessage = "Could not update the entry: " + ex.Message;
        }
    }
}
