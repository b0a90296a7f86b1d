/*
 * Backs an event-management screen: it lists local events and classes from the data service and
 * tracks the selected event and class. From that selection it derives the registrations list, the
 * driver search results and the online-registration editor. Setting SelectedEvent reloads result
 * counts, registrations and registration settings, and setting SelectedClass reloads the
 * class-filtered registrations and driver search. Saving registration settings validates a
 * snapshot first, stores it through the data service, then publishes it through the main view
 * model's cloud registration service when one exists. LANDAVEL operations all go through one
 * wrapper that shares a single cancellation source and the IsSyncing flag, and that flag gates the
 * LANDAVEL commands.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using WelriLix.Branding;
using WelriLix.Data;
using WelriLix.Helpers;
using WelriLix.Services;
using VelbeTia.Contracts;
using static WelriLix.Services.CloudRegistrationService;

namespace WelriLix.ViewModels;

/// <summary>
/// Bound collections are rebuilt by clearing and refilling them from the data service, except
/// RegistrationFields, which the add and remove commands edit in place.
/// </summary>
public class EventViewModel : ViewModelBase
{
    /// <summary>
    /// Every data, cloud, database and pre-registration access goes through this reference on each
    /// call, instead of through services cached at construction.
    /// </summary>
    private readonly MainViewModel _mainViewModel;

    public ObservableCollection<EventEntity> Events { get; } = new();
    public ObservableCollection<RegistrationEntity> Registrations { get; } = new();
    public ObservableCollection<DriverEntity> DriverSearchResults { get; } = new();
    /// <summary>
    /// Filled by LoadEvents before it sets SelectedEvent, so the registration class checklist is
    /// always built from the freshly loaded classes.
    /// </summary>
    public ObservableCollection<ClassEntity> Classes { get; } = new();
    /// <summary>
    /// Filled only by the LANDAVEL load-events operation; the import command works from the item
    /// selected here.
    /// </summary>
    public ObservableCollection<LandavelEventListItem> LandavelEvents { get; } = new();
    /// <summary>
    /// One checkbox option per entry in Classes, ticked from the event's stored class id list.
    /// </summary>
    public ObservableCollection<RegistrationClassOption> RegistrationClasses { get; } = new();
    /// <summary>
    /// Editable custom-question rows; Snapshot serializes them into the event's
    /// RegistrationFieldsJson.
    /// </summary>
    public ObservableCollection<RegistrationFieldRow> RegistrationFields { get; } = new();

    private EventEntity? _selectedEvent;
    private string _newEventName = string.Empty;
    private string _newEventVenue = string.Empty;
    private DateTime _newEventStart = DateTime.Today;
    private DateTime? _newEventEnd;
    private string _statusMessage = string.Empty;
    private int _registrationCount;
    private int _resultCount;
    private string _driverSearch = string.Empty;
    private bool _isSyncing;
    /// <summary>
    /// Replaced at the start of every LANDAVEL operation after the previous one is cancelled and
    /// disposed, so the cancel command only ever reaches the most recent operation.
    /// </summary>
    private CancellationTokenSource? _syncCts;
    /// <summary>
    /// Holds the last raw API response, for display only; nothing parses it back.
    /// </summary>
    private string _landavelRawJson = string.Empty;
    private ClassEntity? _selectedClass;
    private RegistrationEntity? _selectedRegistration;
    private LandavelEventListItem? _selectedLandavelEvent;
    private bool _allowOnlineRegistration;
    private DateTime? _registrationOpensAt;
    private DateTime? _registrationClosesAt;
    /// <summary>
    /// Kept as text because they bind to text boxes; Snapshot and OnSaveRegistration parse them,
    /// and "", "0", "-3" or "abc" all become null (no cap).
    /// </summary>
    private string _entryLimit = string.Empty;
    private string _perClassEntryLimit = string.Empty;
    /// <summary>
    /// Defaults to true, which matches the fallback LoadRegistrationSettings uses when no event is
    /// selected.
    /// </summary>
    private bool _showEntryList = true;
    private string _registrationStatus = string.Empty;
    private bool _isPublishing;

    /// <summary>
    /// Activate and Delete are disabled for the active event, Archive and Unarchive exclude each
    /// other by IsArchived, and the async commands are disabled while a sync or publish is running.
    /// </summary>
    public EventViewModel(MainViewModel mainViewModel)
    {
        _mainViewModel = mainViewModel;
        CreateEventCommand = new RelayCommand(_ => OnCreateEvent());
        ActivateEventCommand = new RelayCommand(_ => OnActivateEvent(),
            _ => SelectedEvent != null && !SelectedEvent.IsActive);
        DeleteEventCommand = new RelayCommand(_ => OnDeleteEvent(),
            _ => SelectedEvent != null && !SelectedEvent.IsActive);
        ArchiveEventCommand = new RelayCommand(_ => OnArchiveEvent(),
            _ => SelectedEvent != null && !SelectedEvent.IsArchived);
        UnarchiveEventCommand = new RelayCommand(_ => OnUnarchiveEvent(),
            _ => SelectedEvent != null && SelectedEvent.IsArchived);
        RefreshCommand = new RelayCommand(_ => LoadEvents());
        // The driver arrives as the command parameter; anything that isn't a DriverEntity becomes
        // null, and OnRegisterDriver then does nothing.
        RegisterDriverCommand = new RelayCommand(p => OnRegisterDriver(p as DriverEntity),
            _ => SelectedEvent != null);
        UnregisterDriverCommand = new RelayCommand(_ => OnUnregisterDriver(),
            _ => SelectedRegistration != null);
        RegisterAllCommand = new RelayCommand(_ => OnRegisterAll(),
            _ => SelectedEvent != null && SelectedClass != null);

        // LANDAVEL commands need BrandInfo.HasApi and no running sync; the import and refresh
        // commands also need the matching selection.
        LandavelLoadEventsCommand = new AsyncRelayCommand(OnLandavelLoadEvents,
            () => BrandInfo.HasApi && !IsSyncing);
        LandavelImportEventCommand = new AsyncRelayCommand(OnLandavelImportEvent,
            () => BrandInfo.HasApi && SelectedLandavelEvent != null && !IsSyncing);
        LandavelSyncClassesCommand = new AsyncRelayCommand(OnLandavelSyncClasses,
            () => BrandInfo.HasApi && !IsSyncing);
        LandavelRefreshEntriesCommand = new AsyncRelayCommand(OnLandavelRefreshEntries,
            () => BrandInfo.HasApi && SelectedEvent != null && !IsSyncing);
        // Enabled only while a sync runs; it only signals the shared token.
        LandavelCancelCommand = new RelayCommand(_ => OnLandavelCancel(), _ => IsSyncing);

        SaveRegistrationCommand = new AsyncRelayCommand(OnSaveRegistration,
            () => SelectedEvent != null && !IsPublishing);
        CopyRegistrationUrlCommand = new RelayCommand(_ => OnCopyRegistrationUrl(),
            _ => !string.IsNullOrWhiteSpace(SelectedEvent?.RegistrationUrl));
        OpenRegistrationUrlCommand = new RelayCommand(_ => OnOpenRegistrationUrl(),
            _ => !string.IsNullOrWhiteSpace(SelectedEvent?.RegistrationUrl));
        // Needs a CloudEventId, i.e. the event must already have been published; the missing cloud
        // service case is checked inside the handler.
        ResyncRegistrationsCommand = new AsyncRelayCommand(OnResyncRegistrations,
            () => SelectedEvent != null && !string.IsNullOrWhiteSpace(SelectedEvent.CloudEventId) && !IsPublishing);
        AddRegistrationFieldCommand = new RelayCommand(_ => OnAddRegistrationField());
        RemoveRegistrationFieldCommand = new RelayCommand(p => OnRemoveRegistrationField(p as RegistrationFieldRow));
    }

    public bool IsSyncing
    {
        get => _isSyncing;
        private set
        {
            // SetProperty reports a real change only, so the requery runs once per transition.
            if (SetProperty(ref _isSyncing, value))
            {
                // The flag flips after awaits rather than on user input, so command buttons would
                // otherwise keep a stale enabled state until the next input event.
                CommandManager.InvalidateRequerySuggested();
            }
        }
    }

    /// <summary>
    /// Same condition the LANDAVEL command predicates use, exposed so the view can hide the sync
    /// section.
    /// </summary>
    public bool ShowLandavelSync => BrandInfo.HasApi;

    public LandavelEventListItem? SelectedLandavelEvent
    {
        get => _selectedLandavelEvent;
        set => SetProperty(ref _selectedLandavelEvent, value);
    }

    public string LandavelRawJson
    {
        get => _landavelRawJson;
        set => SetProperty(ref _landavelRawJson, value);
    }

    public EventEntity? SelectedEvent
    {
        get => _selectedEvent;
        set
        {
            // Reselecting the same event doesn't reload; a different one reloads counts,
            // registrations and the registration editor.
            if (SetProperty(ref _selectedEvent, value))
            {
                LoadEventDetails();
            }
        }
    }

    public ClassEntity? SelectedClass
    {
        get => _selectedClass;
        set
        {
            if (SetProperty(ref _selectedClass, value))
            {
                // LoadRegistrations also runs SearchDrivers when an event is selected, so the
                // driver list follows the new class either way.
                LoadRegistrations();
                SearchDrivers();
            }
        }
    }

    public RegistrationEntity? SelectedRegistration
    {
        get => _selectedRegistration;
        set => SetProperty(ref _selectedRegistration, value);
    }

    public string DriverSearch
    {
        get => _driverSearch;
        set
        {
            // The setter doesn't check for a change, so the search reruns on every assignment,
            // such as each keystroke.
            SetProperty(ref _driverSearch, value);
            SearchDrivers();
        }
    }

    public string NewEventName
    {
        get => _newEventName;
        set => SetProperty(ref _newEventName, value);
    }

    public string NewEventVenue
    {
        get => _newEventVenue;
        set => SetProperty(ref _newEventVenue, value);
    }

    public DateTime NewEventStart
    {
        get => _newEventStart;
        set => SetProperty(ref _newEventStart, value);
    }

    public DateTime? NewEventEnd
    {
        get => _newEventEnd;
        set => SetProperty(ref _newEventEnd, value);
    }

    public string StatusMessage
    {
        get => _statusMessage;
        set => SetProperty(ref _statusMessage, value);
    }

    /// <summary>
    /// Counts every registration of the event across all classes, even while Registrations shows
    /// only the selected class.
    /// </summary>
    public int RegistrationCount
    {
        get => _registrationCount;
        set => SetProperty(ref _registrationCount, value);
    }

    public int ResultCount
    {
        get => _resultCount;
        set => SetProperty(ref _resultCount, value);
    }

    public ICommand CreateEventCommand { get; }
    public ICommand ActivateEventCommand { get; }
    public ICommand DeleteEventCommand { get; }
    public ICommand ArchiveEventCommand { get; }
    public ICommand UnarchiveEventCommand { get; }
    public ICommand RefreshCommand { get; }
    public ICommand RegisterDriverCommand { get; }
    public ICommand UnregisterDriverCommand { get; }
    public ICommand RegisterAllCommand { get; }
    public ICommand LandavelLoadEventsCommand { get; }
    public ICommand LandavelImportEventCommand { get; }
    public ICommand LandavelSyncClassesCommand { get; }
    public ICommand LandavelRefreshEntriesCommand { get; }
    public ICommand LandavelCancelCommand { get; }

    public bool AllowOnlineRegistration
    {
        get => _allowOnlineRegistration;
        set => SetProperty(ref _allowOnlineRegistration, value);
    }

    public DateTime? RegistrationOpensAt
    {
        get => _registrationOpensAt;
        set => SetProperty(ref _registrationOpensAt, value);
    }

    public DateTime? RegistrationClosesAt
    {
        get => _registrationClosesAt;
        set => SetProperty(ref _registrationClosesAt, value);
    }

    public string EntryLimit
    {
        get => _entryLimit;
        set => SetProperty(ref _entryLimit, value);
    }

    public string PerClassEntryLimit
    {
        get => _perClassEntryLimit;
        set => SetProperty(ref _perClassEntryLimit, value);
    }

    public bool ShowEntryList
    {
        get => _showEntryList;
        set => SetProperty(ref _showEntryList, value);
    }

    /// <summary>
    /// Status line for the online-registration tab only; the other operations report through
    /// StatusMessage.
    /// </summary>
    public string RegistrationStatus
    {
        get => _registrationStatus;
        private set => SetProperty(ref _registrationStatus, value);
    }

    /// <summary>True while a publish/save round trip to the cloud is running.</summary>
    public bool IsPublishing
    {
        get => _isPublishing;
        private set
        {
            // Publishing toggles across awaits, so commands are requeried here just as for
            // IsSyncing.
            if (SetProperty(ref _isPublishing, value)) CommandManager.InvalidateRequerySuggested();
        }
    }

    /// <summary>Whether the selected event's entry form is currently open to the public.</summary>
    public bool IsRegistrationLive => SelectedEvent?.RegistrationLive ?? false;

    /// <summary>The selected event's public entry-form link (empty until it's been published).</summary>
    public string RegistrationUrl => SelectedEvent?.RegistrationUrl ?? string.Empty;

    /// <summary>
    /// Drives the QR code and the copy and open commands' visibility in the view.
    /// </summary>
    public bool HasRegistrationUrl => !string.IsNullOrWhiteSpace(RegistrationUrl);

    /// <summary>Why the form isn't open right now, as words (empty when it is).</summary>
    public string RegistrationNotice => SelectedEvent?.RegistrationNotice ?? string.Empty;

    /// <summary>
    /// True when the event's stored notice explains why the entry form isn't open.
    /// </summary>
    public bool HasRegistrationNotice => !string.IsNullOrWhiteSpace(RegistrationNotice);

    /// <summary>
    /// The link, as a scannable QR code, generated from <see cref="RegistrationUrl"/>.
    /// <c>null</c> until an event has been published.
    /// </summary>
    public ImageSource? RegistrationQrCode
        => HasRegistrationUrl ? QrCodeGenerator.Create(RegistrationUrl, 6) : null;

    /// <summary>
    /// The choices for a custom field's input kind.
    /// </summary>
    public static IReadOnlyList<string> RegistrationFieldTypeOptions { get; } =
        new[] { "text", "number", "select", "checkbox", "date" };

    /// <summary>
    /// Commands for the online-registration editor, built in the constructor with their enable
    /// rules.
    /// </summary>
    public ICommand SaveRegistrationCommand { get; }
    public ICommand CopyRegistrationUrlCommand { get; }
    public ICommand OpenRegistrationUrlCommand { get; }
    public ICommand ResyncRegistrationsCommand { get; }
    public ICommand AddRegistrationFieldCommand { get; }
    public ICommand RemoveRegistrationFieldCommand { get; }

    /// <summary>
    /// Pulls the selected event's registration settings out of the entity into the editable
    /// properties the tab binds to — and builds the class checklist from every class, so the
    /// operator can see and untick them all rather than having to know names.
    /// </summary>
    private void LoadRegistrationSettings()
    {
        // Reads the selection once so every field below comes from the same event.
        var ev = SelectedEvent;

        // With no event the editor resets to defaults: registration off, no dates, empty limits,
        // entry list shown.
        AllowOnlineRegistration = ev?.AllowOnlineRegistration ?? false;
        RegistrationOpensAt = ev?.RegistrationOpensAt;
        RegistrationClosesAt = ev?.RegistrationClosesAt;
        // A null limit becomes an empty box; 25 becomes "25".
        EntryLimit = ev?.EntryLimit?.ToString() ?? string.Empty;
        PerClassEntryLimit = ev?.PerClassEntryLimit?.ToString() ?? string.Empty;
        ShowEntryList = ev?.ShowEntryList ?? true;
        // Cleared so a message from the previously selected event doesn't carry over.
        RegistrationStatus = string.Empty;

        // Stored ids that match no loaded class are silently dropped, because the checklist below
        // only iterates Classes.
        var chosen = ParseClassIds(ev?.RegistrationClassIds);
        RegistrationClasses.Clear();
        // Every class gets a row, ticked or not, so the stored choice can be widened as well as
        // narrowed.
        foreach (var c in Classes)
        {
            RegistrationClasses.Add(new RegistrationClassOption(c) { IsSelected = chosen.Contains(c.Id) });
        }

        RegistrationFields.Clear();
        // Each stored field definition becomes an editable row; an event with no stored fields
        // gives an empty list.
        foreach (var f in ParseFields(ev?.RegistrationFieldsJson))
        {
            RegistrationFields.Add(RegistrationFieldRow.From(f));
        }

        // These properties are computed from SelectedEvent with no setters of their own, so the
        // view only rereads them when notified.
        RaiseRegistrationDisplayChanged();
    }

    private void RaiseRegistrationDisplayChanged()
    {
        // Raises change notices for the six properties derived from the selected event's stored
        // publish state.
        OnPropertyChanged(nameof(IsRegistrationLive));
        OnPropertyChanged(nameof(RegistrationUrl));
        OnPropertyChanged(nameof(HasRegistrationUrl));
        OnPropertyChanged(nameof(RegistrationNotice));
        OnPropertyChanged(nameof(HasRegistrationNotice));
        OnPropertyChanged(nameof(RegistrationQrCode));
    }

    /// <summary>
    /// Parses a comma list of class ids into a set, so duplicates collapse; null, empty or
    /// whitespace input gives an empty set.
    /// </summary>
    internal static HashSet<int> ParseClassIds(string? csv)
    {
        var ids = new HashSet<int>();
        if (string.IsNullOrWhiteSpace(csv)) return ids;

        // Trimming and dropping empty parts means " 3, ,5 " yields 3 and 5.
        foreach (var part in csv.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
        {
            // Parts that aren't integers are skipped, so "3,x,5" gives {3, 5}; a signed value such
            // as "-2" parses as -2.
            if (int.TryParse(part, out var id)) ids.Add(id);
        }
        return ids;
    }

    private async Task OnSaveRegistration()
    {
        // Captured once because the selection can change during the await and the reload in
        // finally.
        var ev = SelectedEvent;
        if (ev is null) return;

        // Used for the save only; the reload in finally goes through LoadEvents.
        var dataService = _mainViewModel.DataService;

        // Classes come in checklist order, which follows the order of Classes.
        var chosen = RegistrationClasses.Where(o => o.IsSelected).Select(o => o.Class).ToList();

        // Check before touching the database, so partial edits aren't saved.
        var refusal = CloudRegistrationService.ValidateForPublish(Snapshot(ev, chosen), chosen);
        // A non-null result is a human-readable refusal; it goes to both the status line and a
        // dialog, and nothing is written.
        if (refusal != null)
        {
            RegistrationStatus = refusal;
            MessageBox.Show(refusal, "Online Registration", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Empty → null ("no cap"); anything else must be a sensible positive number.
        var limit = int.TryParse(EntryLimit, out var overall) && overall > 0 ? overall : (int?)null;
        // Same parse rule as Snapshot: "12" gives 12, while "", "0" and "-1" give null.
        var perClass = int.TryParse(PerClassEntryLimit, out var each) && each > 0 ? each : (int?)null;

        // A fresh snapshot separate from the validated one; this instance is the one saved and
        // published.
        var candidate = Snapshot(ev, chosen);
        // Same values Snapshot already derived from the text boxes, set explicitly on the saved
        // copy.
        candidate.EntryLimit = limit;
        candidate.PerClassEntryLimit = perClass;

        // Disables Save and Re-sync until the finally block clears it.
        IsPublishing = true;
        RegistrationStatus = "Saving...";

        try
        {
            // A null result means the data service didn't store the event; the early return still
            // passes through finally.
            var saved = dataService.SaveEventRegistrationSettings(candidate);
            if (saved is null)
            {
                RegistrationStatus = "The event could not be saved.";
                return;
            }

            // Without a cloud service the save is local only; the status below explains where
            // publishing happens.
            var cloud = _mainViewModel.CloudRegistration;
            if (cloud is null)
            {
                // Publishing a public page is the master PC's job.
                LoadEvents();
                RegistrationStatus = "Saved. Publishing to the cloud runs on the master PC.";
                return;
            }

            RegistrationStatus = "Publishing...";
            // Publishes the stored entity returned by the save, not the candidate, together with
            // the ticked classes.
            ReportPublishOutcome(await cloud.PublishEventAsync(saved, chosen));
        }
        catch (Exception ex)
        {
            // Covers both the local save and the publish; only the exception message reaches the
            // operator.
            AppLogger.Error("EventVm", "Failed to save/publish online registration settings", ex);
            RegistrationStatus = "Error: " + ex.Message;
        }
        finally
        {
            // The flag is cleared before the reload so the commands re-enable.
            IsPublishing = false;
            // LoadEvents reselects an event, which reruns LoadRegistrationSettings and blanks
            // RegistrationStatus, so the outcome is saved around it and put back.
            var outcomeStatus = RegistrationStatus;
            // LoadEvents selects the active event, or the first one, so the editor may switch away
            // from a non-active event that was just saved.
            LoadEvents();
            RegistrationStatus = outcomeStatus;
        }
    }

    /// <summary>
    /// A copy of <paramref name="ev"/> carrying what's currently in the editor — built up
    /// front because the same candidate is checked, saved and published.
    /// </summary>
    private EventEntity Snapshot(EventEntity ev, IReadOnlyList<ClassEntity> chosen) => new()
    {
        Id = ev.Id,
        Name = ev.Name,
        Venue = ev.Venue,
        StartDate = ev.StartDate,
        EndDate = ev.EndDate,
        Notes = ev.Notes,
        IsArchived = ev.IsArchived,
        CloudEventId = ev.CloudEventId,
        AllowOnlineRegistration = AllowOnlineRegistration,
        RegistrationOpensAt = RegistrationOpensAt,
        RegistrationClosesAt = RegistrationClosesAt,
        EntryLimit = int.TryParse(EntryLimit, out var lim) && lim > 0 ? lim : (int?)null,
        PerClassEntryLimit = int.TryParse(PerClassEntryLimit, out var per) && per > 0 ? per : (int?)null,
        RegistrationClassIds = string.Join(',', chosen.Select(c => c.Id)),
        ShowEntryList = ShowEntryList,
        RegistrationFieldsJson = RegistrationFieldRow.Serialize(RegistrationFields)
    };

    /// <summary>
    /// Tells the operator what actually happened, rather than "Published" for every branch.
    /// </summary>
    private void ReportPublishOutcome(EventPublishOutcome outcome)
    {
        // The checks run in order, and the first match decides the message: not attempted, then
        // error, then queued, then a notice, and finally the live flag.
        if (!outcome.Attempted)
        {
            RegistrationStatus = "Saved.";
            return;
        }

        // A problem the operator can act on.
        if (outcome.Error is { Length: > 0 } error)
        {
            // An error is shown as a warning dialog as well as on the status line.
            RegistrationStatus = error;
            MessageBox.Show(error, "Online Registration", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Not a failure: the cloud simply isn't reachable right now.
        if (outcome.WasQueued)
        {
            // A queued publish uses the service's own wording when it supplies one.
            RegistrationStatus = outcome.QueuedMessage ?? "Saved — publishing when the cloud is reachable.";
            return;
        }

        // Published, but the entry form itself is NOT open.
        if (outcome.Notice is { Length: > 0 } notice)
        {
            // A notice is shown as an information dialog, not a warning, because the publish
            // itself succeeded.
            RegistrationStatus = notice;
            MessageBox.Show(notice, "Online Registration", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Only reached when the publish went through with no error, queueing or notice.
        RegistrationStatus = outcome.RegistrationLive
            ? "Published — the entry form is live."
            : "Published. The entry form is not open to the public.";
    }

    private void OnCopyRegistrationUrl()
    {
        // Rechecked here as well as in the command predicate, so a direct call with no link does
        // nothing.
        if (string.IsNullOrWhiteSpace(RegistrationUrl)) return;

        try
        {
            // Clipboard.SetText can throw when another process holds the clipboard, so the failure
            // is reported rather than raised.
            Clipboard.SetText(RegistrationUrl);
            RegistrationStatus = "Entry-form link copied.";
        }
        catch (Exception ex)
        {
            AppLogger.Warning("EventVm", "Could not copy registration URL: " + ex.Message);
            RegistrationStatus = "Could not copy the link — select and copy it by hand.";
        }
    }

    private void OnOpenRegistrationUrl()
    {
        if (string.IsNullOrWhiteSpace(RegistrationUrl)) return;

        try
        {
            // UseShellExecute must be true for a URL to open in the default browser; without it
            // Process.Start treats the string as an executable path.
            Process.Start(new ProcessStartInfo(RegistrationUrl) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            AppLogger.Warning("EventVm", "Could not open registration URL: " + ex.Message);
            RegistrationStatus = "Could not open the link in a browser.";
        }
    }

    private async Task OnResyncRegistrations()
    {
        var ev = SelectedEvent;
        var cloud = _mainViewModel.CloudRegistration;
        // Returns silently when there is no selection or no cloud service; the command predicate
        // doesn't check the latter.
        if (ev is null || cloud is null) return;

        IsPublishing = true;
        RegistrationStatus = "Re-syncing entries...";

        try
        {
            // The result is the number of entries the resync added locally.
            var added = await cloud.ResyncEventAsync(ev);
            // For example, 0 reads "nothing new", 1 reads "1 entry added" and 3 reads "3 entries
            // added".
            RegistrationStatus = added == 0
                ? "Re-sync complete — nothing new."
                : $"Re-sync complete — {added} {(added == 1 ? "entry" : "entries")} added.";

            // New cloud entries change the pending pre-registration count shown elsewhere, so it
            // is refreshed here.
            _mainViewModel.PreRegistration.RefreshPendingCount();
        }
        catch (Exception ex)
        {
            AppLogger.Error("EventVm", "Registration re-sync failed", ex);
            RegistrationStatus = "Re-sync failed: " + ex.Message;
        }
        finally
        {
            // Unlike save, no reload follows, so the status set above stays as written.
            IsPublishing = false;
        }
    }

    private void OnAddRegistrationField()
    {
        // Caps the list at 30 rows; the request is refused with a status message rather than an
        // exception.
        if (RegistrationFields.Count >= 30)
        {
            RegistrationStatus = "An event can ask at most 30 extra questions.";
            return;
        }
        // Starts at count + 1 and skips keys already taken; with extra1 and extra3 left after
        // extra2 was removed, count + 1 = 3 is taken, so the new key is extra4.
        var keyNumber = RegistrationFields.Count + 1;
        while (RegistrationFields.Any(f => f.Key == $"extra{keyNumber}")) keyNumber++;
        // Order is the count before the add, i.e. the new row's zero-based position at the end of
        // the list.
        RegistrationFields.Add(new RegistrationFieldRow
        {
            Key = $"extra{keyNumber}",
            Label = "New question",
            Type = "text",
            Order = RegistrationFields.Count
        });
    }

    private void OnRemoveRegistrationField(RegistrationFieldRow? row)
    {
        // Removing leaves the other rows' keys and Order values unchanged; a null parameter is
        // ignored.
        if (row is not null) RegistrationFields.Remove(row);
    }

    /// <summary>
    /// Full reload from the data service, also used after most edits so the lists reflect stored
    /// state.
    /// </summary>
    public void LoadEvents()
    {
        var dataService = _mainViewModel.DataService;
        Events.Clear();
        foreach (var ev in dataService.GetEvents())
        {
            Events.Add(ev);
        }

        // Classes are refilled before the selection is set below, because that selection rebuilds
        // the checklist from Classes.
        Classes.Clear();
        foreach (var cls in dataService.GetClasses())
        {
            Classes.Add(cls);
        }

        // Prefers the active event, otherwise the first; the details reload only runs when this
        // value differs from the current selection.
        SelectedEvent = Events.FirstOrDefault(e => e.IsActive) ?? Events.FirstOrDefault();
        // An existing class choice is kept so a reload doesn't reset the operator's filter; the
        // first class is picked only when none is set.
        if (SelectedClass == null && Classes.Count > 0)
        {
            SelectedClass = Classes[0];
        }

        StatusMessage = $"{Events.Count} event(s)";
    }

    private void LoadEventDetails()
    {
        var dataService = _mainViewModel.DataService;
        // Without an event everything is zeroed, and the registration editor resets to defaults
        // through LoadRegistrationSettings.
        if (SelectedEvent == null)
        {
            RegistrationCount = 0;
            ResultCount = 0;
            Registrations.Clear();
            LoadRegistrationSettings();
            return;
        }

        // Only the number of results is used here.
        ResultCount = dataService.GetResults(SelectedEvent.Id).Count;
        // Registrations load before the settings so the counts and lists are current when the
        // editor refreshes.
        LoadRegistrations();
        LoadRegistrationSettings();
    }

    private void LoadRegistrations()
    {
        var dataService = _mainViewModel.DataService;
        // Cleared before the event check so a missing event leaves an empty list, not stale rows.
        Registrations.Clear();
        if (SelectedEvent == null) return;

        var regs = dataService.GetRegistrations(SelectedEvent.Id);
        if (SelectedClass != null)
        {
            // Narrows the visible list to the selected class; with no class selected, every
            // registration of the event is shown.
            regs = regs.Where(r => r.ClassId == SelectedClass.Id).ToList();
        }

        foreach (var reg in regs)
        {
            Registrations.Add(reg);
        }

        // Queries again for the unfiltered total; with 12 registrations, 5 of them in the selected
        // class, the list shows 5 and the count shows 12.
        RegistrationCount = dataService.GetRegistrations(SelectedEvent.Id).Count;
        // Refreshes the driver list so a newly registered driver drops out of the search results.
        SearchDrivers();
    }

    private void SearchDrivers()
    {
        var dataService = _mainViewModel.DataService;
        DriverSearchResults.Clear();
        if (SelectedEvent == null) return;

        var drivers = dataService.GetDrivers();
        var regs = dataService.GetRegistrations(SelectedEvent.Id);
        // Built from every registration of the event, so a driver registered in any class is left
        // out of the results for all classes.
        var registeredIds = regs.Select(r => r.DriverId).ToHashSet();

        if (SelectedClass != null)
        {
            // Drivers with no class of their own stay searchable under every class.
            drivers = drivers.Where(d => d.ClassId == SelectedClass.Id || d.ClassId == null)
                .ToList();
        }

        var available = drivers.Where(d => !registeredIds.Contains(d.Id));

        if (!string.IsNullOrWhiteSpace(DriverSearch))
        {
            var search = DriverSearch.Trim();
            // Case-insensitive substring match on name or number; for example "12" matches number
            // "112" as well as "12".
            available = available.Where(d =>
                d.Name.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                d.Number.Contains(search, StringComparison.OrdinalIgnoreCase));
        }

        // Only the first 20 matches are shown, in the order the data service returns them.
        foreach (var drv in available.Take(20))
        {
            DriverSearchResults.Add(drv);
        }
    }

    private void OnRegisterDriver(DriverEntity? driver)
    {
        var dataService = _mainViewModel.DataService;
        if (SelectedEvent == null || driver == null) return;

        // The selected class wins over the driver's own class; with no selection and a driver in
        // class 4, the driver is registered in class 4, and 0 means neither is known.
        var classId = SelectedClass?.Id ?? driver.ClassId ?? 0;
        if (classId == 0)
        {
            StatusMessage = "Select a class first";
            return;
        }

        // The driver's stored DialIn is copied into the registration.
        dataService.Register(SelectedEvent.Id, driver.Id, classId, driver.DialIn);
        StatusMessage = $"Registered: {driver.Name} (#{driver.Number})";
        LoadRegistrations();
    }

    private void OnUnregisterDriver()
    {
        var dataService = _mainViewModel.DataService;
        if (SelectedRegistration == null) return;

        // Read before unregistering, while the registration still carries its driver; "?" when no
        // driver is attached.
        var name = SelectedRegistration.Driver?.Name ?? "?";
        dataService.Unregister(SelectedRegistration.Id);
        StatusMessage = "Unregistered: " + name;
        // Clearing the selection disables the unregister command for the removed row.
        SelectedRegistration = null;
        LoadRegistrations();
    }

    private void OnRegisterAll()
    {
        var dataService = _mainViewModel.DataService;
        if (SelectedEvent == null || SelectedClass == null) return;

        var drivers = dataService.GetDriversByClass(SelectedClass.Id);
        // Registers every driver of the selected class with their DialIn; the returned count is
        // what the status reports.
        var count = dataService.RegisterMany(
            SelectedEvent.Id, SelectedClass.Id,
            drivers.Select(d => (d.Id, d.DialIn)).ToList());

        StatusMessage = $"Registered {count} drivers from {SelectedClass.Name}";
        LoadRegistrations();
    }

    private void OnCreateEvent()
    {
        var dataService = _mainViewModel.DataService;
        // A whitespace-only name counts as empty.
        if (string.IsNullOrWhiteSpace(NewEventName))
        {
            StatusMessage = "Enter an event name";
            return;
        }

        var ev = dataService.CreateEvent(
            NewEventName.Trim(),
            NewEventVenue.Trim(),
            NewEventStart,
            NewEventEnd);

        // Resets the input form to its defaults only after the create call has returned.
        StatusMessage = "Created event: " + ev.Name;
        NewEventName = string.Empty;
        NewEventVenue = string.Empty;
        NewEventStart = DateTime.Today;
        NewEventEnd = null;
        LoadEvents();
        // The main view model holds its own view of the active event, so it is told after every
        // change that can affect it.
        _mainViewModel.RefreshActiveEvent();
    }

    private void OnActivateEvent()
    {
        var dataService = _mainViewModel.DataService;
        if (SelectedEvent == null) return;

        // Which event was active before is left to the data service; the reload then selects the
        // newly active one.
        dataService.SetActiveEvent(SelectedEvent.Id);
        StatusMessage = "Activated: " + SelectedEvent.Name;
        LoadEvents();
        _mainViewModel.RefreshActiveEvent();
    }

    private void OnArchiveEvent()
    {
        var dataService = _mainViewModel.DataService;
        if (SelectedEvent == null) return;

        var name = SelectedEvent.Name;
        // The dialog defaults to No, so pressing Enter cancels.
        var result = MessageBox.Show(
            $"Close (archive) event '{name}'?\n\n" +
            "Its results, registrations and brackets are kept and stay available in Reports and " +
            "Run History, but it's deactivated and removed from the active flow. You can reopen it later.",
            "Close Event", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);

        if (result != MessageBoxResult.Yes)
        {
            StatusMessage = "Close cancelled";
            return;
        }

        // Close in the cloud first so its entry form stops taking entries.
        CancelInCloud(SelectedEvent);

        // Runs after the cloud cancel, whatever that call's outcome.
        dataService.ArchiveEvent(SelectedEvent.Id);
        StatusMessage = "Closed: " + name;
        LoadEvents();
        _mainViewModel.RefreshActiveEvent();
    }

    /// <summary>
    /// Reopening restores the event locally only; it neither activates it nor republishes it to the
    /// cloud.
    /// </summary>
    private void OnUnarchiveEvent()
    {
        var dataService = _mainViewModel.DataService;
        if (SelectedEvent == null) return;

        var name = SelectedEvent.Name;
        dataService.UnarchiveEvent(SelectedEvent.Id);
        StatusMessage = "Reopened: " + name + " (use Activate to make it the current event)";
        LoadEvents();
    }

    private void OnDeleteEvent()
    {
        var dataService = _mainViewModel.DataService;
        if (SelectedEvent == null) return;
        // Rechecked here as well as in the command predicate, because the delete cascades to all
        // of the event's data.
        if (SelectedEvent.IsActive)
        {
            StatusMessage = "Cannot delete the active event";
            return;
        }

        var eventName = SelectedEvent.Name;
        // Counts are read before the dialog so it can state what will be lost.
        var regCount = dataService.GetRegistrations(SelectedEvent.Id).Count;
        var resCount = dataService.GetResults(SelectedEvent.Id).Count;

        var result = MessageBox.Show(
            $"Permanently delete event '{eventName}'?\n\n" +
            $"This will also delete:\n" +
            $"  • {regCount} driver registration(s)\n" +
            $"  • {resCount} race result(s)\n" +
            $"  • All brackets and staging for this event\n\n" +
            $"This cannot be undone.",
            "Delete Event",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning,
            MessageBoxResult.No);

        if (result != MessageBoxResult.Yes)
        {
            StatusMessage = "Delete cancelled";
            return;
        }

        // CancelInCloud catches its own errors, so anything caught here comes from the local
        // delete or the reload after it.
        try
        {
            // Close in the cloud first, before the local data is gone.
            CancelInCloud(SelectedEvent);

            // The dialog text describes this call as removing the event's registrations, results,
            // brackets and staging along with it.
            dataService.DeleteEvent(SelectedEvent.Id);
            StatusMessage = "Deleted: " + eventName;
            LoadEvents();
            _mainViewModel.RefreshActiveEvent();
        }
        catch (Exception ex)
        {
            AppLogger.Error("EventVm", $"Failed to delete event '{eventName}'", ex);
            StatusMessage = "Delete failed: " + ex.Message;
            MessageBox.Show(
                $"Could not delete event '{eventName}'.\n\n{ex.Message}",
                "Delete Failed", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Closes <paramref name="ev"/> in the cloud so its entry form turns phones away.
    /// Best-effort and bounded: the local change always goes ahead, and a slow or
    /// unreachable cloud only holds the operator up for a few seconds.
    /// </summary>
    private void CancelInCloud(EventEntity ev)
    {
        // Null on a secondary client — only the master runs the cloud service.
        var cloud = _mainViewModel.CloudRegistration;
        // An event with no CloudEventId was never published, so there is nothing to cancel.
        if (cloud is null || string.IsNullOrWhiteSpace(ev.CloudEventId)) return;

        try
        {
            // This blocks the calling thread for up to 8 seconds. The cancel runs on the thread
            // pool, so its awaits don't need the blocked UI thread. On timeout the cancel task keeps
            // running unobserved, and the local archive or delete goes ahead either way. A fault
            // that surfaces through Wait arrives wrapped and is caught below.
            if (!Task.Run(() => cloud.CancelEventAsync(ev)).Wait(TimeSpan.FromSeconds(8)))
            {
                // The timeout is logged as info, not a failure, and the archive or delete
                // continues at once.
                AppLogger.Info("EventVm",
                    $"Cloud cancel for '{ev.Name}' is taking a while — queued for retry");
            }
        }
        catch (Exception ex)
        {
            // Failures only log a warning; the caller's local change proceeds regardless.
            AppLogger.Warning("EventVm", $"Cloud cancel for '{ev.Name}' failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Shared wrapper for every LANDAVEL action: it owns cancellation, the IsSyncing flag, the
    /// master-only check and the mapping of exceptions to a status message.
    /// </summary>
    private async Task RunLandavelOperationAsync(string label, Func<LandavelSyncService, CancellationToken, Task> work)
    {
        // Any still-running operation is cancelled and its source disposed before the new one
        // takes over the field.
        _syncCts?.Cancel();
        _syncCts?.Dispose();
        _syncCts = new CancellationTokenSource();
        var ct = _syncCts.Token;

        // Set before the master check so the finally block always has a true flag to clear.
        IsSyncing = true;
        StatusMessage = label + "...";

        try
        {
            // The check sits inside try, so the early return still runs finally and clears
            // IsSyncing.
            if (!_mainViewModel.IsMasterOnlyAvailable)
            {
                StatusMessage = "LANDAVEL sync runs on the master PC only.";
                return;
            }
            // A new sync service per operation means the Log handler below is attached once and
            // never piles up across runs.
            var sync = new LandavelSyncService(_mainViewModel.Database);
            // Log can fire from a thread-pool continuation, so the status is marshalled
            // synchronously onto the UI thread.
            sync.Log += msg => Application.Current.Dispatcher.Invoke(() => StatusMessage = msg);
            await work(sync, ct);
        }
        catch (OperationCanceledException)
        {
            // User cancellation is logged at info level, not as an error.
            AppLogger.Info("EventVm", label + " cancelled by user");
            Application.Current.Dispatcher.Invoke(() => StatusMessage = label + " cancelled");
        }
        catch (LandavelApiException ex)
        {
            AppLogger.Warning("EventVm", label + " — LANDAVEL API error", ex);
            Application.Current.Dispatcher.Invoke(() => StatusMessage = "LANDAVEL API error: " + ex.Message);
        }
        catch (InvalidOperationException ex)
        {
            AppLogger.Error("EventVm", label + " — LANDAVEL not configured", ex);
            Application.Current.Dispatcher.Invoke(() => StatusMessage = "LANDAVEL not configured: " + ex.Message);
        }
        catch (Exception ex)
        {
            AppLogger.Error("EventVm", label + " — unexpected error", ex);
            Application.Current.Dispatcher.Invoke(() => StatusMessage = "Error: " + ex.Message);
        }
        finally
        {
            // Clears the flag on every path, which re-enables the LANDAVEL commands.
            IsSyncing = false;
        }
    }

    private void OnLandavelCancel()
    {
        // Only signals the token; the running operation's own catch sets the final status.
        _syncCts?.Cancel();
        StatusMessage = "Cancelling...";
    }

    private Task OnLandavelLoadEvents()
    {
        return RunLandavelOperationAsync("Loading events from LANDAVEL", async (sync, ct) =>
        {
            // The client lives only for this lambda and is disposed when it ends.
            using var api = new LandavelApiClient();
            var raceTypeId = await sync.GetDragRaceTypeIdAsync(ct);
            // A null race type falls back to the unfiltered listing. The raw JSON is kept only for
            // display in LandavelRawJson.
            var rawJson = raceTypeId != null
                ? await api.GetRawJsonAsync($"api/events?raceTypeId={raceTypeId}&pageSize=500", ct)
                : await api.GetRawJsonAsync("api/events?pageSize=500", ct);

            // The listed events come from the sync service, separately from the raw JSON fetched
            // above.
            var events = await sync.GetDragEventsAsync(ct);

            // Both collections and the status are bound to the view, so they are updated on the UI
            // thread in one step.
            Application.Current.Dispatcher.Invoke(() =>
            {
                LandavelRawJson = rawJson;
                LandavelEvents.Clear();
                foreach (var ev in events)
                {
                    LandavelEvents.Add(ev);
                }
                StatusMessage = $"Found {events.Count} LANDAVEL drag racing event(s)";
            });
        });
    }

    private Task OnLandavelImportEvent()
    {
        // The selection is captured before the operation starts so a later selection change can't
        // alter what is imported.
        var landavelEvent = SelectedLandavelEvent;
        if (landavelEvent == null) return Task.CompletedTask;

        return RunLandavelOperationAsync("Importing " + landavelEvent.Name, async (sync, ct) =>
        {
            // Returns the local event created or updated from the LANDAVEL one.
            var localEvent = await sync.ImportEventAsync(landavelEvent, ct);

            Application.Current.Dispatcher.Invoke(() =>
            {
                StatusMessage = "Imported: " + localEvent.Name;
                // Reloads so the imported event appears, then tells the main view model in case
                // the active event changed.
                LoadEvents();
                _mainViewModel.RefreshActiveEvent();
            });
        });
    }

    private Task OnLandavelSyncClasses()
    {
        return RunLandavelOperationAsync("Syncing LANDAVEL classes", async (sync, ct) =>
        {
            using var api = new LandavelApiClient();
            var raceTypeId = await sync.GetDragRaceTypeIdAsync(ct);
            // The raw class JSON is fetched only when a race type id was found; the import below
            // runs either way.
            if (raceTypeId != null)
            {
                var rawJson = await api.GetRawJsonAsync($"api/raceclasses/by-racetype/{raceTypeId}", ct);
                Application.Current.Dispatcher.Invoke(() => LandavelRawJson = rawJson);
            }

            // The resulting map's count is what the status reports as synced classes.
            var map = await sync.ImportClassesAsync(null, ct);

            Application.Current.Dispatcher.Invoke(() =>
            {
                StatusMessage = $"Synced {map.Count} LANDAVEL class(es)";
                // LoadEvents also refills Classes, so the synced classes show up in the class
                // lists.
                LoadEvents();
            });
        });
    }

    private Task OnLandavelRefreshEntries()
    {
        // Captured up front, like the import, so the refresh targets the event selected when the
        // command ran.
        var ev = SelectedEvent;
        if (ev == null) return Task.CompletedTask;

        return RunLandavelOperationAsync("Refreshing entries for " + ev.Name, async (sync, ct) =>
        {
            // Returns the number of registrations refreshed for this event.
            var count = await sync.RefreshEntriesAsync(ev, ct);

            Application.Current.Dispatcher.Invoke(() =>
            {
                StatusMessage = $"Refreshed {count} registration(s)";
                // Only the registrations are reloaded; the event list and the selection are left
                // alone.
                LoadRegistrations();
            });
        });
    }
}
