/*
 * Models one race class as a bindable object and converts it to and from a tab-separated data line
 * whose fourth column is a fixed-width flag string. Every settable property raises
 * PropertyChanged, and setters whose values feed a computed property also raise that property's
 * name, so bound views refresh. FromDataLine builds an instance by assigning properties field by
 * field, and ToDataLine writes them back in the same order and widths. The display properties turn
 * codes into labels, and the static option arrays pair UI labels with the codes stored in the
 * flags.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace WelriLix.Models;

public class RaceClass : INotifyPropertyChanged
{
    private string _name = string.Empty;
    private decimal _minET;
    private decimal _maxET;
    /// <summary>
    /// The two-character default is the code TreeTypeDisplay labels PRO .400. The one-digit values
    /// offered by TreeTypes are mapped to two-character codes only when ToDataLine writes.
    /// </summary>
    private string _treeType = "03";
    private string _ladderSeed = "0";
    private string _maxLosses = "4";
    private string _quickType = "0";
    private string _csElimType = "0";
    private string _classIndex = "0";
    private string _ladderSort = "0";
    private string _autostartType = "0";
    private string _autostartSTG = "00";
    private string _autostartGO = "00";
    private string _autostartOUT = "00";
    /// <summary>
    /// Race length in feet, with values supplied by RaceLengthOptions; neither RaceLength nor
    /// Crosstalk is written to or read from the data line.
    /// </summary>
    private int _raceLength = 1320;
    private bool _crosstalk;

    public string Name { get => _name; set { _name = value;      OnPropertyChanged(); } }
    public override string ToString() => _name;
    public decimal MinET { get => _minET; set { _minET = value; OnPropertyChanged(); } }
    public decimal MaxET { get => _maxET; set { _maxET = value; OnPropertyChanged(); } }

    /// <summary>
    /// Also notifies TreeTypeDisplay, which is computed from this value.
    /// </summary>
    public string TreeType { get => _treeType; set { _treeType = value; OnPropertyChanged(); OnPropertyChanged(nameof(TreeTypeDisplay)); } }
    public string LadderSeed { get => _ladderSeed; set { _ladderSeed = value; OnPropertyChanged(); } }
    public string MaxLosses { get => _maxLosses; set { _maxLosses = value; OnPropertyChanged(); } }
    public string QuickType { get => _quickType; set { _quickType = value; OnPropertyChanged(); } }
    public string CSelimType { get => _csElimType; set { _csElimType = value; OnPropertyChanged(); } }
    /// <summary>
    /// Also notifies IsDialInClass; only the value "1" makes a dial-in class.
    /// </summary>
    public string ClassIndex { get => _classIndex; set { _classIndex = value; OnPropertyChanged(); OnPropertyChanged(nameof(IsDialInClass)); } }
    public string LadderSort { get => _ladderSort; set { _ladderSort = value; OnPropertyChanged(); } }
    /// <summary>
    /// Also notifies IsAutostart, which is true only for "1".
    /// </summary>
    public string AutostartType { get => _autostartType; set { _autostartType = value; OnPropertyChanged(); OnPropertyChanged(nameof(IsAutostart)); } }
    public string AutostartSTG { get => _autostartSTG; set { _autostartSTG = value; OnPropertyChanged(); } }
    public string AutostartGO { get => _autostartGO; set { _autostartGO = value; OnPropertyChanged(); } }
    public string AutostartOUT { get => _autostartOUT; set { _autostartOUT = value; OnPropertyChanged(); } }
    public int RaceLength { get => _raceLength; set { _raceLength = value; OnPropertyChanged(); } }
    public bool Crosstalk { get => _crosstalk; set { _crosstalk = value; OnPropertyChanged(); } }

    /// <summary>
    /// Accepts both the one-digit UI values and the two-character file codes, so "2" and "11" both
    /// show PRO .500; any other value falls back to PRO .400.
    /// </summary>
    public string TreeTypeDisplay => TreeType switch
    {
        "0" or "03" => "PRO .400",
        "1" or "04"  => "FULL .500",
        "2" or "11" => "PRO .500",
        "3" or "10" => "FULL .400",
        "4" or "S2"  => "Stage-to-Green",
        _               => "PRO .400",
    };

    public bool IsDialInClass => ClassIndex == "1";
    public bool IsAutostart => AutostartType == "1";

    /// <summary>Human-readable race length.</summary>
    public string RaceLengthDisplay => RaceLength switch
    {
        660  => "1/8 mile (660 ft)",
        1000 => "1000 ft",
        1320 => "1/4 mile (1320 ft)",
        _    => $"{RaceLength} ft",
    };

    /// <summary>Just the class-type label.</summary>
    public string ClassTypeDisplay => IsDialInClass ? "Bracket (Dial-In)" : "Heads Up";

    /// <summary>"On" / "Off" for the crosstalk flag.</summary>
    public string CrosstalkDisplay => Crosstalk ? "On" : "Off";

    /// <summary>ET window as a single column.</summary>
    public string EtRangeDisplay => $"{MinET:F3} – {MaxET:F3}";

    /// <summary>
    /// Autostart as a single column — "Off" when disabled, otherwise
    /// "stage/go/out" with the two-digit codes reformatted as seconds ("02" → "0.2s").
    /// </summary>
    public string AutostartDisplay => !IsAutostart
        ? "Off"
        : $"{FormatAsTime(AutostartSTG)} / {FormatAsTime(AutostartGO)} / {AutostartOUT.TrimStart('0')}s";

    /// <summary>"02" → "0.2s"; a single digit is read as tenths.</summary>
    private static string FormatAsTime(string twoDigit)
    {
        // Only the first two characters are used, so "15" gives "1.5s" and "153" also gives
        // "1.5s"; an empty string gives "0.0s".
        if (twoDigit.Length >= 2) return $"{twoDigit[0]}.{twoDigit[1]}s";
        if (twoDigit.Length == 1) return $"0.{twoDigit[0]}s";
        return "0.0s";
    }

    /// <summary>
    /// Full CLASS flag string for TiFile generation — always written with every
    /// field, including the autostart fields, regardless of which length the
    /// source file had.
    /// </summary>
    public string ToDataLine()
    {
        // Concatenates fields at the offsets FromDataLine reads: the tree code at 0–1, single
        // characters at 2–8, then stage, go and out at 9–10, 11–12 and 13–14. With all defaults
        // this yields "034000000000000", which is 15 characters. The offsets hold only while each
        // field keeps its one- or two-character width.
        string flags = TreeCode(TreeType) + LadderSeed + MaxLosses + QuickType + CSelimType + ClassIndex + LadderSort
                       + AutostartType + AutostartSTG + AutostartGO + AutostartOUT;
        // ET limits are written with three decimals, so 9.5 becomes "9.500".
        return $"{Name}\t{MinET:F3}\t{MaxET:F3}\t{flags}";
    }

    /// <summary>Maps a one-digit TreeTypes value to the two-character code with the same label.</summary>
    private static string TreeCode(string treeType) => treeType switch
    {
        "0" => "03",
        "1" => "04",
        "2" => "11",
        "3" => "10",
        "4" => "S2",
        _   => treeType,
    };

    /// <summary>
    /// Parses a full ET row from t_class. The CLASS flag string is 15 characters
    /// (appended with the autostart fields — shorter flag strings still parse,
    /// leaving the missing fields at their defaults).
    /// </summary>
    public static RaceClass FromDataLine(string line)
    {
        var cls = new RaceClass();
        var parts = line.Split('\t');
        // A line with fewer than four tab-separated columns yields an instance with all defaults
        // and an empty name.
        if (parts.Length < 4) return cls;

        cls.Name = parts[0];
        // An unparsable ET leaves that limit at 0.
        if (decimal.TryParse(parts[1], out var et0)) cls.MinET = et0;
        if (decimal.TryParse(parts[2], out var et1)) cls.MaxET = et1;

        var flags = parts[3];
        // Each block runs only when the flag string reaches its length. A 4-character string such
        // as "0304" sets the tree to "03", the seed to "0" and the losses to "4", and leaves the
        // rest at their defaults.
        if (flags.Length >= 4)
        {
            cls.TreeType    = flags.Substring(0, 2);
            cls.LadderSeed  = flags.Substring(2, 1);
            cls.MaxLosses   = flags.Substring(3, 1);
        }
        if (flags.Length >= 8)
        {
            cls.QuickType   = flags.Substring(4, 1);
            cls.CSelimType  = flags.Substring(5, 1);
            cls.ClassIndex  = flags.Substring(6, 1);
            cls.LadderSort  = flags.Substring(7, 1);
        }
        // The autostart times need all 15 characters; a string of 9 to 14 characters sets only
        // AutostartType and leaves the times at "00".
        if (flags.Length >= 15)
        {
            cls.AutostartType = flags.Substring(8,  1);
            cls.AutostartSTG  = flags.Substring(9,  2);
            cls.AutostartGO   = flags.Substring(11, 2);
            cls.AutostartOUT  = flags.Substring(13, 2);
        }
        else if (flags.Length >= 9)
            cls.AutostartType = flags.Substring(8, 1);
        // else (shorter): old-format file — keeps the RaceClass defaults (autostart off).

        return cls;
    }

    /// <summary>
    /// Raised by every property setter through OnPropertyChanged, which uses the calling property's
    /// name unless a name is passed.
    /// </summary>
    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    // Dropdown option lists: TiFile value → UI label
    public static readonly (string Label, int Value)[] RaceLengthOptions =
    [
        ("1/4 Mile (1320 ft)", 1320),
        ("1000 ft",            1000),
        ("1/8 Mile (660 ft)",   660),
        ("1/16 Mile (330 ft)",  330),
        ("300 ft (sand)",        300),
    ];

    /// <summary>
    /// Values are one-digit codes; TreeTypeDisplay and TreeCode relate each one to the
    /// two-character code with the same label.
    /// </summary>
    public static readonly (string Label, string Value)[] TreeTypes =
    [
        ("PRO .400",        "0"),
        ("FULL .500",       "1"),
        ("PRO .500",        "2"),
        ("FULL .400",       "3"),
        ("Stage-to-Green",  "4"),
    ];

    public static readonly (string Label, string Value)[] LadderSeedOptions =
    [
        ("Random",       "0"),
        ("By ET",        "1"),
        ("By Qualifying","2"),
        ("By Points",    "3"),
    ];

    public static readonly (string Label, string Value)[] MaxLossesOptions =
    [
        ("Single Elimination", "0"),
        ("Best 2 of 3",       "1"),
        ("Best 3 of 5",       "2"),
        ("Double Elimination","3"),
        ("Triple Elimination","4"),
        ("Quad Elimination",  "5"),
    ];

    /// <summary>
    /// Quick values jump from "0" to "4", so the stored code is the Value string, not the position
    /// in the array.
    /// </summary>
    public static readonly (string Label, string Value)[] QuickTypeOptions =
    [
        ("None",    "0"),
        ("Quick 4", "4"),
        ("Quick 8", "5"),
        ("Quick 16","6"),
    ];

    public static readonly (string Label, string Value)[] CSelimTypeOptions =
    [
        ("Standard",        "0"),
        ("Chicago Shootout","1"),
    ];

    public static readonly (string Label, string Value)[] ClassIndexOptions =
    [
        ("Heads Up",        "0"),
        ("Bracket (Dial-In)","1"),
    ];

    public static readonly (string Label, string Value)[] LadderSortOptions =
    [
        ("By ET (Low to High)",  "0"),
        ("By ET (High to Low)",  "1"),
        ("By RT (Low to High)",  "2"),
        ("By Points",            "3"),
    ];

    /// <summary>
    /// Only "1" turns on IsAutostart and the stage/go/out text of AutostartDisplay.
    /// </summary>
    public static readonly (string Label, string Value)[] AutostartOptions =
    [
        ("Disabled", "0"),
        ("Enabled",  "1"),
    ];
}
