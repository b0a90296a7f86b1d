/*
 * Lets the user pin qualifying positions for the drivers of one class in the active event. The
 * constructor resolves the event and class ids. LoadRows runs on Loaded: it ranks active
 * registrations by their lowest qualifying ET and fills the grid rows with any stored override and
 * note. Save_Click checks every typed override before writing any. It then stores each row's
 * override, or null when blank, through the data service and closes with a true result.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using WelriLix.Data;
using WelriLix.ViewModels;

namespace WelriLix.Views;

/// <summary>
/// Per-driver order for a class's qualifying field. All drivers start in
/// natural order (by their best qualifying ET, no-time last). Save writes
/// each driver's override (explicit position, or blank = back to natural).
/// </summary>
public class DriverOrderRow : ViewModelBase
{
    public int RegistrationId { get; set; }
    public string DriverName { get; set; } = string.Empty;
    /// <summary>
    /// This is the 1-based position in the ET-sorted list. Tied times keep registration order
    /// because LINQ OrderBy is stable.
    /// </summary>
    public int NaturalRank { get; set; }
    public string NaturalRankDisplay => NaturalRank.ToString();
    public string BestEt { get; set; } = string.Empty;

    /// <summary>
    /// This holds the raw grid text and may hold any string until Save_Click parses it.
    /// </summary>
    private string _overrideText = string.Empty;
    public string OverrideText
    {
        get => _overrideText;
        set => SetProperty(ref _overrideText, value);
    }

    private string _note = string.Empty;
    public string Note
    {
        get => _note;
        set => SetProperty(ref _note, value);
    }
}

public partial class QualifyingOrderDialog : Window
{
    private readonly IDataService _db;
    private readonly string _classNameDisplay;
    private readonly int _eventId;
    private readonly int _classId;
    private readonly ObservableCollection<DriverOrderRow> _rows = new();

    public QualifyingOrderDialog(IDataService db, string classNameDisplay)
    {
        _db = db;
        _classNameDisplay = classNameDisplay;
        InitializeComponent();

        HeaderText.Text = $"Qualifying Order — {classNameDisplay}";
        var active = db.GetActiveEvent();
        // An id of 0 means there is no active event, and LoadRows then shows a status message
        // instead of rows.
        _eventId = active?.Id ?? 0;

        // Class names are stored bare (no " Class" suffix), while the
        // display name may carry it.
        var bareName = classNameDisplay.Replace(" Class", "", StringComparison.OrdinalIgnoreCase);
        // For example, "Pro Class" becomes "Pro" before the case-insensitive lookup. If no class
        // matches, the id is 0.
        var cls = db.GetClasses().FirstOrDefault(c => string.Equals(c.Name, bareName, StringComparison.OrdinalIgnoreCase));
        _classId = cls?.Id ?? 0;

        Grid.ItemsSource = _rows;
        // Rows are filled once the window has loaded, not in the constructor.
        Loaded += (_, _) => LoadRows();
    }

    private void LoadRows()
    {
        _rows.Clear();
        if (_eventId == 0 || _classId == 0)
        {
            StatusText.Text = "No active event / class selected.";
            return;
        }

        var qRows = _db.GetResults(_eventId, "Qualifying", _classId);
        // Drivers are keyed by name, case-insensitively, and each keeps the lowest of its timed
        // qualifying ETs: 7.512 and 7.498 give 7.498. Runs without an ET are dropped, so a driver
        // with no times has no entry.
        var bestEtByDriver = qRows
            .Where(r => r.ET.HasValue)
            .GroupBy(r => r.DriverName, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Min(r => r.ET!.Value), StringComparer.OrdinalIgnoreCase);

        var regs = _db.GetRegistrations(_eventId)
            .Where(r => r.ClassId == _classId && r.IsActive)
            .ToList();

        // Drivers with no time sort as decimal.MaxValue, which puts them after every timed driver.
        var ordered = regs.OrderBy(r =>
            bestEtByDriver.TryGetValue(r.Driver?.Name ?? string.Empty, out var et) ? et : decimal.MaxValue).ToList();
        for (int i = 0; i < ordered.Count; i++)
        {
            var r = ordered[i];
            var name = r.Driver?.Name ?? "(unknown)";
            // F3 shows three decimals, such as 7.498. A driver with no time shows a dash.
            decimal? et = bestEtByDriver.TryGetValue(name, out var best) ? best : null;
            _rows.Add(new DriverOrderRow
            {
                RegistrationId = r.Id,
                DriverName = name,
                NaturalRank = i + 1,
                BestEt = et.HasValue ? et.Value.ToString("F3") : "—",
                OverrideText = r.QualifyingRankOverride?.ToString() ?? string.Empty,
                Note = r.QualifyingRankNote ?? string.Empty,
            });
        }

        StatusText.Text = $"{_rows.Count} drivers in this class";
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // Validate first — an out-of-range/duplicate/non-numeric override
        // shouldn't silently leave the rest of the form saved.
        var seen = new HashSet<int>();
        // This first pass only validates, so a bad value stops the save before any row is written.
        foreach (var row in _rows)
        {
            if (string.IsNullOrWhiteSpace(row.OverrideText))
                continue;
            // Trim lets " 3 " parse as 3. Zero, negatives and non-numbers are rejected.
            if (!int.TryParse(row.OverrideText.Trim(), out var pos) || pos < 1)
            {
                MessageBox.Show($"'{row.OverrideText}' isn't a valid position for {row.DriverName}.",
                    "Invalid override", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // HashSet.Add returns false on a repeat, for example when two rows are both typed 2.
            if (!seen.Add(pos))
            {
                MessageBox.Show($"Position {pos} is set on more than one driver. Each override must be unique.",
                    "Duplicate position", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
        }

        foreach (var row in _rows)
        {
            // int.Parse cannot throw here because the first pass already parsed every nonblank
            // value. A blank override is written as null.
            int? pos = string.IsNullOrWhiteSpace(row.OverrideText)
                ? (int?)null
                : int.Parse(row.OverrideText.Trim());
            _db.SetQualifyingRankOverride(row.RegistrationId, pos, row.Note ?? string.Empty);
        }

        StatusText.Text = "Saved.";
        // Setting DialogResult ends the modal dialog with a true result.
        DialogResult = true;
    }
}
