/*
 * Holds one driver's entry with change notifications for binding, and converts it to and from a
 * tab-separated line of fifteen columns: class, number, name, dial-in, Flag1, Active and the nine
 * custom fields. DbId, BestET and PhotoPath are not part of that line. Active packs two Y/N flags,
 * and the first of them backs IsActive. LadderBracket is a separate holder of a class name and
 * four string lists.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace WelriLix.Models;

public class Driver : INotifyPropertyChanged
{
    private string _className = string.Empty;
    private string _number = string.Empty;
    private string _name = string.Empty;
    private decimal _dialIn;
    private string _flag1 = " ";
    private string _active = "YY";
    private string _custom1 = string.Empty;
    private string _custom2 = string.Empty;
    private string _custom3 = string.Empty;
    private string _custom4 = string.Empty;
    private string _custom5 = string.Empty;
    private string _custom6 = string.Empty;
    private string _custom7 = string.Empty;
    private string _custom8 = string.Empty;
    private string _custom9 = string.Empty;
    private string _photoPath = string.Empty;

    public int DbId { get; set; }
    public string ClassName { get => _className; set { _className = value; OnPropertyChanged(); } }
    public string Number { get => _number; set { _number = value; OnPropertyChanged(); } }
    public string Name { get => _name; set { _name = value; OnPropertyChanged(); } }
    public override string ToString() => _name;
    public decimal DialIn { get => _dialIn; set { _dialIn = value; OnPropertyChanged(); } }
    public string Flag1 { get => _flag1; set { _flag1 = value; OnPropertyChanged(); } }
    /// <summary>
    /// Setting Active also raises IsActive, because that property is read from Active's first
    /// character.
    /// </summary>
    public string Active { get => _active; set { _active = value; OnPropertyChanged(); OnPropertyChanged(nameof(IsActive)); } }
    public string Custom1 { get => _custom1; set { _custom1 = value; OnPropertyChanged(); } }
    public string Custom2 { get => _custom2; set { _custom2 = value; OnPropertyChanged(); } }
    public string Custom3 { get => _custom3; set { _custom3 = value; OnPropertyChanged(); } }
    public string Custom4 { get => _custom4; set { _custom4 = value; OnPropertyChanged(); } }
    public string Custom5 { get => _custom5; set { _custom5 = value; OnPropertyChanged(); } }
    public string Custom6 { get => _custom6; set { _custom6 = value; OnPropertyChanged(); } }
    public string Custom7 { get => _custom7; set { _custom7 = value; OnPropertyChanged(); } }
    public string Custom8 { get => _custom8; set { _custom8 = value; OnPropertyChanged(); } }
    public string Custom9 { get => _custom9; set { _custom9 = value; OnPropertyChanged(); } }
    public string PhotoPath { get => _photoPath; set { _photoPath = value; OnPropertyChanged(); } }

    public decimal BestET { get; set; }

    public bool IsActive
    {
        get => Active.Length >= 1 && Active[0] == 'Y';
        // Only the first character changes. The second is kept, or becomes 'Y' if Active is
        // shorter than two characters. For example, Active "YN" set to false becomes "NN".
        set { var second = Active.Length >= 2 ? Active[1] : 'Y'; Active = value ? "Y" + second : "N" + second; }
    }

    public string ToDataLine()
    {
        const char d = '\t';
        // Fields are joined with tabs, so a value that holds a tab would shift every later column
        // when read back. Dial-in is written with three decimals, so 8.5 becomes "8.500".
        Span<string> fields = [
            ClassName, Number, Name,
            DialIn.ToString("F3"), Flag1, Active,
            Custom1, Custom2, Custom3, Custom4, Custom5,
            Custom6, Custom7, Custom8, Custom9,
        ];
        return string.Join(d, fields);
    }

    public static Driver FromDataLine(string line)
    {
        var d = new Driver();
        var f = line.Split('\t');
        // A line with fewer than six columns yields a default driver (Active "YY", Flag1 a single
        // space) rather than a partial one.
        if (f.Length < 6) return d;
        d.ClassName = f[0]; d.Number = f[1]; d.Name = f[2];
        // An unparseable dial-in leaves DialIn at 0 instead of failing.
        if (decimal.TryParse(f[3], out var dialIn)) d.DialIn = dialIn;
        // A one-character Active value gets "N" appended, so "Y" reads back as "YN".
        d.Flag1 = f[4]; d.Active = f[5].Length == 1 ? f[5] + "N" : f[5];
        // Columns 6 to 14 map in order to Custom1 through Custom9. Columns beyond 14 are ignored,
        // and missing ones keep empty strings.
        for (int i = 6; i < f.Length && i < 15; i++)
            switch (i) { case 6: d.Custom1 = f[i]; break; case 7: d.Custom2 = f[i]; break; case 8: d.Custom3 = f[i]; break; case 9: d.Custom4 = f[i]; break; case 10: d.Custom5 = f[i]; break; case 11: d.Custom6 = f[i]; break; case 12: d.Custom7 = f[i]; break; case 13: d.Custom8 = f[i]; break; case 14: d.Custom9 = f[i]; break; }
        return d;
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}

public class LadderBracket
{
    public string ClassName { get; set; } = string.Empty;
    public List<string> Pairings { get; set; } = [];
    public List<string> PairET { get; set; } = [];
    public List<string> PairPOS { get; set; } = [];
    public List<string> PairESR { get; set; } = [];
}
