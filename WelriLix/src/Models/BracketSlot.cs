using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace WelriLix.Models;

/// <summary>
/// A single elimination bracket slot. For Round 1, each slot holds one driver.
/// For subsequent rounds, slots hold the winner of two parent slots.
/// X/Y/Width/Height hold the slot's layout position and size.
/// </summary>
public class BracketSlot : INotifyPropertyChanged
{
    private string _driverName = string.Empty;
    private int _driverId;
    private bool _isBye;
    private bool _isWinner;
    private bool _isEliminated;
    private double _x;
    private double _y;
    /// <summary>
    /// Default layout size in layout units. ToBracket never sets X, Y, Width or Height, so a
    /// rebuilt bracket starts at position zero with this size.
    /// </summary>
    private double _width = 150;
    private double _height = 26;

    /// <summary>Set by the owning window to resolve car numbers from driver names.</summary>
    public static Func<string, string>? CarNumberResolver;

    /// <summary>Index within the bracket.</summary>
    public int SlotIndex { get; set; }

    /// <summary>Round number: 0 = R1, 1 = R2, etc.</summary>
    public int Round { get; set; }

    /// <summary>Position within the round (0-based).</summary>
    public int PositionInRound { get; set; }

    /// <summary>The slot this slot's winner advances to. Null for the final.</summary>
    public BracketSlot? NextSlot { get; set; }

    /// <summary>Top feeder slot from the previous round. Null at R1.</summary>
    public BracketSlot? FeederTop { get; set; }

    /// <summary>Bottom feeder slot from the previous round. Null at R1.</summary>
    public BracketSlot? FeederBottom { get; set; }

    /// <summary>Driver name. Empty means no driver in this slot.</summary>
    public string DriverName
    {
        get => _driverName;
        // IsOccupied and DisplayText are computed from the name, so they are raised here as well.
        // Without this, bound views would keep showing the old text.
        set { _driverName = value; OnPropertyChanged(); OnPropertyChanged(nameof(IsOccupied)); OnPropertyChanged(nameof(DisplayText)); }
    }

    /// <summary>Driver ID.</summary>
    public int DriverId
    {
        get => _driverId;
        set { _driverId = value; OnPropertyChanged(); }
    }

    /// <summary>True if this slot is a bye.</summary>
    public bool IsBye
    {
        get => _isBye;
        // DisplayText checks IsBye first, so it must be refreshed when the bye flag changes.
        set { _isBye = value; OnPropertyChanged(); OnPropertyChanged(nameof(DisplayText)); }
    }

    /// <summary>True if this slot is the bracket champion.</summary>
    public bool IsWinner
    {
        get => _isWinner;
        set { _isWinner = value; OnPropertyChanged(); }
    }

    /// <summary>True if this driver was eliminated.</summary>
    public bool IsEliminated
    {
        get => _isEliminated;
        set { _isEliminated = value; OnPropertyChanged(); }
    }

    /// <summary>
    /// Reads the field directly. Both null and empty count as unoccupied.
    /// </summary>
    public bool IsOccupied => !string.IsNullOrEmpty(_driverName);

    /// <summary>
    /// Empty when there is no driver, when no resolver has been set, or when the resolver returns
    /// null.
    /// </summary>
    public string CarNumber => !string.IsNullOrEmpty(DriverName) ? CarNumberResolver?.Invoke(DriverName) ?? string.Empty : string.Empty;

    /// <summary>
    /// A bye shows "BYE" even if a name is set. Otherwise, car number "7" and name "Driver" give
    /// "#7 Driver", and an empty slot gives "---".
    /// </summary>
    public string DisplayText => IsBye ? "BYE" : IsOccupied ? (!string.IsNullOrEmpty(CarNumber) ? $"#{CarNumber} {DriverName}" : DriverName) : "---";

    public double X { get => _x; set { _x = value; OnPropertyChanged(); } }
    public double Y { get => _y; set { _y = value; OnPropertyChanged(); } }
    public double Width { get => _width; set { _width = value; OnPropertyChanged(); } }
    public double Height { get => _height; set { _height = value; OnPropertyChanged(); } }

    /// <summary>True when both feeder slots are each occupied or a bye.</summary>
    public bool IsPairingComplete => FeederTop != null && FeederBottom != null
        ? (FeederTop.IsOccupied || FeederTop.IsBye) && (FeederBottom.IsOccupied || FeederBottom.IsBye) : false;

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
