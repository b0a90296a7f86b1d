/*
 * Backs the utilities menu: the Race Mode commands each send a view key to the main view model's
 * NavigateCommand, and the import/export commands run ImportExportService against the main view
 * model's current database. Imports and exports share one flow: a file dialog, a call into the
 * service, a one-line result in StatusMessage, and an error log on failure. Only a successful
 * import refreshes the active event; exports and cancelled dialogs leave it alone. All
 * import/export commands are enabled by the same master-only flag.
 */
using System.Windows.Input;
using Microsoft.Win32;
using WelriLix.Helpers;
using WelriLix.Services;

namespace WelriLix.ViewModels;

public class UtilitiesViewModel : ViewModelBase
{
    private readonly MainViewModel _mainViewModel;
    private string _statusMessage = string.Empty;

    public UtilitiesViewModel(MainViewModel mainViewModel)
    {
        _mainViewModel = mainViewModel;
        // Each Race Mode command ignores its parameter and only navigates; none of them has a
        // can-execute check.
        ReprintTimeslipCommand = new RelayCommand(_ => OnReprintTimeslip());
        LoadFilesCommand = new RelayCommand(_ => OnLoadFiles());
        ChangeClassCommand = new RelayCommand(_ => OnChangeClass());
        EditPracticeCommand = new RelayCommand(_ => OnEditPractice());
        EditQualifyCommand = new RelayCommand(_ => OnEditQualify());
        EditElimsCommand = new RelayCommand(_ => OnEditElims());
        QualifyRunEntryCommand = new RelayCommand(_ => OnQualifyRunEntry());
        MainMenuCommand = new RelayCommand(_ => OnMainMenu());
        // Every import and export command takes IsImportExportAvailable as its can-execute check,
        // so they all enable or disable together.
        ImportClassesCommand = new RelayCommand(
            _ => ImportCsv("Classes", p => _port.ImportClasses(p)), _ => IsImportExportAvailable);
        ExportClassesCommand = new RelayCommand(
            _ => ExportCsv("classes", "Classes", p => _port.ExportClasses(p)), _ => IsImportExportAvailable);
        ImportDriversCommand = new RelayCommand(
            _ => ImportCsv("Drivers", p => _port.ImportDrivers(p)), _ => IsImportExportAvailable);
        ExportDriversCommand = new RelayCommand(
            _ => ExportCsv("drivers", "Drivers", p => _port.ExportDrivers(p)), _ => IsImportExportAvailable);
        ImportResultsCommand = new RelayCommand(
            _ => ImportCsv("Results", p => _port.ImportResults(p)), _ => IsImportExportAvailable);
        ExportResultsCommand = new RelayCommand(
            _ => ExportCsv("results", "Results", p => _port.ExportResults(p)), _ => IsImportExportAvailable);
        // The legacy import reuses the ImportFile flow with a .dat filter instead of the CSV one;
        // its noun "Legacy Results" appears in the status line and the logs.
        ImportLegacyResultsCommand = new RelayCommand(
            _ => ImportFile("Legacy Results", "Director .dat files|*.dat|All files|*.*",
                "Import Director-11 .dat results", path => _port.ImportLegacyDatResults(path)),
            _ => IsImportExportAvailable);
        ExportSeasonPointsCommand = new RelayCommand(
            _ => ExportCsv("season-points", "Season Points", p => _port.ExportSeasonStandings(p)),
            _ => IsImportExportAvailable);
    }

    /// <summary>
    /// A new service is built on every access, so each import or export runs against whichever
    /// Database the main view model holds at that moment rather than one captured at construction.
    /// </summary>
    private ImportExportService _port => new(_mainViewModel.Database);

    public bool IsImportExportAvailable => _mainViewModel.IsMasterOnlyAvailable;

    public string StatusMessage
    {
        get => _statusMessage;
        set => SetProperty(ref _statusMessage, value);
    }

    // Race Mode menu commands
    public ICommand ReprintTimeslipCommand { get; }
    public ICommand LoadFilesCommand { get; }
    public ICommand ChangeClassCommand { get; }
    public ICommand EditPracticeCommand { get; }
    public ICommand EditQualifyCommand { get; }
    public ICommand EditElimsCommand { get; }
    public ICommand QualifyRunEntryCommand { get; }
    public ICommand MainMenuCommand { get; }
    public ICommand ImportClassesCommand { get; }
    public ICommand ExportClassesCommand { get; }
    public ICommand ImportDriversCommand { get; }
    public ICommand ExportDriversCommand { get; }
    public ICommand ImportResultsCommand { get; }
    public ICommand ExportResultsCommand { get; }
    public ICommand ImportLegacyResultsCommand { get; }
    public ICommand ExportSeasonPointsCommand { get; }

    // ---------- Importers / Exporters ----------
    // Thin WPF glue over ImportExportService: pick a file, run, report the
    // summary, and refresh the on-screen event.

    private void ImportCsv(string noun, System.Func<string, ImportExportService.PortSummary> import)
        => ImportFile(noun, "CSV files|*.csv|All files|*.*", $"Import {noun} from CSV", import);

    /// <summary>
    /// Pick any importable file (CSV or the Director .dat), run the import,
    /// report the summary, and refresh the on-screen event. A failing import
    /// reports a clean failure in the status line and logs the exception.
    /// </summary>
    private void ImportFile(string noun, string filter, string title,
                            System.Func<string, ImportExportService.PortSummary> import)
    {
        var dlg = new OpenFileDialog { Filter = filter, Title = title };
        // Cancelling the dialog returns before anything runs, leaving StatusMessage and the event
        // untouched.
        if (dlg.ShowDialog() != true) return;
        try
        {
            var summary = import(dlg.FileName);
            StatusMessage = summary.Describe(noun);
            // The status line shows only the summary's own description; the individual warnings go
            // to the log joined with "; ".
            if (summary.Warnings.Count > 0)
                AppLogger.Warning("ImportExport",
                    $"Import {noun}: " + string.Join("; ", summary.Warnings));
            // A different set of classes/drivers may have loaded — refresh the
            // master event and the client view/watchers.
            _mainViewModel.RefreshActiveEvent();
        }
        catch (System.Exception ex)
        {
            // An exception skips RefreshActiveEvent, so the screen keeps showing the event as it
            // was before the import.
            StatusMessage = $"Import {noun} failed: {ex.Message}";
            AppLogger.Error("ImportExport", $"Import {noun} failed", ex);
        }
    }

    /// <summary>
    /// fileStem seeds the suggested file name and noun the dialog title and status text, e.g.
    /// ("drivers", "Drivers") suggests drivers.csv.
    /// </summary>
    private void ExportCsv(string fileStem, string noun, System.Func<string, int> export)
    {
        var dlg = new SaveFileDialog
        {
            Filter = "CSV files|*.csv|All files|*.*",
            DefaultExt = ".csv",
            FileName = fileStem + ".csv",
            Title = $"Export {noun} to CSV",
        };
        if (dlg.ShowDialog() != true) return;
        try
        {
            var rows = export(dlg.FileName);
            // The row count comes from the service; with 12 rows saved to C:\Out\drivers.csv this
            // reads "Exported 12 drivers → drivers.csv".
            StatusMessage = $"Exported {rows} {noun.ToLowerInvariant()} → {System.IO.Path.GetFileName(dlg.FileName)}";
        }
        catch (System.Exception ex)
        {
            StatusMessage = $"Export {noun} failed: {ex.Message}";
            AppLogger.Error("ImportExport", $"Export {noun} failed", ex);
        }
    }

    private void OnReprintTimeslip()
    {
        _mainViewModel.NavigateCommand.Execute("RunHistory");
    }

    private void OnChangeClass()
    {
        _mainViewModel.NavigateCommand.Execute("ClassDriver");
    }

    private void OnEditPractice()
    {
        _mainViewModel.NavigateCommand.Execute("Practice");
    }

    private void OnEditQualify()
    {
        _mainViewModel.NavigateCommand.Execute("Qualify");
    }

    private void OnEditElims()
    {
        // Edit Elims opens the Ladder view.
        _mainViewModel.NavigateCommand.Execute("Ladder");
    }

    // Load . . . Files = open / switch / create events.
    private void OnLoadFiles()
    {
        _mainViewModel.NavigateCommand.Execute("Event");
    }

    private void OnQualifyRunEntry()
    {
        // Goes to the same Qualify view as OnEditQualify.
        _mainViewModel.NavigateCommand.Execute("Qualify");
    }

    private void OnMainMenu()
    {
        _mainViewModel.NavigateCommand.Execute("RunEvent");
    }
}
