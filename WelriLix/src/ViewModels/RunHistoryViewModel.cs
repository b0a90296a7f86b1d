/*
 * Drives the run-history screen. Each filter property re-queries the data service when it changes,
 * and every returned left/right result pair is flattened into one grid row. OnShow and the reset
 * command first fill the event and class lists and write the filter backing fields directly, then
 * run a single query. Reprint fetches the selected row's stored pair by one of its result ids and
 * rebuilds printable results with a banner. It then prints on a background task to the printer
 * list built by the chosen ReprintTarget, posting status text back through the dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using WelriLix.Data;
using WelriLix.Helpers;
using WelriLix.Models;
using WelriLix.Services;

namespace WelriLix.ViewModels;

/// <summary>
/// View-model backing RunHistoryView. Owns:
///   • the source-of-truth query against the results table (via IDataService.GetRunHistory)
///   • the filter row (Event / Mode / Class / From / To / Driver)
///   • the master data-grid binding (Runs)
///   • the Reprint button, which routes a previously-saved pair back through the
///     timeslip printer by reconstructing RaceResult objects from the entity rows.
/// All edits to filters fire a re-query via LoadRuns — no explicit "Search"
/// button is needed (live filtering).
/// </summary>
public class RunHistoryViewModel : ViewModelBase
{
    private readonly MainViewModel _main;
    private readonly IDataService _database;

    // Filter selections ------------------------------------------------------
    private EventEntityChoice? _selectedEvent;
    /// <summary>
    /// Sentinel mode choice: LoadRuns turns it into a null mode filter, so no mode restriction is
    /// applied. It is also the starting value and the value restored by LoadFilterChoices.
    /// </summary>
    private const string AllModes = "All Modes";
    private static readonly string[] ModeOptions = { AllModes, "Practice", "Qualifying", "Eliminations", "Manual" };
    private string _selectedMode = AllModes;
    private ClassEntityChoice? _selectedClass;
    private DateTime? _fromDate;
    private DateTime? _toDate;
    private string _driverSearch = string.Empty;

    // Results + status -------------------------------------------------------
    private RunHistoryRow? _selectedRun;
    private string _statusMessage = string.Empty;
    private int _resultCount;
    private ReprintTarget? _selectedReprintTarget;

    public RunHistoryViewModel(MainViewModel main, IDataService database)
    {
        _main = main;
        _database = database;

        Runs = new ObservableCollection<RunHistoryRow>();
        Events = new ObservableCollection<EventEntityChoice>();
        Classes = new ObservableCollection<ClassEntityChoice>();
        Modes = new ObservableCollection<string>(ModeOptions);
        ReprintTargets = new ObservableCollection<ReprintTarget>();

        // Refresh reloads the printer dropdown as well as the grid, so printers added or changed
        // elsewhere appear without reopening the view.
        RefreshCommand = new RelayCommand(_ => { LoadRuns(); LoadReprintTargets(); });
        ResetFiltersCommand = new RelayCommand(_ => ResetFilters());
        // Reprint is enabled only with both a selected run and a printer target; the setters for
        // those two properties call InvalidateRequerySuggested so WPF re-checks this predicate.
        ReprintCommand = new RelayCommand(_ => OnReprint(), _ => SelectedRun is not null && SelectedReprintTarget is not null);

        // Only the printer targets are loaded here; the filter lists and the first query wait
        // until OnShow.
        LoadReprintTargets();
    }

    /// <summary>Targets the Printer Reprint dropdown can send the slip to: every
    /// configured timeslip printer, plus the LocalPrinter report printer.</summary>
    public ObservableCollection<ReprintTarget> ReprintTargets { get; }

    public ReprintTarget? SelectedReprintTarget
    {
        get => _selectedReprintTarget;
        set
        {
            // The requery happens only when SetProperty reports a real change, keeping the Reprint
            // button's enabled state current.
            if (SetProperty(ref _selectedReprintTarget, value))
                System.Windows.Input.CommandManager.InvalidateRequerySuggested();
        }
    }

    // -------- Lists ---------------------------------------------------------
    public ObservableCollection<RunHistoryRow> Runs { get; }
    public ObservableCollection<EventEntityChoice> Events { get; }
    public ObservableCollection<ClassEntityChoice> Classes { get; }
    public ObservableCollection<string> Modes { get; }

    // -------- Filters -------------------------------------------------------
    public EventEntityChoice? SelectedEvent
    {
        get => _selectedEvent;
        // Every filter setter follows this pattern: assigning the same value again does nothing,
        // while a new value runs LoadRuns immediately.
        set { if (SetProperty(ref _selectedEvent, value)) LoadRuns(); }
    }

    public string SelectedMode
    {
        get => _selectedMode;
        set { if (SetProperty(ref _selectedMode, value)) LoadRuns(); }
    }

    public ClassEntityChoice? SelectedClass
    {
        get => _selectedClass;
        set { if (SetProperty(ref _selectedClass, value)) LoadRuns(); }
    }

    public DateTime? FromDate
    {
        get => _fromDate;
        set { if (SetProperty(ref _fromDate, value)) LoadRuns(); }
    }

    public DateTime? ToDate
    {
        get => _toDate;
        set { if (SetProperty(ref _toDate, value)) LoadRuns(); }
    }

    public string DriverSearch
    {
        get => _driverSearch;
        set { if (SetProperty(ref _driverSearch, value)) LoadRuns(); }
    }

    // -------- Selection -----------------------------------------------------
    public RunHistoryRow? SelectedRun
    {
        get => _selectedRun;
        // Selection changes feed the Reprint command's can-execute check.
        set { if (SetProperty(ref _selectedRun, value)) System.Windows.Input.CommandManager.InvalidateRequerySuggested(); }
    }

    public string StatusMessage
    {
        get => _statusMessage;
        set => SetProperty(ref _statusMessage, value);
    }

    public int ResultCount
    {
        get => _resultCount;
        set => SetProperty(ref _resultCount, value);
    }

    // -------- Commands ------------------------------------------------------
    public ICommand RefreshCommand { get; }
    public ICommand ResetFiltersCommand { get; }
    public ICommand ReprintCommand { get; }

    /// <summary>Called by RunHistoryView when its tab becomes active — populates
    /// the filter dropdowns and triggers an initial query.</summary>
    public void OnShow()
    {
        // Filter choices must be loaded first, because LoadRuns reads the backing fields they set.
        LoadFilterChoices();
        LoadRuns();
    }

    // -------- Private -------------------------------------------------------
    private void LoadFilterChoices()
    {
        // The list is rebuilt from scratch, with a null-id "All Events" entry always at index 0.
        Events.Clear();
        Events.Add(new EventEntityChoice(null, "All Events"));
        var all = _database.GetEvents();
        var active = _database.GetActiveEvent();
        foreach (var e in all)
            Events.Add(new EventEntityChoice(e.Id, e.Name));
        // Preselects the active event when it appears in the list and otherwise falls back to "All
        // Events". For example, an active event whose id is not among GetEvents falls to
        // Events[0]. The field is written directly so no query runs per filter, and
        // OnPropertyChanged then updates the combo box.
        _selectedEvent = active is null ? Events[0] : (Events.FirstOrDefault(c => c.Id == active.Id) ?? Events[0]);
        OnPropertyChanged(nameof(SelectedEvent));

        Classes.Clear();
        Classes.Add(new ClassEntityChoice(null, "All Classes"));
        foreach (var c in _database.GetClasses())
            Classes.Add(new ClassEntityChoice(c.Id, c.Name));
        // Class, mode, dates and driver text are reset the same way: field first, then a change
        // notification, with no query until the caller runs LoadRuns.
        _selectedClass = Classes[0];
        OnPropertyChanged(nameof(SelectedClass));

        _selectedMode = AllModes;
        OnPropertyChanged(nameof(SelectedMode));

        // Default the date range to "today" so first-time users see something
        // useful instead of an empty grid. They can clear either bound to widen.
        var today = DateTime.Today;
        // Both bounds are today; LoadRuns widens the upper bound to the next midnight, so this
        // shows the whole of today.
        _fromDate = today;
        _toDate = today;
        OnPropertyChanged(nameof(FromDate));
        OnPropertyChanged(nameof(ToDate));

        _driverSearch = string.Empty;
        OnPropertyChanged(nameof(DriverSearch));
    }

    private void LoadRuns()
    {
        try
        {
            var fromUtc = _fromDate;
            // The upper bound becomes the start of the day after ToDate, with any time part
            // dropped by Date. A run late in the evening of the chosen day is therefore still
            // before the bound, while the lower bound is passed unchanged.
            var toUtc = _toDate is null ? (DateTime?)null : _toDate.Value.Date.AddDays(1); // inclusive of the chosen day

            var rows = _database.GetRunHistory(
                eventId: _selectedEvent?.Id,
                from: fromUtc,
                to: toUtc,
                mode: _selectedMode == AllModes ? null : _selectedMode,
                classId: _selectedClass?.Id,
                driverNameSubstring: string.IsNullOrWhiteSpace(_driverSearch) ? null : _driverSearch);

            Runs.Clear();
            // Each (left, right) tuple becomes exactly one grid row; either side may be null.
            foreach (var (left, right) in rows)
                Runs.Add(RunHistoryRow.FromPair(left, right));

            ResultCount = Runs.Count;
            // Example: 1 row gives "Loaded 1 run.", and 3 rows give "Loaded 3 runs."
            StatusMessage = Runs.Count == 0
                ? "No runs match the current filters."
                : $"Loaded {Runs.Count} run{(Runs.Count == 1 ? "" : "s")}.";
        }
        catch (Exception ex)
        {
            // On failure the message is shown and logged. If the query itself threw, Clear was
            // never reached, so the grid keeps its earlier rows.
            StatusMessage = $"Load failed: {ex.Message}";
            AppLogger.Error("RunHistory", "LoadRuns failed", ex);
        }
    }

    private void ResetFilters()
    {
        // LoadFilterChoices writes fields without triggering queries, so the explicit LoadRuns is
        // what refreshes the grid.
        LoadFilterChoices();
        LoadRuns();
    }

    private void OnReprint()
    {
        if (SelectedRun is null) return;
        // Either lane's id is enough, since GetRunPair is asked for the pair from a single result
        // id; the left id is tried first.
        var resultId = SelectedRun.LeftResultId ?? SelectedRun.RightResultId;
        if (resultId is null)
        {
            StatusMessage = "Cannot reprint — run has no stored result rows.";
            return;
        }

        // The pair is re-read from the database because the grid row holds only formatted text,
        // not the full set of fields the slip needs.
        var (left, right) = _database.GetRunPair(resultId.Value);
        if (left is null && right is null)
        {
            StatusMessage = "Could not load run for reprint.";
            return;
        }

        var config = _database.LoadConfiguration();
        // A missing side becomes a placeholder result labelled with this fallback lane name.
        var leftRaceResult = ToRaceResult(left, config, "Left Lane");
        var rightRaceResult = ToRaceResult(right, config, "Right Lane");

        // Banner lines passed to PrintRun: a reprint marker, the run's own time, and a
        // 39-character dash rule.
        var banner = new List<string>
        {
            "*** REPRINT ***",
            $"Original: {SelectedRun.Timestamp:MM/dd/yy  hh:mm:ss tt}",
            new string('-', 39),
        };

        // The Reprint Printer dropdown decides where the job goes; both timeslip
        // printers and the report printer are printed through TimeslipPrinterService.
        if (SelectedReprintTarget is not ReprintTarget target)
        {
            // The printer check comes after the results are built, so a missing target only sets
            // this message and prints nothing.
            StatusMessage = "Pick a printer to reprint to (Printer dropdown).";
            return;
        }

        // The print list and display name are taken on the UI thread before Task.Run, so later
        // dropdown changes cannot affect this job.
        var printers = target.BuildPrintJob();
        var targetName = target.Display;
        System.Threading.Tasks.Task.Run(() =>
        {
            try
            {
                var service = new TimeslipPrinterService();
                // Service log messages arrive on the worker thread and are posted to the
                // dispatcher to set StatusMessage; if Application.Current is null, nothing is
                // posted.
                service.Log += msg => System.Windows.Application.Current?.Dispatcher.BeginInvoke(
                    new Func<string>(() => StatusMessage = $"Reprint: {msg}"));
                service.PrintRun(leftRaceResult, rightRaceResult, config, printers, banner: banner);
                System.Windows.Application.Current?.Dispatcher.BeginInvoke(
                    new Func<string>(() => StatusMessage = $"Reprinted to {targetName}"));
            }
            catch (Exception ex)
            {
                // Errors are logged and reported on the UI thread, so a failed print does not
                // escape the background task.
                AppLogger.Error("RunHistory", "Reprint failed", ex);
                System.Windows.Application.Current?.Dispatcher.BeginInvoke(
                    new Func<string>(() => StatusMessage = $"Reprint error: {ex.Message}"));
            }
        });
    }

    /// <summary>Builds the Printer Reprint dropdown: each configured timeslip
    /// printer followed by the LocalPrinter report printer, keeping the previous
    /// selection when it is still present.</summary>
    private void LoadReprintTargets()
    {
        // The earlier choice is remembered by display text, because the rebuilt list contains new
        // ReprintTarget instances.
        var previous = SelectedReprintTarget?.Display;
        ReprintTargets.Clear();

        foreach (var p in _database.GetPrinters())
            ReprintTargets.Add(new ReprintTarget($"{p.Name} (timeslip)", printer: p, reportPrinterName: null));

        var config = _database.LoadConfiguration();
        // The report-printer entry is added only when LocalPrinter is non-blank, and it always
        // comes after every timeslip printer.
        if (!string.IsNullOrWhiteSpace(config.LocalPrinter))
            ReprintTargets.Add(new ReprintTarget($"{config.LocalPrinter} (report printer)", printer: null, reportPrinterName: config.LocalPrinter));

        // Falls back to the first entry; with an empty list this is null, which keeps Reprint
        // disabled.
        SelectedReprintTarget = ReprintTargets.FirstOrDefault(t => t.Display == previous)
                                ?? ReprintTargets.FirstOrDefault();
    }

    /// <summary>
    /// Reconstruct a RaceResult POCO from the database entity row. Mirrors the
    /// fields the timeslip layout reads — ET/Speed/RT/DialIn etc.
    /// </summary>
    private static RaceResult ToRaceResult(ResultEntity? r, AppConfiguration config, string fallbackLane)
    {
        // Placeholder for an absent lane: blank timings, "NO" flags, and a dial-in of "0.000" to
        // match the populated path's fallback.
        if (r is null) return new RaceResult
        {
            Lane = fallbackLane,
            DriverName = "— no data —",
            ET = string.Empty,
            Speed = string.Empty,
            RT = string.Empty,
            DialIn = "0.000",
            RedLight = "NO",
            Breakout = "NO",
        };

        return new RaceResult
        {
            DateTime = r.Timestamp.ToString("MM/dd/yy  hh:mm:ss tt", System.Globalization.CultureInfo.InvariantCulture),
            ClassName = r.ClassName,
            Lane = string.Equals(r.Lane, "Left", StringComparison.OrdinalIgnoreCase) ? "Left Lane" : "Right Lane",
            Number = r.CarNumber,
            DriverName = r.DriverName,
            ET = FormatDecimal(r.ET, 3, fallback: ""),
            Speed = FormatDecimal(r.Speed, 2, fallback: ""),
            RT = FormatDecimal(r.RT, 3, fallback: ""),
            DialIn = FormatDecimal(r.DialIn, 3, fallback: "0.000"),
            RedLight = r.RedLight ? "YES" : "NO",
            Breakout = r.Breakout ? "YES" : "NO",
            Ft60 = FormatDecimal(r.Ft60, 3, fallback: ""),
            Ft330 = FormatDecimal(r.Ft330, 3, fallback: ""),
            Ft660 = FormatDecimal(r.Ft660, 3, fallback: ""),
            Speed660 = FormatDecimal(r.Speed660, 2, fallback: ""),
            Ft1000 = FormatDecimal(r.Ft1000, 3, fallback: ""),
            Speed1000 = FormatDecimal(r.Speed1000, 2, fallback: ""),
            RaceLength = r.Class?.RaceLength ?? 0,
            WinLoss = r.WinLoss,
            Margin = r.Margin,
        };
    }

    private static string FormatDecimal(decimal? value, int places, string fallback = "")
    {
        // Both null and zero return the fallback. For example, an ET of 0 gives "", a DialIn of 0
        // gives "0.000", and 10.5 with 3 places gives "10.500".
        if (value is not decimal v || v == 0) return fallback;
        return v.ToString($"F{places}", System.Globalization.CultureInfo.InvariantCulture);
    }
}

/// <summary>
/// One row in the data grid — flattened from a (left, right) ResultEntity pair
/// so the UI doesn't need to remember which row is which. The grid shows one
/// run per row with both lanes side-by-side.
/// </summary>
public class RunHistoryRow
{
    public DateTime Timestamp { get; init; }
    /// <summary>
    /// Short 24-hour display without the year, using the current culture, unlike the invariant
    /// 12-hour format on printed slips.
    /// </summary>
    public string TimestampDisplay => Timestamp.ToString("MM/dd  HH:mm:ss");

    public string EventName { get; init; } = string.Empty;
    public string ClassName { get; init; } = string.Empty;
    public string Mode { get; init; } = string.Empty;

    // Left lane
    public int? LeftResultId { get; init; }
    public string LeftDriverName { get; init; } = string.Empty;
    public string LeftET { get; init; } = string.Empty;
    public string LeftSpeed { get; init; } = string.Empty;
    public string LeftRT { get; init; } = string.Empty;
    public string LeftFt60 { get; init; } = string.Empty;
    public string LeftWinLoss { get; init; } = string.Empty;
    public bool LeftRedLight { get; init; }

    // Right lane
    public int? RightResultId { get; init; }
    public string RightDriverName { get; init; } = string.Empty;
    public string RightET { get; init; } = string.Empty;
    public string RightSpeed { get; init; } = string.Empty;
    public string RightRT { get; init; } = string.Empty;
    public string RightFt60 { get; init; } = string.Empty;
    public string RightWinLoss { get; init; } = string.Empty;
    public bool RightRedLight { get; init; }

    public string Margin { get; init; } = string.Empty;
    public bool IsVoided { get; init; }

    /// <summary>"L" / "R" / "" — which lane won.</summary>
    public string WinnerDisplay =>
        LeftWinLoss == "WIN" ? "L" :
        RightWinLoss == "WIN" ? "R" : "";

    public static RunHistoryRow FromPair(ResultEntity? left, ResultEntity? right)
    {
        // Shared columns (time, event, class, mode) come from the left result when it exists and
        // otherwise from the right. With both null, Timestamp is DateTime.MinValue.
        var anchor = left ?? right;
        return new RunHistoryRow
        {
            Timestamp = anchor?.Timestamp ?? DateTime.MinValue,
            EventName = anchor?.Event?.Name ?? string.Empty,
            ClassName = anchor?.ClassName ?? string.Empty,
            Mode = anchor?.Mode ?? string.Empty,
            IsVoided = (left?.IsVoided == true) || (right?.IsVoided == true),
            Margin = left?.Margin ?? right?.Margin ?? string.Empty,

            LeftResultId = left?.Id,
            LeftDriverName = left?.DriverName ?? string.Empty,
            LeftET = FormatDecimal(left?.ET, 3),
            LeftSpeed = FormatDecimal(left?.Speed, 2),
            LeftRT = FormatDecimal(left?.RT, 3),
            LeftFt60 = FormatDecimal(left?.Ft60, 3),
            LeftWinLoss = left?.WinLoss ?? string.Empty,
            LeftRedLight = left?.RedLight ?? false,

            RightResultId = right?.Id,
            RightDriverName = right?.DriverName ?? string.Empty,
            RightET = FormatDecimal(right?.ET, 3),
            RightSpeed = FormatDecimal(right?.Speed, 2),
            RightRT = FormatDecimal(right?.RT, 3),
            RightFt60 = FormatDecimal(right?.Ft60, 3),
            RightWinLoss = right?.WinLoss ?? string.Empty,
            RightRedLight = right?.RedLight ?? false,
        };
    }

    private static string FormatDecimal(decimal? value, int places)
    {
        // Grid cells show "—" for null or zero values instead of the blank used on slips. For
        // example, a Speed of 185.234 with 2 places gives "185.23".
        if (value is not decimal v || v == 0) return "—";
        return v.ToString($"F{places}", System.Globalization.CultureInfo.InvariantCulture);
    }
}

/// <summary>Combo box options wrapping nullable IDs so the empty "All X" choice is unambiguous.</summary>
public record EventEntityChoice(int? Id, string Name)
{
    /// <summary>
    /// ToString returns Name so the combo box shows the label rather than the record's generated
    /// text.
    /// </summary>
    public override string ToString() => Name;
}

public record ClassEntityChoice(int? Id, string Name)
{
    public override string ToString() => Name;
}

/// <summary>Friendly display + the printer a run reprint should go to.
/// A configured timeslip printer is copied with its own connection settings;
/// a report printer (just an installed Windows-queue name) is wrapped as a
/// USB printer entry. Both are printed through the same job-build path as
/// live printing.</summary>
public class ReprintTarget
{
    private readonly PrinterEntity? _printer;
    private readonly string? _reportPrinterName;

    public string Display { get; }

    public ReprintTarget(string display, PrinterEntity? printer, string? reportPrinterName)
    {
        Display = display;
        _printer = printer;
        _reportPrinterName = reportPrinterName;
    }

    public List<PrinterEntity> BuildPrintJob()
    {
        // A timeslip printer is sent as a fresh copy with IsEnabled forced true. A printer
        // disabled for live runs can therefore still reprint, and the stored row is not modified.
        if (_printer is not null)
        {
            // Copy the printer row, forcing it enabled for this job.
            return new List<PrinterEntity>
            {
                new()
                {
                    Id = _printer.Id,
                    Name = _printer.Name,
                    ConnectionType = _printer.ConnectionType,
                    Address = _printer.Address,
                    IsEnabled = true,
                    LineFeedCount = _printer.LineFeedCount,
                    SeparateLanes = _printer.SeparateLanes,
                    Copies = _printer.Copies,
                    CutPaper = _printer.CutPaper,
                    Baud = _printer.Baud,
                }
            };
        }

        // A report printer becomes a USB entry whose Name and Address are both the queue name. It
        // uses fixed settings: one copy, three line feeds, no cut, and both lanes on one slip.
        return new List<PrinterEntity>
        {
            new()
            {
                Name = _reportPrinterName ?? string.Empty,
                ConnectionType = "USB",
                Address = _reportPrinterName ?? string.Empty,
                IsEnabled = true,
                SeparateLanes = false,
                Copies = 1,
                LineFeedCount = 3,
                CutPaper = false,
            }
        };
    }

    /// <summary>
    /// Lets the dropdown show the friendly label.
    /// </summary>
    public override string ToString() => Display;
}
