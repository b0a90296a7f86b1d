/*
 * Drives a standings grid for one mode. LoadData pulls the active event's results from the data
 * service, turns each into a display row and collects the distinct class names. ApplyFilter then
 * narrows the rows by the selected class, orders them through StandingsRanking.ApplySort and
 * stamps each row's qualifying position before filling FilteredResults. Changing the sort or class
 * re-runs ApplyFilter on the cached rows without querying again. Disqualify, reinstate, comment
 * and qualifying-order edits write through the data service and then reload everything. The "All
 * Classes" string is a sentinel shared by the class list, the filter and the qualifying-order
 * command.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using WelriLix.Data;
using WelriLix.Helpers;
using WelriLix.Views;

namespace WelriLix.ViewModels;

public class StandingsViewModel : ViewModelBase
{
    private readonly IDataService _database;
    /// <summary>
    /// Passed to GetResults as the mode filter and used to build the initial title.
    /// </summary>
    private readonly string _mode;
    private string _title;
    private StandingsRow? _selectedRow;
    private bool _showDisqualified;

    /// <summary>All rows for the active event / mode (unfiltered).</summary>
    public ObservableCollection<StandingsRow> AllResults { get; } = new();

    /// <summary>Rows shown in the grid (after sort / class filter).</summary>
    public ObservableCollection<StandingsRow> FilteredResults { get; } = new();

    public ObservableCollection<string> ClassNames { get; } = new();

    public StandingsViewModel(IDataService database, string mode)
    {
        _database = database;
        _mode = mode;
        _title = $"{mode} Standings";

        SortCommand          = new RelayCommand(OnSort);
        FilterClassCommand   = new RelayCommand(OnFilterClass);
        RefreshCommand       = new RelayCommand(_ => LoadData());
        // The property pattern is false for a null selection, so the command is disabled until a
        // non-disqualified row is selected; Reinstate is the mirror case.
        DisqualifyCommand    = new RelayCommand(_ => OnDisqualify(), _ => SelectedRow is { IsDqEligible: true });
        ReinstateCommand     = new RelayCommand(_ => OnReinstate(), _ => SelectedRow is { IsDisqualified: true });
        EditCommentCommand   = new RelayCommand(_ => OnEditComment(), _ => SelectedRow != null);
        // Enabled only when one specific class is selected, because the qualifying-order dialog
        // works on a single class.
        EditQualifyingOrderCommand = new RelayCommand(
            _ => OnEditQualifyingOrder(),
            _ => _selectedClass != "All Classes");
        // Showing disqualified runs is a query parameter passed to GetResults, not a client-side
        // filter, so flipping it requires a full reload.
        ToggleShowDqCommand  = new RelayCommand(_ =>
        {
            ShowDisqualified = !ShowDisqualified;
            LoadData();
        });
    }

    public string Title
    {
        get => _title;
        set => SetProperty(ref _title, value);
    }

    public string Mode => _mode;

    /// <summary>
    /// The default must be one of SortOptions, since ApplySort receives this string as-is.
    /// </summary>
    private string _selectedSort = "ET";
    public string SelectedSort
    {
        get => _selectedSort;
        // SetProperty returns true only when the value actually changes, so setting the current
        // sort again does not rebuild the grid.
        set { if (SetProperty(ref _selectedSort, value)) ApplyFilter(); }
    }

    private string _selectedClass = "All Classes";
    public string SelectedClass
    {
        get => _selectedClass;
        set { if (SetProperty(ref _selectedClass, value)) ApplyFilter(); }
    }

    public StandingsRow? SelectedRow
    {
        get => _selectedRow;
        set => SetProperty(ref _selectedRow, value);
    }

    public bool ShowDisqualified
    {
        get => _showDisqualified;
        set => SetProperty(ref _showDisqualified, value);
    }

    // ── Commands ─────────────────────────────────────────────────────

    public ICommand SortCommand { get; }
    public ICommand FilterClassCommand { get; }
    public ICommand RefreshCommand { get; }
    public ICommand DisqualifyCommand { get; }
    public ICommand ReinstateCommand { get; }
    public ICommand EditCommentCommand { get; }
    public ICommand EditQualifyingOrderCommand { get; }
    public ICommand ToggleShowDqCommand { get; }

    /// <summary>
    /// Builds a new array on every access; these strings are the values OnSort passes into
    /// SelectedSort.
    /// </summary>
    public static string[] SortOptions => new[] { "ET", "Closest to Dial-In", "Speed", "RT" };

    public void LoadData()
    {
        // Both collections are cleared and the sentinel is re-added first, so "All Classes" stays
        // the first entry after every reload.
        AllResults.Clear();
        ClassNames.Clear();
        ClassNames.Add("All Classes");

        var evt = _database.GetActiveEvent();
        // With no active event, ApplyFilter still runs so that FilteredResults is emptied rather
        // than keeping stale rows.
        if (evt == null)
        {
            ApplyFilter();
            return;
        }

        var results = _database.GetResults(evt.Id, _mode, includeDisqualified: ShowDisqualified);
        // Case-insensitive, so "Pro" and "PRO" produce one entry, and the first spelling seen is
        // the one listed.
        var classSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var r in results)
        {
            var row = StandingsRow.From(r);
            AllResults.Add(row);
            // Blank or whitespace-only class names are kept as rows but never offered as filter
            // choices.
            if (!string.IsNullOrWhiteSpace(row.ClassName) && classSet.Add(row.ClassName))
                ClassNames.Add(row.ClassName);
        }

        ApplyFilter();
    }

    private void OnSort(object? param)
    {
        if (param is string s) SelectedSort = s;
    }

    private void OnFilterClass(object? param)
    {
        if (param is string s) SelectedClass = s;
    }

    private void ApplyFilter()
    {
        FilteredResults.Clear();

        // Class matching is case-insensitive, consistent with how ClassNames was deduplicated.
        var classFiltered = _selectedClass == "All Classes"
            ? (IEnumerable<StandingsRow>)AllResults
            : AllResults.Where(r => string.Equals(r.ClassName, _selectedClass, StringComparison.OrdinalIgnoreCase));

        var sorted = ApplySortToList(classFiltered);
        // Materialised once so that the ranking sees the same ordered list that is added to the
        // grid.
        var rows = sorted.ToList();
        var positions = ComputeDriverPositions(rows);

        foreach (var row in rows)
        {
            // Positions are keyed by driver name, so several runs by one driver share a position.
            // A driver missing from the map gets 0, which QualifyingPositionDisplay shows as
            // blank.
            row.QualifyingPosition = positions.TryGetValue(row.DriverName, out var pos) ? pos : 0;
            FilteredResults.Add(row);
        }
    }

    private Dictionary<string, int> ComputeDriverPositions(List<StandingsRow> rows) =>
        Services.StandingsRanking.ComputeDriverPositions(rows, _database, _selectedClass);

    private IEnumerable<StandingsRow> ApplySortToList(IEnumerable<StandingsRow> source) =>
        Services.StandingsRanking.ApplySort(source, SelectedSort);

    private void OnDisqualify()
    {
        if (SelectedRow == null) return;

        var dlg = new DqReasonDialog(_database)
        {
            Owner = Application.Current?.MainWindow
        };
        // Cancelling the dialog, or confirming it with a blank reason, leaves the run untouched.
        if (dlg.ShowDialog() != true || string.IsNullOrWhiteSpace(dlg.SelectedReason))
            return;

        // The change is written first, then LoadData rebuilds every row object from the database.
        _database.DisqualifyResult(SelectedRow.Id, dlg.SelectedReason);
        LoadData();
    }

    private void OnReinstate()
    {
        if (SelectedRow == null) return;

        var confirm = MessageBox.Show(
            $"Reinstate this run?\n\n{SelectedRow.DriverName} — {SelectedRow.Lane}\nDQ reason: {SelectedRow.DqReason}",
            "Reinstate Run", MessageBoxButton.YesNo, MessageBoxImage.Question);
        // Anything other than Yes, including closing the box, aborts the reinstatement.
        if (confirm != MessageBoxResult.Yes) return;

        _database.UndisqualifyResult(SelectedRow.Id);
        LoadData();
    }

    private void OnEditComment()
    {
        if (SelectedRow == null) return;

        var dlg = new CommentEditorDialog(SelectedRow.DriverName, SelectedRow.Comment)
        {
            Owner = Application.Current?.MainWindow
        };
        // The comment is saved only on a confirmed dialog; an empty text is still written.
        if (dlg.ShowDialog() != true) return;

        _database.UpdateResultComment(SelectedRow.Id, dlg.CommentText);
        LoadData();
    }

    private void OnEditQualifyingOrder()
    {
        if (_selectedClass == "All Classes") return;

        var dlg = new QualifyingOrderDialog(_database, _selectedClass)
        {
            Owner = Application.Current?.MainWindow
        };
        // The dialog result is ignored and the data is reloaded either way, so positions reflect
        // whatever the dialog saved.
        dlg.ShowDialog();
        LoadData();
    }
}

/// <summary>
/// A flat, pre-formatted display row. All values except the qualifying position are fixed at
/// creation, and only that position raises change notifications.
/// </summary>
public class StandingsRow : ViewModelBase
{
    private int _qualifyingPosition;

    public int Id { get; set; }
    public string DateTime { get; set; } = string.Empty;
    public string ClassName { get; set; } = string.Empty;
    public string Lane { get; set; } = string.Empty;
    public string Number { get; set; } = string.Empty;
    public string DriverName { get; set; } = string.Empty;
    public string ET { get; set; } = string.Empty;
    public string Speed { get; set; } = string.Empty;
    public string RT { get; set; } = string.Empty;
    public string RedLight { get; set; } = "NO";
    public string DialIn { get; set; } = string.Empty;
    public string Breakout { get; set; } = "NO";
    public string Ft60 { get; set; } = string.Empty;
    public string Ft330 { get; set; } = string.Empty;
    public string Ft660 { get; set; } = string.Empty;
    public string WinLoss { get; set; } = string.Empty;
    public string Margin { get; set; } = string.Empty;
    public string Comment { get; set; } = string.Empty;
    public bool IsDisqualified { get; set; }
    public bool IsDqEligible => !IsDisqualified;
    public string DqReason { get; set; } = string.Empty;

    /// <summary>
    /// Setting a new position also notifies QualifyingPositionDisplay, because that property is
    /// computed from this field and has no setter of its own.
    /// </summary>
    public int QualifyingPosition
    {
        get => _qualifyingPosition;
        set
        {
            if (SetProperty(ref _qualifyingPosition, value))
                OnPropertyChanged(nameof(QualifyingPositionDisplay));
        }
    }

    /// <summary>Display value; empty when the position is 0 or less.</summary>
    public string QualifyingPositionDisplay =>
        _qualifyingPosition > 0 ? _qualifyingPosition.ToString() : string.Empty;

    /// <summary>
    /// Numbers become fixed-decimal strings, for example ET 9.5 becomes "9.500" and Speed 150
    /// becomes "150.00". Null values become empty strings. A lane value "Left" becomes "Left Lane".
    /// An empty WinLoss becomes a single space rather than an empty string.
    /// </summary>
    public static StandingsRow From(ResultEntity e) => new()
    {
        Id = e.Id,
        DateTime = e.Timestamp.ToString("MM/dd/yy  hh:mm:ss tt"),
        ClassName = e.ClassName,
        Lane = e.Lane + " Lane",
        Number = e.CarNumber,
        DriverName = e.DriverName,
        ET = e.ET?.ToString("F3") ?? string.Empty,
        Speed = e.Speed?.ToString("F2") ?? string.Empty,
        RT = e.RT?.ToString("F3") ?? string.Empty,
        RedLight = e.RedLight ? "YES" : "NO",
        DialIn = e.DialIn?.ToString("F3") ?? string.Empty,
        Breakout = e.Breakout ? "YES" : "NO",
        Ft60 = e.Ft60?.ToString("F3") ?? string.Empty,
        Ft330 = e.Ft330?.ToString("F3") ?? string.Empty,
        Ft660 = e.Ft660?.ToString("F3") ?? string.Empty,
        WinLoss = string.IsNullOrEmpty(e.WinLoss) ? " " : e.WinLoss,
        Margin = e.Margin ?? string.Empty,
        Comment = e.Comment ?? string.Empty,
        IsDisqualified = e.IsDisqualified,
        DqReason = e.DqReason ?? string.Empty,
    };
}
