/*
 * Mirrors one race pairing for an announcer display: driver details for two lanes, live timing
 * values, a result status, and each driver's run history in the active event. Once RaceControl is
 * assigned, the view model listens to its PropertyChanged event and copies each matching value
 * into its own bindable string property. A change of either driver name reloads driver details,
 * clears the live timing, and rebuilds both run-history lists. The status goes from empty to
 * "Preliminary Results" on the first timing update and to "Final Results" when MarkFinal is
 * called. Database should be set before any refresh, because every lookup falls back to empty
 * results while it is null.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;
using WelriLix.Data;
using WelriLix.Helpers;
using WelriLix.Models;

namespace WelriLix.ViewModels;

public class AnnouncerViewModel : ViewModelBase
{
    /// <summary>
    /// Source for driver lookups and run history. While null, RefreshDriverDetails matches against
    /// an empty driver list and RefreshRunHistory leaves both histories empty.
    /// </summary>
    private IDataService? _database;
    private RaceControlViewModel? _raceControl;
    /// <summary>
    /// Latch that lets MarkPreliminary set the status once per pairing. ClearLiveData resets it,
    /// but MarkFinal does not.
    /// </summary>
    private bool _hasLiveData;

    /// <summary>
    /// Both flags read through to RaceControl and are false while none is assigned. Their change
    /// notifications are raised in the RaceControl setter; the property-changed switch below has no
    /// case for them.
    /// </summary>
    public bool Show1000 => RaceControl?.Show1000 ?? false;
    public bool ShowQuarterMile => RaceControl?.ShowQuarterMile ?? false;

    public RaceControlViewModel? RaceControl
    {
        get => _raceControl;
        set
        {
            // The subscription and the two notifications run only when SetProperty reports a
            // change and the new value is non-null. Events that arrive while RaceControl is null
            // are dropped by the handler's first check.
            if (SetProperty(ref _raceControl, value) && value != null)
            {
                value.PropertyChanged += OnRaceControlPropertyChanged;
                OnPropertyChanged(nameof(Show1000));
                OnPropertyChanged(nameof(ShowQuarterMile));
            }
        }
    }

    /// <summary>
    /// Plain setter with no notification and no reload. The new data service is used on the next
    /// RefreshDriverDetails, MarkFinal or driver-name change.
    /// </summary>
    public WelriLix.Data.IDataService? Database
    {
        get => _database;
        set => _database = value;
    }

    /// <summary>
    /// RefreshCommand stays null until this runs. The command ignores its parameter and calls
    /// RefreshDriverDetails.
    /// </summary>
    public void Initialize()
    {
        RefreshCommand = new RelayCommand(_ => RefreshDriverDetails());
    }

    public ICommand? RefreshCommand { get; private set; }

    // Driver Labels
    private string _leftDriverName = string.Empty;
    /// <summary>
    /// Set from RaceControl by RefreshDriverDetails. RefreshRunHistory also uses it as the
    /// case-insensitive key for filtering results.
    /// </summary>
    public string LeftDriverName
    {
        get => _leftDriverName;
        set => SetProperty(ref _leftDriverName, value);
    }

    private string _leftCarNumber = string.Empty;
    public string LeftCarNumber
    {
        get => _leftCarNumber;
        set => SetProperty(ref _leftCarNumber, value);
    }

    /// <summary>
    /// Both lanes receive the same class name, taken from RaceControl.CurrentClassName with "
    /// Class" removed.
    /// </summary>
    private string _leftClassName = string.Empty;
    public string LeftClassName
    {
        get => _leftClassName;
        set => SetProperty(ref _leftClassName, value);
    }

    /// <summary>
    /// Written by both RefreshDriverDetails and the live sync. ClearLiveData leaves it alone, so a
    /// dial-in survives a driver change.
    /// </summary>
    private string _leftDialIn = string.Empty;
    public string LeftDialIn
    {
        get => _leftDialIn;
        set => SetProperty(ref _leftDialIn, value);
    }

    // Left lane custom fields
    private string _leftCustom1 = string.Empty;
    /// <summary>
    /// The seven custom fields per lane are copied from the matched Driver's Custom1 to Custom7.
    /// All seven become empty when no driver name matches.
    /// </summary>
    public string LeftCustom1
    {
        get => _leftCustom1;
        set => SetProperty(ref _leftCustom1, value);
    }

    private string _leftCustom2 = string.Empty;
    public string LeftCustom2
    {
        get => _leftCustom2;
        set => SetProperty(ref _leftCustom2, value);
    }

    private string _leftCustom3 = string.Empty;
    public string LeftCustom3
    {
        get => _leftCustom3;
        set => SetProperty(ref _leftCustom3, value);
    }

    private string _leftCustom4 = string.Empty;
    public string LeftCustom4
    {
        get => _leftCustom4;
        set => SetProperty(ref _leftCustom4, value);
    }

    private string _leftCustom5 = string.Empty;
    public string LeftCustom5
    {
        get => _leftCustom5;
        set => SetProperty(ref _leftCustom5, value);
    }

    private string _leftCustom6 = string.Empty;
    public string LeftCustom6
    {
        get => _leftCustom6;
        set => SetProperty(ref _leftCustom6, value);
    }

    private string _leftCustom7 = string.Empty;
    public string LeftCustom7
    {
        get => _leftCustom7;
        set => SetProperty(ref _leftCustom7, value);
    }

    private string _rightDriverName = string.Empty;
    public string RightDriverName
    {
        get => _rightDriverName;
        set => SetProperty(ref _rightDriverName, value);
    }

    private string _rightCarNumber = string.Empty;
    public string RightCarNumber
    {
        get => _rightCarNumber;
        set => SetProperty(ref _rightCarNumber, value);
    }

    private string _rightClassName = string.Empty;
    public string RightClassName
    {
        get => _rightClassName;
        set => SetProperty(ref _rightClassName, value);
    }

    private string _rightDialIn = string.Empty;
    public string RightDialIn
    {
        get => _rightDialIn;
        set => SetProperty(ref _rightDialIn, value);
    }

    // Right lane custom fields
    private string _rightCustom1 = string.Empty;
    public string RightCustom1
    {
        get => _rightCustom1;
        set => SetProperty(ref _rightCustom1, value);
    }

    private string _rightCustom2 = string.Empty;
    public string RightCustom2
    {
        get => _rightCustom2;
        set => SetProperty(ref _rightCustom2, value);
    }

    private string _rightCustom3 = string.Empty;
    public string RightCustom3
    {
        get => _rightCustom3;
        set => SetProperty(ref _rightCustom3, value);
    }

    private string _rightCustom4 = string.Empty;
    public string RightCustom4
    {
        get => _rightCustom4;
        set => SetProperty(ref _rightCustom4, value);
    }

    private string _rightCustom5 = string.Empty;
    public string RightCustom5
    {
        get => _rightCustom5;
        set => SetProperty(ref _rightCustom5, value);
    }

    private string _rightCustom6 = string.Empty;
    public string RightCustom6
    {
        get => _rightCustom6;
        set => SetProperty(ref _rightCustom6, value);
    }

    private string _rightCustom7 = string.Empty;
    public string RightCustom7
    {
        get => _rightCustom7;
        set => SetProperty(ref _rightCustom7, value);
    }

    /// <summary>
    /// Live timing strings are copied unchanged from RaceControl. ClearLiveData empties them.
    /// </summary>
    private string _leftET = string.Empty;
    public string LeftET
    {
        get => _leftET;
        set => SetProperty(ref _leftET, value);
    }

    private string _rightET = string.Empty;
    public string RightET
    {
        get => _rightET;
        set => SetProperty(ref _rightET, value);
    }

    private string _leftSpeed = string.Empty;
    public string LeftSpeed
    {
        get => _leftSpeed;
        set => SetProperty(ref _leftSpeed, value);
    }

    private string _rightSpeed = string.Empty;
    public string RightSpeed
    {
        get => _rightSpeed;
        set => SetProperty(ref _rightSpeed, value);
    }

    private string _leftRT = string.Empty;
    public string LeftRT
    {
        get => _leftRT;
        set => SetProperty(ref _leftRT, value);
    }

    private string _rightRT = string.Empty;
    public string RightRT
    {
        get => _rightRT;
        set => SetProperty(ref _rightRT, value);
    }

    private string _left60 = string.Empty;
    public string Left60
    {
        get => _left60;
        set => SetProperty(ref _left60, value);
    }

    private string _right60 = string.Empty;
    public string Right60
    {
        get => _right60;
        set => SetProperty(ref _right60, value);
    }

    private string _left330 = string.Empty;
    public string Left330
    {
        get => _left330;
        set => SetProperty(ref _left330, value);
    }

    private string _right330 = string.Empty;
    public string Right330
    {
        get => _right330;
        set => SetProperty(ref _right330, value);
    }

    private string _left660 = string.Empty;
    public string Left660
    {
        get => _left660;
        set => SetProperty(ref _left660, value);
    }

    private string _right660 = string.Empty;
    public string Right660
    {
        get => _right660;
        set => SetProperty(ref _right660, value);
    }

    private string _left660Speed = string.Empty;
    public string Left660Speed
    {
        get => _left660Speed;
        set => SetProperty(ref _left660Speed, value);
    }

    private string _right660Speed = string.Empty;
    public string Right660Speed
    {
        get => _right660Speed;
        set => SetProperty(ref _right660Speed, value);
    }

    private string _left1000 = string.Empty;
    public string Left1000
    {
        get => _left1000;
        set => SetProperty(ref _left1000, value);
    }

    private string _right1000 = string.Empty;
    public string Right1000
    {
        get => _right1000;
        set => SetProperty(ref _right1000, value);
    }

    private string _left1000Speed = string.Empty;
    public string Left1000Speed
    {
        get => _left1000Speed;
        set => SetProperty(ref _left1000Speed, value);
    }

    private string _right1000Speed = string.Empty;
    public string Right1000Speed
    {
        get => _right1000Speed;
        set => SetProperty(ref _right1000Speed, value);
    }

    private string _leftWinner = string.Empty;
    public string LeftWinner
    {
        get => _leftWinner;
        set => SetProperty(ref _leftWinner, value);
    }

    private string _rightWinner = string.Empty;
    public string RightWinner
    {
        get => _rightWinner;
        set => SetProperty(ref _rightWinner, value);
    }

    /// <summary>
    /// The red-light and breakout flags start as "NO", and ClearLiveData restores that value. This
    /// matches the "YES"/"NO" form used in the run history.
    /// </summary>
    private string _leftRedLight = "NO";
    public string LeftRedLight
    {
        get => _leftRedLight;
        set => SetProperty(ref _leftRedLight, value);
    }

    private string _rightRedLight = "NO";
    public string RightRedLight
    {
        get => _rightRedLight;
        set => SetProperty(ref _rightRedLight, value);
    }

    private string _leftBreakout = "NO";
    public string LeftBreakout
    {
        get => _leftBreakout;
        set => SetProperty(ref _leftBreakout, value);
    }

    private string _rightBreakout = "NO";
    public string RightBreakout
    {
        get => _rightBreakout;
        set => SetProperty(ref _rightBreakout, value);
    }

    private string _margin = string.Empty;
    public string Margin
    {
        get => _margin;
        set => SetProperty(ref _margin, value);
    }

    /// <summary>
    /// Holds one of three values: empty after a clear, "Preliminary Results", or "Final Results".
    /// </summary>
    private string _resultStatus = string.Empty;
    public string ResultStatus
    {
        get => _resultStatus;
        set => SetProperty(ref _resultStatus, value);
    }

    /// <summary>
    /// Colour name paired with ResultStatus: "Gray" when cleared, "Red" for preliminary, "Green"
    /// for final.
    /// </summary>
    private string _resultStatusColor = "Gray";
    public string ResultStatusColor
    {
        get => _resultStatusColor;
        set => SetProperty(ref _resultStatusColor, value);
    }

    // Live data sync from RaceControlViewModel
    private void OnRaceControlPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (RaceControl == null) return;

        // Any property name not listed here, such as CurrentClassName or Show1000, changes nothing
        // in this view model.
        switch (e.PropertyName)
        {
            // A new name in either lane starts a new pairing. Details reload first, then the
            // timing for both lanes is wiped. For example, renaming only the left driver also
            // blanks the right lane's ET and speeds.
            case nameof(RaceControl.LeftDriverName):
            case nameof(RaceControl.RightDriverName):
                RefreshDriverDetails();
                ClearLiveData();
                break;

            // LeftET, RightET and LeftRT updates also call MarkPreliminary. Every other case
            // copies its value without touching the status.
            case nameof(RaceControl.LeftET):
                LeftET = RaceControl.LeftET;
                MarkPreliminary();
                break;
            case nameof(RaceControl.RightET):
                RightET = RaceControl.RightET;
                MarkPreliminary();
                break;
            case nameof(RaceControl.LeftSpeed):
                LeftSpeed = RaceControl.LeftSpeed;
                break;
            case nameof(RaceControl.RightSpeed):
                RightSpeed = RaceControl.RightSpeed;
                break;
            case nameof(RaceControl.LeftRT):
                LeftRT = RaceControl.LeftRT;
                MarkPreliminary();
                break;
            case nameof(RaceControl.RightRT):
                RightRT = RaceControl.RightRT;
                break;
            case nameof(RaceControl.Left60):
                Left60 = RaceControl.Left60;
                break;
            case nameof(RaceControl.Right60):
                Right60 = RaceControl.Right60;
                break;
            case nameof(RaceControl.Left330):
                Left330 = RaceControl.Left330;
                break;
            case nameof(RaceControl.Right330):
                Right330 = RaceControl.Right330;
                break;
            case nameof(RaceControl.Left660):
                Left660 = RaceControl.Left660;
                break;
            case nameof(RaceControl.Right660):
                Right660 = RaceControl.Right660;
                break;
            case nameof(RaceControl.Left660Speed):
                Left660Speed = RaceControl.Left660Speed;
                break;
            case nameof(RaceControl.Right660Speed):
                Right660Speed = RaceControl.Right660Speed;
                break;
            case nameof(RaceControl.Left1000):
                Left1000 = RaceControl.Left1000;
                break;
            case nameof(RaceControl.Right1000):
                Right1000 = RaceControl.Right1000;
                break;
            case nameof(RaceControl.Left1000Speed):
                Left1000Speed = RaceControl.Left1000Speed;
                break;
            case nameof(RaceControl.Right1000Speed):
                Right1000Speed = RaceControl.Right1000Speed;
                break;
            case nameof(RaceControl.LeftWinner):
                LeftWinner = RaceControl.LeftWinner;
                break;
            case nameof(RaceControl.RightWinner):
                RightWinner = RaceControl.RightWinner;
                break;
            case nameof(RaceControl.LeftRedLight):
                LeftRedLight = RaceControl.LeftRedLight;
                break;
            case nameof(RaceControl.RightRedLight):
                RightRedLight = RaceControl.RightRedLight;
                break;
            case nameof(RaceControl.LeftBreakout):
                LeftBreakout = RaceControl.LeftBreakout;
                break;
            case nameof(RaceControl.RightBreakout):
                RightBreakout = RaceControl.RightBreakout;
                break;
            case nameof(RaceControl.Margin):
                Margin = RaceControl.Margin;
                break;
            case nameof(RaceControl.LeftDialIn):
                LeftDialIn = RaceControl.LeftDialIn;
                break;
            case nameof(RaceControl.RightDialIn):
                RightDialIn = RaceControl.RightDialIn;
                break;
        }
    }

    /// <summary>
    /// Only the first call after a clear changes the status. Later calls do nothing because
    /// _hasLiveData is already true.
    /// </summary>
    private void MarkPreliminary()
    {
        if (!_hasLiveData)
        {
            _hasLiveData = true;
            ResultStatus = "Preliminary Results";
            ResultStatusColor = "Red";
        }
    }

    /// <summary>
    /// Sets the final status and reloads both histories from the active event's stored results. A
    /// later ET update replaces "Final Results" with "Preliminary Results" only if no ET or left RT
    /// has arrived since the last clear.
    /// </summary>
    public void MarkFinal()
    {
        ResultStatus = "Final Results";
        ResultStatusColor = "Green";
        RefreshRunHistory();
    }

    /// <summary>
    /// Restores every timing field, both flags, the margin and the status to their initial values,
    /// and reopens the preliminary latch. Names, class, dial-ins, car numbers, custom fields and
    /// histories are not touched.
    /// </summary>
    private void ClearLiveData()
    {
        LeftET = RightET = string.Empty;
        LeftSpeed = RightSpeed = string.Empty;
        LeftRT = RightRT = string.Empty;
        Left60 = Right60 = string.Empty;
        Left330 = Right330 = string.Empty;
        Left660 = Right660 = string.Empty;
        Left660Speed = Right660Speed = string.Empty;
        Left1000 = Right1000 = string.Empty;
        Left1000Speed = Right1000Speed = string.Empty;
        LeftWinner = RightWinner = string.Empty;
        LeftRedLight = RightRedLight = "NO";
        LeftBreakout = RightBreakout = "NO";
        Margin = string.Empty;
        ResultStatus = string.Empty;
        ResultStatusColor = "Gray";
        _hasLiveData = false;
    }

    public void RefreshDriverDetails()
    {
        // Without a RaceControl nothing changes, and the run histories are not rebuilt either.
        if (RaceControl == null) return;

        string leftName = RaceControl.LeftDriverName;
        string rightName = RaceControl.RightDriverName;
        // Replace removes every occurrence of " Class", not only a trailing one. For example,
        // "Super Pro Class" becomes "Super Pro".
        string className = RaceControl.CurrentClassName.Replace(" Class", "");

        LeftDriverName = leftName;
        RightDriverName = rightName;
        LeftClassName = className;
        RightClassName = className;
        LeftDialIn = RaceControl.LeftDialIn;
        RightDialIn = RaceControl.RightDialIn;

        // Look up driver details from database
        var drivers = _database != null ? WelriLix.Helpers.DatabaseModelMapper.LoadDrivers(_database) : new System.Collections.Generic.List<WelriLix.Models.Driver>();
        // Each lane takes the first driver whose name equals the lane name, ignoring case. If
        // names are duplicated, later drivers are ignored; if nothing matches, the result is null.
        var leftDriver = drivers.FirstOrDefault(d => string.Equals(d.Name, leftName, StringComparison.OrdinalIgnoreCase));
        var rightDriver = drivers.FirstOrDefault(d => string.Equals(d.Name, rightName, StringComparison.OrdinalIgnoreCase));

        // The else branches blank the lane so the previous driver's car number and custom fields
        // do not linger after a failed match.
        if (leftDriver != null)
        {
            LeftCarNumber = leftDriver.Number;
            LeftCustom1 = leftDriver.Custom1;
            LeftCustom2 = leftDriver.Custom2;
            LeftCustom3 = leftDriver.Custom3;
            LeftCustom4 = leftDriver.Custom4;
            LeftCustom5 = leftDriver.Custom5;
            LeftCustom6 = leftDriver.Custom6;
            LeftCustom7 = leftDriver.Custom7;
        }
        else
        {
            LeftCarNumber = string.Empty;
            LeftCustom1 = LeftCustom2 = LeftCustom3 = LeftCustom4 = string.Empty;
            LeftCustom5 = LeftCustom6 = LeftCustom7 = string.Empty;
        }

        if (rightDriver != null)
        {
            RightCarNumber = rightDriver.Number;
            RightCustom1 = rightDriver.Custom1;
            RightCustom2 = rightDriver.Custom2;
            RightCustom3 = rightDriver.Custom3;
            RightCustom4 = rightDriver.Custom4;
            RightCustom5 = rightDriver.Custom5;
            RightCustom6 = rightDriver.Custom6;
            RightCustom7 = rightDriver.Custom7;
        }
        else
        {
            RightCarNumber = string.Empty;
            RightCustom1 = RightCustom2 = RightCustom3 = RightCustom4 = string.Empty;
            RightCustom5 = RightCustom6 = RightCustom7 = string.Empty;
        }

        // Runs last because it filters on LeftDriverName and RightDriverName, which are set above.
        RefreshRunHistory();
    }

    // Run History
    public ObservableCollection<RaceResult> LeftRunHistory { get; } = new ObservableCollection<RaceResult>();
    /// <summary>
    /// Both history collections are get-only and are cleared and refilled in place, so bindings
    /// keep the same instance.
    /// </summary>
    public ObservableCollection<RaceResult> RightRunHistory { get; } = new ObservableCollection<RaceResult>();

    /// <summary>
    /// Clears both lists before any check, so a missing database or active event leaves them empty
    /// rather than stale.
    /// </summary>
    private void RefreshRunHistory()
    {
        LeftRunHistory.Clear();
        RightRunHistory.Clear();
        if (_database == null) return;

        var activeEvent = _database.GetActiveEvent();
        if (activeEvent == null) return;

        // Results are added in the order GetResults returns them. Each result is tested against
        // both lanes separately, so if both lanes hold the same name, every matching run appears
        // in both lists.
        var results = _database.GetResults(activeEvent.Id);
        foreach (var r in results)
        {
            var raceResult = ResultEntityToRaceResult(r);
            if (string.Equals(r.DriverName, LeftDriverName, StringComparison.OrdinalIgnoreCase))
                LeftRunHistory.Add(raceResult);
            if (string.Equals(r.DriverName, RightDriverName, StringComparison.OrdinalIgnoreCase))
                RightRunHistory.Add(raceResult);
        }
    }

    /// <summary>
    /// ET, RT, dial-in and the 60/330/660/1000 times are formatted to three decimals, and speeds to
    /// two. For example, ET 7.5 gives "7.500" and speed 180.1234 gives "180.12". Null numbers
    /// become empty strings. The flags become "YES"/"NO", the lane text gets " Lane" appended, and
    /// an empty WinLoss becomes a single space.
    /// </summary>
    private static RaceResult ResultEntityToRaceResult(WelriLix.Data.ResultEntity e)
    {
        return new RaceResult
        {
            DateTime = e.Timestamp.ToString("MM/dd/yy  hh:mm:ss tt"),
            ClassName = e.ClassName,
            Lane = e.Lane + " Lane",
            DriverName = e.DriverName,
            ET = e.ET?.ToString("F3") ?? string.Empty,
            Speed = e.Speed?.ToString("F2") ?? string.Empty,
            RT = e.RT?.ToString("F3") ?? string.Empty,
            RedLight = e.RedLight ? "YES" : "NO",
            DialIn = e.DialIn?.ToString("F3") ?? string.Empty,
            Breakout = e.Breakout ? "YES" : "NO",
            Ft60 = e.Ft60?.ToString("F3") ?? string.Empty,
            Ft330 = e.Ft330?.ToString("F3") ?? string.Empty,
            Speed660 = e.Speed660?.ToString("F2") ?? string.Empty,
            Ft660 = e.Ft660?.ToString("F3") ?? string.Empty,
            Speed1000 = e.Speed1000?.ToString("F2") ?? string.Empty,
            Ft1000 = e.Ft1000?.ToString("F3") ?? string.Empty,
            WinLoss = string.IsNullOrEmpty(e.WinLoss) ? " " : e.WinLoss,
            Margin = e.Margin ?? string.Empty
        };
    }
}
