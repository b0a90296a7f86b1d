/*
 * Backs a printer setup screen with three parts: a list of saved timeslip printers, an edit form
 * bound to the Edit* properties, and a separate reports printer name. Selecting a printer copies
 * its values into the edit properties. Saving validates those values, builds a PrinterEntity,
 * writes it through the main view model's DataService, then reloads the list. Retry-queue counts
 * come from static TimeslipPrinterService methods and are refreshed after selection, retry and
 * discard, and whenever the service raises PendingCountChanged. The constructor subscribes to that
 * static event, and a static event keeps its subscribers reachable until Dispose removes the
 * handler.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO.Ports;
using System.Linq;
using System.Printing;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;
using WelriLix.Branding;
using WelriLix.Data;
using WelriLix.Helpers;
using WelriLix.Models;
using WelriLix.Services;

namespace WelriLix.ViewModels;

public class PrinterSetupViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// Source of the DataService used for every read and write of printers and configuration.
    /// </summary>
    private readonly MainViewModel _mainViewModel;
    private bool _disposed;

    private PrinterEntity? _selectedPrinter;
    private bool _editSeparateLanes;
    /// <summary>
    /// Id of the printer being edited; 0 means the form describes a new printer, so OnSavePrinter
    /// adds rather than updates.
    /// </summary>
    private int _editId;
    private int _selectedPrinterPendingCount;
    private int _totalPendingCount;
    private string _editName = string.Empty;
    private string _editConnectionType = "USB";
    private string _editAddress = string.Empty;
    /// <summary>
    /// These starting values match the ones OnNewPrinter restores, so a fresh view model and a "new
    /// printer" form look the same.
    /// </summary>
    private int _editLineFeeds = 3;
    private int _editCopies = 1;
    private int _editBaud = 9600;
    private bool _editEnabled = true;
    private bool _editCutPaper = true;
    private bool _editPrintOnEveryRun = true;
    private string _statusMessage = string.Empty;
    private string _reportPrinterName = string.Empty;

    public ObservableCollection<PrinterEntity> Printers { get; } = [];
    /// <summary>
    /// Each option pairs display text with the stored code; only the codes USB, COM and TCP pass
    /// ValidateEditFields and drive the Show* flags.
    /// </summary>
    public ConnectionTypeOption[] ConnectionTypeOptions { get; } =
    [
        new("Windows / Standard Printer", "USB"),
        new("Serial (COM / thermal)", "COM"),
        new("Network (TCP/IP)", "TCP"),
    ];

    /// <summary>Printer names installed in Windows — populates the dropdown for USB/Windows printers.</summary>
    public ObservableCollection<string> InstalledPrinters { get; } = [];

    /// <summary>COM ports present on this computer — populates the dropdown for serial printers.</summary>
    public ObservableCollection<string> AvailableComPorts { get; } = [];

    public int[] BaudRates { get; } = [9600, 19200, 38400, 57600, 115200];

    /// <summary>
    /// Each option is a pair of separate-lanes flag and copy count; SelectedTimeslipOutput finds
    /// the current option by matching both values against the edit fields.
    /// </summary>
    public TimeslipOutputOption[] TimeslipOutputOptions { get; } =
    [
        new("Both drivers — 1 slip", false, 1),
        new("Both drivers — 2 slips (full ×2)", false, 2),
        new("Both drivers — 3 slips", false, 3),
        new("Separate slip per driver", true, 1),
        new("Separate per driver — 2 each", true, 2),
    ];

    public PrinterSetupViewModel(MainViewModel mainViewModel)
    {
        _mainViewModel = mainViewModel;

        // Delete, test and retry commands can run only with a printer selected; retry and discard
        // also need a pending count above zero, which is why that count's setter asks WPF to
        // requery commands.
        SavePrinterCommand = new RelayCommand(_ => OnSavePrinter());
        DeletePrinterCommand = new RelayCommand(_ => OnDeletePrinter(), _ => SelectedPrinter != null);
        NewPrinterCommand = new RelayCommand(_ => OnNewPrinter());
        TestPrintCommand = new RelayCommand(_ => OnTestPrint(), _ => SelectedPrinter != null);
        TestConnectionCommand = new RelayCommand(_ => OnTestConnection(), _ => SelectedPrinter != null);
        RetryPendingCommand = new RelayCommand(_ => OnRetryPending(), _ => SelectedPrinter != null && SelectedPrinterPendingCount > 0);
        DiscardPendingCommand = new RelayCommand(_ => OnDiscardPending(), _ => SelectedPrinter != null && SelectedPrinterPendingCount > 0);
        SaveReportPrinterCommand = new RelayCommand(_ => OnSaveReportPrinter());
        TestReportPrintCommand = new RelayCommand(_ => OnTestReportPrint());

        // Static event, so this instance stays subscribed until Dispose runs.
        WelriLix.Services.TimeslipPrinterService.PendingCountChanged += OnPendingCountChanged;

        // Fills both dropdowns once at construction; LoadPrinters refreshes only the COM ports
        // later.
        LoadInstalledPrinters();
    }

    public PrinterEntity? SelectedPrinter
    {
        get => _selectedPrinter;
        // Setting null leaves the edit fields untouched; OnNewPrinter relies on this by clearing
        // the fields first and then clearing the selection.
        set
        {
            if (SetProperty(ref _selectedPrinter, value))
            {
                if (value is not null)
                {
                    PopulateEdit(value);
                }

                // Runs for null too, so the selected count drops to 0 when nothing is selected.
                RefreshPendingCount();
            }
        }
    }

    public string EditName { get => _editName; set => SetProperty(ref _editName, value); }

    public string EditConnectionType
    {
        get => _editConnectionType;
        set
        {
            // The label, hint and picker visibility all derive from the connection type, so each
            // is re-announced when it changes.
            if (SetProperty(ref _editConnectionType, value))
            {
                OnPropertyChanged(nameof(AddressLabel));
                OnPropertyChanged(nameof(AddressHint));
                OnPropertyChanged(nameof(ShowBaud));
                OnPropertyChanged(nameof(ShowWindowsPrinterPicker));
                OnPropertyChanged(nameof(ShowComPortPicker));
                OnPropertyChanged(nameof(ShowAddressTextBox));
            }
        }
    }

    public string EditAddress { get => _editAddress; set => SetProperty(ref _editAddress, value); }
    public int EditLineFeeds { get => _editLineFeeds; set => SetProperty(ref _editLineFeeds, value); }
    public int EditCopies { get => _editCopies; set => SetProperty(ref _editCopies, value); }
    public int EditBaud { get => _editBaud; set => SetProperty(ref _editBaud, value); }

    // Baud only applies to COM (serial) printers — hide it otherwise.
    public bool ShowBaud => string.Equals(EditConnectionType, "COM", StringComparison.OrdinalIgnoreCase);

    // Connection-type-specific address editors:
    //   USB → pick from installed Windows printers (dropdown)
    //   COM → pick from COM Ports on this PC (dropdown)
    //   TCP → free-text IP:port
    public bool ShowWindowsPrinterPicker =>
        string.Equals(EditConnectionType, "USB", StringComparison.OrdinalIgnoreCase);

    public bool ShowComPortPicker =>
        string.Equals(EditConnectionType, "COM", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// True for TCP and for any code other than USB or COM, so an unknown type still gets a text
    /// box.
    /// </summary>
    public bool ShowAddressTextBox => !ShowWindowsPrinterPicker && !ShowComPortPicker;

    public bool EditEnabled { get => _editEnabled; set => SetProperty(ref _editEnabled, value); }
    public bool EditSeparateLanes { get => _editSeparateLanes; set => SetProperty(ref _editSeparateLanes, value); }
    public bool EditCutPaper { get => _editCutPaper; set => SetProperty(ref _editCutPaper, value); }
    public bool EditPrintOnEveryRun { get => _editPrintOnEveryRun; set => SetProperty(ref _editPrintOnEveryRun, value); }
    public TimeslipOutputOption SelectedTimeslipOutput
    {
        // Example: separate lanes true with 2 copies matches "Separate per driver — 2 each". A
        // pair with no option, such as separate with 3 copies, shows the first option while the
        // underlying fields keep their values.
        get => TimeslipOutputOptions.FirstOrDefault(o => o.Separate == _editSeparateLanes && o.Copies == _editCopies)
               ?? TimeslipOutputOptions[0];
        set
        {
            // Writes the backing fields directly and raises all three notifications itself,
            // because changing the pair through the two properties would not re-announce this one.
            if (value is null) return;
            _editSeparateLanes = value.Separate;
            _editCopies = value.Copies;
            OnPropertyChanged(nameof(EditSeparateLanes));
            OnPropertyChanged(nameof(EditCopies));
            OnPropertyChanged(nameof(SelectedTimeslipOutput));
        }
    }
    public string StatusMessage { get => _statusMessage; set => SetProperty(ref _statusMessage, value); }

    public int SelectedPrinterPendingCount
    {
        get => _selectedPrinterPendingCount;
        // Besides the flag, it forces CanExecute re-evaluation so the retry and discard buttons
        // track the count.
        private set { if (SetProperty(ref _selectedPrinterPendingCount, value)) { OnPropertyChanged(nameof(HasSelectedPrinterPending)); CommandManager.InvalidateRequerySuggested(); } }
    }

    public int TotalPendingCount
    {
        get => _totalPendingCount;
        private set { if (SetProperty(ref _totalPendingCount, value)) OnPropertyChanged(nameof(HasPendingPrints)); }
    }

    public bool HasSelectedPrinterPending => SelectedPrinterPendingCount > 0;
    public bool HasPendingPrints => TotalPendingCount > 0;

    public string ReportPrinterName { get => _reportPrinterName; set => SetProperty(ref _reportPrinterName, value); }

    /// <summary>
    /// This switch is case-sensitive while the Show* flags ignore case, so a lower-case code gets
    /// the generic label here.
    /// </summary>
    public string AddressLabel => EditConnectionType switch
    {
        "COM" => "COM Port",
        "USB" => "Windows Printer Name",
        "TCP" => "IP Address : Port",
        _ => "Address",
    };

    public string AddressHint => EditConnectionType switch
    {
        "COM" => "e.g., COM3 — serial/thermal printer",
        "USB" => "Pick your printer from the list — leave blank to use the Windows default printer.",
        "TCP" => "e.g., 192.168.1.50:9100 — raw TCP print port",
        _ => string.Empty,
    };

    public ICommand SavePrinterCommand { get; }
    public ICommand DeletePrinterCommand { get; }
    public ICommand NewPrinterCommand { get; }
    public ICommand TestPrintCommand { get; }
    public ICommand TestConnectionCommand { get; }
    public ICommand RetryPendingCommand { get; }
    public ICommand DiscardPendingCommand { get; }
    public ICommand SaveReportPrinterCommand { get; }
    public ICommand TestReportPrintCommand { get; }

    /// <summary>
    /// Loads the names of printers installed in Windows into the dropdown.
    /// </summary>
    private void LoadInstalledPrinters()
    {
        // The empty first entry stands for the Windows default printer, matching the USB rule that
        // a blank address is allowed.
        InstalledPrinters.Clear();
        InstalledPrinters.Add(string.Empty); // "(use Windows default)" sentinel
        try
        {
            // If enumeration throws, the failure is logged and the list keeps only the blank
            // entry.
            using var server = new LocalPrintServer();
            foreach (var queue in server.GetPrintQueues().OrderBy(q => q.Name, StringComparer.OrdinalIgnoreCase))
            {
                InstalledPrinters.Add(queue.Name);
            }
        }
        catch (Exception ex)
        {
            AppLogger.Warning("PrinterSetup", "Failed to enumerate installed Windows printers", ex);
        }

        // COM ports are loaded here as well, so the constructor's single call fills both
        // dropdowns.
        LoadComPorts();
    }

    private void LoadComPorts()
    {
        AvailableComPorts.Clear();
        try
        {
            foreach (var port in SerialPort.GetPortNames().OrderBy(p => p, StringComparer.OrdinalIgnoreCase))
            {
                AvailableComPorts.Add(port);
            }
        }
        catch (Exception ex)
        {
            AppLogger.Warning("PrinterSetup", "Failed to enumerate COM ports", ex);
        }
    }

    /// <summary>
    /// Rebuilds the printer list from storage and re-reads the reports printer. It runs after every
    /// save and delete, so any unsaved text in ReportPrinterName is replaced then.
    /// </summary>
    public void LoadPrinters()
    {
        var dataService = _mainViewModel.DataService;

        Printers.Clear();
        foreach (var p in dataService.GetPrinters())
        {
            Printers.Add(p);
        }

        // Repopulate COM ports (may have been added/removed)
        LoadComPorts();

        ReportPrinterName = dataService.LoadConfiguration().LocalPrinter;

        RefreshPendingCount();
        // Example: 3 printers and 2 queued prints give "3 printer(s) configured — 2 pending
        // print(s) in retry queue"; with nothing queued the suffix is dropped.
        StatusMessage = $"{Printers.Count} printer(s) configured" + (TotalPendingCount > 0 ? $" — {TotalPendingCount} pending print(s) in retry queue" : "");
    }

    /// <summary>
    /// Copies a stored printer into the edit fields. A stored baud of 0 or less shows as 9600.
    /// </summary>
    private void PopulateEdit(PrinterEntity p)
    {
        _editId = p.Id;
        EditName = p.Name;
        EditConnectionType = p.ConnectionType;
        EditAddress = p.Address;
        EditLineFeeds = p.LineFeedCount;
        EditCopies = p.Copies;
        EditBaud = p.Baud > 0 ? p.Baud : 9600;
        EditEnabled = p.IsEnabled;
        EditSeparateLanes = p.SeparateLanes;
        EditCutPaper = p.CutPaper;
        EditPrintOnEveryRun = p.PrintOnEveryRun;
        // Copies and separate lanes are set through their own properties, which do not notify the
        // combined output choice, so it is raised here.
        OnPropertyChanged(nameof(SelectedTimeslipOutput));
    }

    private void OnNewPrinter()
    {
        // Id 0 marks the form as new, so the next save takes the add path.
        _editId = 0;
        EditName = string.Empty;
        EditConnectionType = "USB";
        EditAddress = string.Empty;
        EditLineFeeds = 3;
        EditCopies = 1;
        EditBaud = 9600;
        EditEnabled = true;
        EditSeparateLanes = false;
        EditCutPaper = true;
        EditPrintOnEveryRun = true;
        OnPropertyChanged(nameof(SelectedTimeslipOutput));
        SelectedPrinter = null;
        StatusMessage = "Enter new printer details";
    }

    private void OnSavePrinter()
    {
        // Nothing is saved unless every check passes; the first failing check's message is shown.
        if (!ValidateEditFields(out var error))
        {
            StatusMessage = "Invalid: " + error;
            return;
        }

        var dataService = _mainViewModel.DataService;
        // Name and address are trimmed before storage; the connection type is stored as chosen.
        var p = new PrinterEntity
        {
            Id = _editId,
            Name = EditName.Trim(),
            ConnectionType = EditConnectionType,
            Address = EditAddress.Trim(),
            IsEnabled = EditEnabled,
            LineFeedCount = EditLineFeeds,
            SeparateLanes = EditSeparateLanes,
            Copies = EditCopies,
            CutPaper = EditCutPaper,
            Baud = EditBaud,
            PrintOnEveryRun = EditPrintOnEveryRun,
        };

        try
        {
            if (_editId > 0)
            {
                dataService.UpdatePrinter(p);
                StatusMessage = $"Updated: {p.Name}";
            }
            else
            {
                // The generated Id is kept, so saving again without reselecting updates this
                // record instead of adding a duplicate.
                _editId = dataService.AddPrinter(p).Id;
                StatusMessage = $"Added: {p.Name}";
            }
            // Reloads from storage so the list shows what was actually written.
            LoadPrinters();
        }
        catch (Exception ex)
        {
            AppLogger.Error("PrinterSetup", $"Failed to save printer '{p.Name}'", ex);
            StatusMessage = $"Save failed: {ex.Message}";
            MessageBox.Show("Could not save printer.\n\n" + ex.Message, "Save Failed", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Runs checks in a fixed order (name, copies 1–10, line feeds 0–20, then the address rule for
    /// the type) and reports the first failure through error.
    /// </summary>
    private bool ValidateEditFields(out string error)
    {
        error = string.Empty;

        if (string.IsNullOrWhiteSpace(EditName))
        {
            error = "Enter a printer name";
            return false;
        }

        if (EditCopies is < 1 or > 10)
        {
            error = "Copies must be between 1 and 10";
            return false;
        }

        if (EditLineFeeds is < 0 or > 20)
        {
            error = "Line feeds must be between 0 and 20";
            return false;
        }

        // Upper-casing makes the type match case-insensitive; a null type falls to the default
        // branch and is rejected.
        var typeUpper = EditConnectionType?.ToUpperInvariant();
        var address = EditAddress?.Trim() ?? string.Empty;

        switch (typeUpper)
        {
            case "COM":
                if (string.IsNullOrWhiteSpace(address))
                {
                    error = "COM printers require a COM port name (e.g., COM3)";
                    return false;
                }
                // Accepts "COM3" or "com12", but not "COM" or "COM3:".
                if (!Regex.IsMatch(address, @"^COM\d+$", RegexOptions.IgnoreCase))
                {
                    error = $"'{address}' is not a valid COM port (expected e.g. COM3)";
                    return false;
                }
                break;
            case "TCP":
                if (string.IsNullOrWhiteSpace(address))
                {
                    error = "TCP printers require a host or host:port address";
                    return false;
                }
                var tcpParts = address.Split(':');
                if (tcpParts.Length > 2)
                {
                    error = "TCP address must be 'host' or 'host:port'";
                    return false;
                }
                if (string.IsNullOrWhiteSpace(tcpParts[0]))
                {
                    error = "TCP address is missing a host";
                    return false;
                }
                // The port must parse as an integer from 1 to 65535, so ":0" style or "host:abc"
                // is rejected.
                if (tcpParts.Length == 2 && (!int.TryParse(tcpParts[1], out var port) || port is < 1 or > 65535))
                {
                    error = $"TCP port '{tcpParts[1]}' is not a number between 1 and 65535";
                    return false;
                }
                break;
            case "USB":
                // Leave empty -> default is applied at runtime. Anything else is allowed
                // (Windows printer names come in a wide variety of formats).
                break;
            default:
                error = "Unknown connection type: " + EditConnectionType;
                return false;
        }

        return true;
    }

    private void OnDeletePrinter()
    {
        if (SelectedPrinter == null)
            return;

        var dataService = _mainViewModel.DataService;
        // Read before the confirmation so the dialog can warn how many queued prints will be lost.
        var pendingCount = WelriLix.Services.TimeslipPrinterService.GetPendingCount(SelectedPrinter.Id);
        var pendingNote = pendingCount > 0
            ? $"\n\nThis printer has {pendingCount} pending print(s) in the retry queue. Those will be discarded."
            : string.Empty;

        var confirm = MessageBox.Show(
            $"Delete printer '{SelectedPrinter.Name}'?{pendingNote}",
            "Delete Printer", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
        if (confirm != MessageBoxResult.Yes)
            return;

        // Capture Id before the delete so we can clear pending prints after
        var deletedId = SelectedPrinter.Id;
        var deletedName = SelectedPrinter.Name;
        try
        {
            dataService.DeletePrinter(deletedId);
            // Queued prints are dropped only after the delete call succeeds; if it throws, they
            // stay in the queue.
            if (pendingCount > 0)
                WelriLix.Services.TimeslipPrinterService.DiscardPending(deletedId);
            // Resets the form and clears the selection before reloading, so the deleted printer is
            // not left in the edit fields.
            OnNewPrinter();
            LoadPrinters();
            StatusMessage = $"Deleted: {deletedName}";
        }
        catch (Exception ex)
        {
            AppLogger.Error("PrinterSetup", $"Failed to delete printer '{deletedName}'", ex);
            StatusMessage = $"Delete failed: {ex.Message}";
        }
    }

    private void OnTestConnection()
    {
        if (SelectedPrinter == null)
            return;

        // Test against the edit fields (not the saved entity) so users can preview before saving
        var tempPrinter = new PrinterEntity
        {
            Id = SelectedPrinter.Id,
            Name = EditName,
            ConnectionType = EditConnectionType,
            Address = EditAddress?.Trim() ?? string.Empty,
            LineFeedCount = EditLineFeeds,
            Copies = EditCopies,
            Baud = EditBaud,
            IsEnabled = EditEnabled,
        };

        StatusMessage = $"Testing {tempPrinter.ConnectionType}: {tempPrinter.Address}...";

        // Success and failure are both reported through StatusMessage only; nothing is saved.
        var ok = WelriLix.Services.TimeslipPrinterService.TestConnection(tempPrinter, out var error);

        if (ok)
            StatusMessage = "Connection OK — " + tempPrinter.ConnectionType + " " + tempPrinter.Address;
        else
        {
            WelriLix.Services.AppLogger.Warning(
                "PrinterSetup",
                $"Test connection failed for {tempPrinter.Name}: {error}",
                null);
            StatusMessage = "Connection FAILED — " + error;
        }
    }

    /// <summary>
    /// Unlike the connection test, this prints using the saved selection's name, type and address,
    /// not the unsaved edit fields.
    /// </summary>
    private void OnTestPrint()
    {
        if (SelectedPrinter == null)
            return;

        // Build a sample timeslip
        var sampleLines = new List<string>
        {
            "═══════════════════════════════════════",
            $"       {BrandInfo.CompanyName.ToUpperInvariant()} TIMING SYSTEMS      ",
            "           PRINTER TEST PAGE            ",
            "═══════════════════════════════════════",
            "",
            $"  Printer: {SelectedPrinter.Name}",
            $"  Type:    {SelectedPrinter.ConnectionType}",
            $"  Address: {SelectedPrinter.Address}",
            $"  Time:    {DateTime.Now:yyyy-MM-dd HH:mm:ss}",
            "",
            "  LEFT LANE          RIGHT LANE",
            "  John Doe           Jane Smith",
            "  ET:  9.523         ET: 10.102",
            "  MPH: 142.65        MPH: 128.44",
            "  RT:  0.021         RT:  0.045",
            "  D/I: 9.500         D/I: 10.000",
            "",
            "  WINNER: LEFT LANE  by 0.057",
            "═══════════════════════════════════════",
        };

        var printer = new WelriLix.Services.TimeslipPrinterService();
        // Each log message from the service replaces the status text, so the last message stays
        // visible.
        printer.Log += msg => StatusMessage = msg;
        printer.PrintTimeslip(sampleLines, new List<PrinterEntity> { SelectedPrinter }, false);
    }

    private void OnRetryPending()
    {
        if (SelectedPrinter == null) return;

        StatusMessage = $"Retrying {SelectedPrinterPendingCount} pending print(s)...";

        try
        {
            // Retries only the selected printer's queue; the return value is the number of prints
            // that went through.
            var printer = new WelriLix.Services.TimeslipPrinterService();
            printer.Log += msg => StatusMessage = msg;
            var ok = printer.RetryPending(SelectedPrinter);
            // The count is re-read from the service so the message reflects what is left after the
            // retry.
            var stillPending = WelriLix.Services.TimeslipPrinterService.GetPendingCount(SelectedPrinter.Id);
            StatusMessage = ok > 0
                ? $"Retried {ok} print(s) — {stillPending} still pending"
                : $"Retry failed — {stillPending} still pending";
        }
        catch (Exception ex)
        {
            AppLogger.Error("PrinterSetup", $"Retry pending prints failed for {SelectedPrinter.Name}", ex);
            StatusMessage = $"Retry error: {ex.Message}";
        }
        finally
        {
            // Runs even when the retry throws, so the counts and button states match the queue.
            RefreshPendingCount();
        }
    }

    private void OnDiscardPending()
    {
        if (SelectedPrinter == null) return;
        var confirm = MessageBox.Show(
            $"Discard all {SelectedPrinterPendingCount} pending print(s) for '{SelectedPrinter.Name}'?\n\nThis cannot be undone. The timeslips will be permanently lost.",
            "Discard Pending Prints", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
        // The default button is No, so pressing Enter does not discard.
        if (confirm != MessageBoxResult.Yes) return;

        // The service reports how many entries it removed, which may differ from the count shown
        // in the dialog.
        var deleted = WelriLix.Services.TimeslipPrinterService.DiscardPending(SelectedPrinter.Id);
        StatusMessage = $"Discarded {deleted} pending print(s)";
        RefreshPendingCount();
    }

    /// <summary>
    /// Persists the Reports printer; blank = Windows default.
    /// </summary>
    private void OnSaveReportPrinter()
    {
        // Loads the whole configuration and changes only LocalPrinter before saving, so other
        // settings are written back as they were read.
        var dataService = _mainViewModel.DataService;
        try
        {
            var config = dataService.LoadConfiguration();
            // A null name is stored as empty, which this method's message treats as the Windows
            // default.
            config.LocalPrinter = (ReportPrinterName ?? string.Empty).Trim();
            dataService.SaveConfiguration(config);
            StatusMessage = string.IsNullOrWhiteSpace(config.LocalPrinter)
                ? "Reports printer set to the Windows default printer"
                : $"Reports printer set to '{config.LocalPrinter}'";
        }
        catch (Exception ex)
        {
            AppLogger.Error("PrinterSetup", "Failed to save reports printer", ex);
            StatusMessage = $"Save failed: {ex.Message}";
        }
    }

    /// <summary>
    /// Prints a small test page to the Reports printer so the user can confirm
    /// standings/ladders/reports have somewhere to print.
    /// </summary>
    private void OnTestReportPrint()
    {
        // Uses the current text, saved or not, so a printer can be tested before Save.
        var printerName = (ReportPrinterName ?? string.Empty).Trim();
        var target = string.IsNullOrWhiteSpace(printerName)
            ? "the Windows default printer"
            : $"'{printerName}'";

        var lines = new List<string>
        {
            $"{BrandInfo.CompanyName} — Reports Printer Test",
            string.Empty,
            "If you can read this page, the reports / documents",
            "printer is set up correctly.",
            string.Empty,
            "Standings, ladders and other reports print here.",
            string.Empty,
            $"  Printer: {(string.IsNullOrWhiteSpace(printerName) ? "(Windows default)" : printerName)}",
            $"  Time:    {DateTime.Now:yyyy-MM-dd HH:mm:ss}",
        };

        StatusMessage = $"Sending test page to {target}...";
        // The trimmed name is passed as is, empty included; on failure result carries the text
        // shown to the user.
        if (WelriLix.Services.PrintService.PrintTextLines(
                lines, printerName, $"{BrandInfo.AppName} Reports Test", out var result))
        {
            StatusMessage = $"Test page sent to {target}";
        }
        else
        {
            StatusMessage = $"Reports test print FAILED — {result}";
        }
    }

    /// <summary>
    /// The refresh is queued on the application dispatcher so the bound count properties change
    /// there; if Application.Current is null, nothing is queued.
    /// </summary>
    private void OnPendingCountChanged()
    {
        Application.Current?.Dispatcher.BeginInvoke(new Action(RefreshPendingCount));
    }

    /// <summary>
    /// Total count feeds HasPendingPrints; the selected count feeds the retry and discard buttons
    /// and is 0 with no selection.
    /// </summary>
    private void RefreshPendingCount()
    {
        TotalPendingCount = WelriLix.Services.TimeslipPrinterService.GetAllPendingCount();
        SelectedPrinterPendingCount = SelectedPrinter == null
            ? 0
            : WelriLix.Services.TimeslipPrinterService.GetPendingCount(SelectedPrinter.Id);
    }

    public void Dispose()
    {
        // The flag makes repeated calls harmless; only the first removes the event handler.
        if (_disposed) return;
        _disposed = true;
        WelriLix.Services.TimeslipPrinterService.PendingCountChanged -= OnPendingCountChanged;
        GC.SuppressFinalize(this);
    }
}
