/*
 * Drives the reports tab. The user picks a ReportDescriptor from a fixed catalogue, and its Needs
 * flags decide which filters (class, car number, mode, sort) are shown. Generate, both print paths
 * and both exports each build a fresh ReportRequest from the current selections and ask
 * ReportService for a new FlowDocument; none of them reuse the on-screen Preview. OnShow must run
 * before the class filter has entries, and the mode list is rebuilt whenever the selected report
 * changes. Failures are logged through AppLogger and shown in StatusMessage rather than thrown to
 * the view.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using Microsoft.Win32;
using WelriLix.Data;
using WelriLix.Helpers;
using WelriLix.Services;

namespace WelriLix.ViewModels
{
    public class ReportsViewModel : ViewModelBase
    {
        private readonly MainViewModel _main;
        private readonly IDataService _database;
        private readonly ReportService _reports;

        private ReportDescriptor? _selectedReport;
        private ClassEntityChoice? _selectedClass;
        private string _carNumber = string.Empty;
        private string _selectedMode = "Practice";
        private string _selectedSort = "ET";
        private FlowDocument? _preview;
        private string _statusMessage = string.Empty;

        public ReportsViewModel(MainViewModel main, IDataService database)
        {
            _main = main;
            _database = database;
            // The lambda reads main.NoLadder on every call, so elimination file names are resolved
            // against whatever NoLadder view model exists when a report runs, not when this view
            // model was built.
            _reports = new ReportService(database, name => main.NoLadder.ResolveElimFile(name));

            // Every command is enabled only while a report is selected; each handler checks for
            // null again before doing any work.
            GenerateCommand = new RelayCommand(_ => OnGenerate(), _ => SelectedReport != null);
            PrintCommand = new RelayCommand(_ => OnPrint(silent: true), _ => SelectedReport != null);
            PrintWithDialogCommand = new RelayCommand(_ => OnPrint(silent: false), _ => SelectedReport != null);
            ExportPdfCommand = new RelayCommand(_ => OnExportPdf(), _ => SelectedReport != null);
            ExportCsvCommand = new RelayCommand(_ => OnExportCsv(), _ => SelectedReport != null);

            // The Reports initialiser has already run by this point, so the first entry
            // (Registration) exists. ApplyReportContext then leaves Modes empty, because that
            // report is neither Standings nor RunHistory.
            _selectedReport = Reports[0];
            ApplyReportContext();
        }

        /// <summary>
        /// Flag order follows the record: NeedsClass, NeedsCar, NeedsMode, NeedsSort, Landscape.
        /// For example, RunHistory shows the class, car and mode filters and prints landscape,
        /// while ClassList needs no filters and prints portrait.
        /// </summary>
        public ObservableCollection<ReportDescriptor> Reports { get; } = new ObservableCollection<ReportDescriptor>
        {
            // Race setup & officials
            new ReportDescriptor("Registration", "Registration List", true, false, false, false, false),
            new ReportDescriptor("CheckIn", "Check-In Sheet", true, false, false, false, false),
            new ReportDescriptor("Bracket", "Bracket by Class", true, false, false, false, true),
            new ReportDescriptor("Pairings", "Round Pairings (staging sheet)", true, false, false, false, true),
            new ReportDescriptor("RunHistory", "Run History by Car # / Class", true, true, true, false, true),

            // Standings & results
            new ReportDescriptor("Standings", "Standings", true, false, true, true, false),
            new ReportDescriptor("SeasonStandings", "Season Points Standings", true, false, false, false, false),
            new ReportDescriptor("Practice", "Practice Results", true, false, false, false, true),
            new ReportDescriptor("Qualifying", "Qualifying Results", true, false, false, false, true),
            new ReportDescriptor("Final", "Final / Eliminations Results", true, false, false, false, true),

            // Master lists / configuration
            new ReportDescriptor("DriverList", "Driver List", false, false, false, false, true),
            new ReportDescriptor("ClassList", "Class List", false, false, false, false, false),
            new ReportDescriptor("SystemConfig", "System Configuration", false, false, false, false, false),
            new ReportDescriptor("AuditLog", "Audit Log", false, false, false, false, true),
        };

        public ObservableCollection<ClassEntityChoice> Classes { get; } = new ObservableCollection<ClassEntityChoice>();
        public ObservableCollection<string> Modes { get; } = new ObservableCollection<string>();
        /// <summary>
        /// Copied from StandingsViewModel.SortOptions once, at construction, so later changes to
        /// that source are not reflected here.
        /// </summary>
        public ObservableCollection<string> SortOptions { get; } = new ObservableCollection<string>(StandingsViewModel.SortOptions);

        public ReportDescriptor? SelectedReport
        {
            get => _selectedReport;
            set
            {
                // Runs only when SetProperty reports a change. The mode list is rebuilt first,
                // then the Show flags are raised so the view hides or shows the filters for the
                // new report.
                if (SetProperty(ref _selectedReport, value))
                {
                    ApplyReportContext();
                    OnPropertyChanged(nameof(ShowClass));
                    OnPropertyChanged(nameof(ShowCarNumber));
                    OnPropertyChanged(nameof(ShowMode));
                    OnPropertyChanged(nameof(ShowSort));
                }
            }
        }

        public ClassEntityChoice? SelectedClass
        {
            get => _selectedClass;
            set => SetProperty(ref _selectedClass, value);
        }

        public string CarNumber
        {
            get => _carNumber;
            set => SetProperty(ref _carNumber, value);
        }

        public string SelectedMode
        {
            get => _selectedMode;
            set => SetProperty(ref _selectedMode, value);
        }

        public string SelectedSort
        {
            get => _selectedSort;
            set => SetProperty(ref _selectedSort, value);
        }

        public FlowDocument? Preview
        {
            get => _preview;
            set => SetProperty(ref _preview, value);
        }

        public string StatusMessage
        {
            get => _statusMessage;
            set => SetProperty(ref _statusMessage, value);
        }

        /// <summary>
        /// With no report selected, every filter is hidden.
        /// </summary>
        public bool ShowClass => SelectedReport?.NeedsClass ?? false;
        public bool ShowCarNumber => SelectedReport?.NeedsCar ?? false;
        public bool ShowMode => SelectedReport?.NeedsMode ?? false;
        public bool ShowSort => SelectedReport?.NeedsSort ?? false;

        public ICommand GenerateCommand { get; }
        public ICommand PrintCommand { get; }
        public ICommand PrintWithDialogCommand { get; }
        public ICommand ExportPdfCommand { get; }
        public ICommand ExportCsvCommand { get; }

        public void OnShow()
        {
            // Rebuilt each time the tab is shown, so newly added classes appear. The first entry
            // has a null Id and stands for all classes.
            Classes.Clear();
            Classes.Add(new ClassEntityChoice(null, "All Classes"));
            foreach (var cls in _database.GetClasses())
            {
                Classes.Add(new ClassEntityChoice(cls.Id, cls.Name));
            }
            // An existing selection keeps its previous object rather than being matched to the
            // rebuilt entry. The field is set directly, so a single change notification follows
            // for both cases.
            if (_selectedClass == null)
            {
                _selectedClass = Classes[0];
            }
            OnPropertyChanged(nameof(SelectedClass));

            // Only the status text depends on the active event; generating is still allowed
            // without one.
            var evt = _database.GetActiveEvent();
            StatusMessage = evt == null
                ? "No active event — event-based reports will be empty. Driver/Class/Config reports still work."
                : $"Active event: {evt.Name}. Pick a report and click Generate.";
        }

        /// <summary>
        /// Only Standings and RunHistory get a mode list. Other reports leave Modes empty, yet
        /// _selectedMode keeps its last value and is still sent in the request. Switching from
        /// RunHistory on "Eliminations" to Standings resets the mode to "Practice". Switching from
        /// Standings on "Qualifying" to RunHistory keeps "Qualifying", because that value is in the
        /// new list.
        /// </summary>
        private void ApplyReportContext()
        {
            Modes.Clear();
            if (SelectedReport?.Key == "Standings")
            {
                Modes.Add("Practice");
                Modes.Add("Qualifying");
                if (_selectedMode != "Practice" && _selectedMode != "Qualifying")
                {
                    _selectedMode = "Practice";
                }
            }
            else if (SelectedReport?.Key == "RunHistory")
            {
                foreach (var item in new[] { "All Modes", "Practice", "Qualifying", "Eliminations", "Manual" })
                {
                    Modes.Add(item);
                }
                if (!Modes.Contains(_selectedMode))
                {
                    _selectedMode = "All Modes";
                }
            }
            // The field was written directly above, so one notification here brings the mode
            // selector back in step with the rebuilt list.
            OnPropertyChanged(nameof(SelectedMode));
        }

        /// <summary>
        /// Callers have already checked SelectedReport for null. A missing class falls back to the
        /// "All Classes" name with a null Id. The car number is passed as typed, even when its
        /// field is hidden.
        /// </summary>
        private ReportRequest BuildRequest() => new ReportRequest(
            SelectedReport!.Key,
            SelectedClass?.Id,
            SelectedClass?.Name ?? "All Classes",
            CarNumber,
            SelectedMode,
            SelectedSort);

        private void OnGenerate()
        {
            if (SelectedReport == null)
            {
                return;
            }
            try
            {
                // Only this path stores its document as Preview; printing and exporting build
                // their own copy.
                Preview = _reports.Generate(BuildRequest());
                StatusMessage = $"Generated: {SelectedReport.Title}. Click Print to send to the reports printer.";
            }
            catch (Exception ex)
            {
                AppLogger.Error("Reports", $"Failed to generate '{SelectedReport.Key}'", ex);
                StatusMessage = $"Report failed: {ex.Message}";
            }
        }

        private void OnPrint(bool silent)
        {
            if (SelectedReport == null)
            {
                return;
            }
            // The document is regenerated from the current selections, so the output matches the
            // filters as they stand now, even if Preview was never refreshed.
            FlowDocument document;
            try
            {
                document = _reports.Generate(BuildRequest());
            }
            catch (Exception ex)
            {
                AppLogger.Error("Reports", $"Failed to build '{SelectedReport.Key}' for print", ex);
                StatusMessage = $"Print failed: {ex.Message}";
                return;
            }

            var jobName = $"{Branding.BrandInfo.AppName} — {SelectedReport.Title}";
            if (silent)
            {
                // A blank configured printer is passed through unchanged; the status text then
                // names the Windows default printer as the target.
                var printer = _database.LoadConfiguration().LocalPrinter;
                string target = string.IsNullOrWhiteSpace(printer) ? "the Windows default printer" : $"'{printer}'";
                StatusMessage = $"Printing {SelectedReport.Title} to {target}...";
                var ok = PrintService.PrintDocument(document, printer, jobName, SelectedReport.Landscape, out var error);
                StatusMessage = ok ? $"Sent {SelectedReport.Title} to {target}." : $"Print FAILED — {error}";
            }
            else
            {
                // An unsuccessful result with an empty error message is read as the user closing
                // the print dialog, not as a failure.
                var ok = PrintService.PrintDocumentWithDialog(document, jobName, SelectedReport.Landscape, out var error);
                StatusMessage = ok
                    ? $"Sent {SelectedReport.Title} to the chosen printer."
                    : (string.IsNullOrEmpty(error) ? "Print cancelled." : $"Print FAILED — {error}");
            }
        }

        private void OnExportPdf()
        {
            if (SelectedReport == null)
            {
                return;
            }
            // The document is built before the save dialog opens, so a generation error is
            // reported without asking the user for a file name first.
            FlowDocument document;
            try
            {
                document = _reports.Generate(BuildRequest());
            }
            catch (Exception ex)
            {
                AppLogger.Error("Reports", $"Failed to build '{SelectedReport.Key}' for PDF export", ex);
                StatusMessage = $"Export failed: {ex.Message}";
                return;
            }

            var dialog = new SaveFileDialog
            {
                Title = "Export report to PDF",
                Filter = "PDF document (*.pdf)|*.pdf",
                DefaultExt = ".pdf",
                AddExtension = true,
                FileName = SuggestFileName(SelectedReport.Title, ".pdf"),
            };
            // ShowDialog returns a nullable bool; any result other than true, null included, is
            // treated as a cancel.
            if (dialog.ShowDialog() != true)
            {
                StatusMessage = "PDF export cancelled.";
                return;
            }

            StatusMessage = $"Exporting {SelectedReport.Title} to PDF...";
            var ok = PdfExportService.Export(document, dialog.FileName, SelectedReport.Landscape, out var error);
            StatusMessage = ok ? $"Saved PDF: {dialog.FileName}" : $"PDF export FAILED — {error}";
        }

        private void OnExportCsv()
        {
            if (SelectedReport == null)
            {
                return;
            }
            FlowDocument document;
            try
            {
                document = _reports.Generate(BuildRequest());
            }
            catch (Exception ex)
            {
                AppLogger.Error("Reports", $"Failed to build '{SelectedReport.Key}' for CSV export", ex);
                StatusMessage = $"Export failed: {ex.Message}";
                return;
            }

            var dialog = new SaveFileDialog
            {
                Title = "Export report to CSV",
                Filter = "CSV (Comma-delimited) (*.csv)|*.csv",
                DefaultExt = ".csv",
                AddExtension = true,
                FileName = SuggestFileName(SelectedReport.Title, ".csv"),
            };
            if (dialog.ShowDialog() != true)
            {
                StatusMessage = "CSV export cancelled.";
                return;
            }

            StatusMessage = $"Exporting {SelectedReport.Title} to CSV...";
            // The exporter takes the report title along with the document, unlike the PDF path,
            // which takes the page orientation.
            var ok = CsvReportExporter.Export(document, dialog.FileName, SelectedReport.Title, out var error);
            StatusMessage = ok ? $"Saved CSV: {dialog.FileName}" : $"CSV export FAILED — {error}";
        }

        /// <summary>
        /// Each character Windows forbids in file names becomes '-', then the current date and the
        /// extension are appended. "Final / Eliminations Results" with ".pdf" becomes "Final -
        /// Eliminations Results " followed by the yyyy-MM-dd date and ".pdf".
        /// </summary>
        private static string SuggestFileName(string title, string ext)
        {
            var safe = title;
            foreach (var c in Path.GetInvalidFileNameChars())
            {
                safe = safe.Replace(c, '-');
            }
            return $"{safe} {DateTime.Now:yyyy-MM-dd}{ext}";
        }
    }

    public record ReportDescriptor(string Key, string Title, bool NeedsClass, bool NeedsCar, bool NeedsMode, bool NeedsSort, bool Landscape)
    {
        /// <summary>
        /// Makes a selector that shows the object itself display the Title instead of the record's
        /// default member dump.
        /// </summary>
        public override string ToString() => Title;
    }
}
