/*
 * Tracks a no-ladder elimination field: each entry's round, win/loss record and buybacks, packed
 * into a five-character status code on a tab-separated line. A history holds the matches and
 * per-round standings snapshots and round-trips through JSON.
 */
namespace WelriLix.Models;

public class NoLadderEntry
{
    public string DriverName { get; set; } = string.Empty;
    public bool IsActive { get; set; } = true;

    /// <summary>
    /// 1-based current round.
    /// </summary>
    public int Round { get; set; } = 1;

    public int Losses { get; set; }
    public int Wins { get; set; }
    public int Buybacks { get; set; }

    public string Record => $"{Wins}-{Losses}";

    public string StatusDisplay => IsActive
        ? $"Round {Round} ({Record})"
        : $"Eliminated ({Record})";

    /// <summary>
    /// Serialize to the status string:
    ///   [W|O][round, 'e' = 1][losses, 'd' = 0][wins, 'd' = 0][buybacks, 'd' = 0]
    /// </summary>
    public string ToStatusString()
    {
        char active = IsActive ? 'W' : 'O';
        // Each count is stored as an offset from a base letter. An active entry in round 2 with 1
        // loss, 1 win and no buybacks encodes as "Wfeed".
        char roundC = (char)('e' + Round - 1);   // 'e' = round 1
        char lossesC = (char)('d' + Losses);     // 'd' = 0 losses
        char winsC = (char)('d' + Wins);         // 'd' = 0 wins
        char bbC = (char)('d' + Buybacks);       // 'd' = 0 buybacks
        return $"{active}{roundC}{lossesC}{winsC}{bbC}";
    }

    /// <summary>
    /// Serialize entry as "Name\t{status}".
    /// </summary>
    public string ToDataLine() => $"{DriverName}\t{ToStatusString()}";

    /// <summary>
    /// Parse an entry: "Name\t{W|O}{round}{loss}{win}{bb}"
    /// </summary>
    public static NoLadderEntry FromDataLine(string line)
    {
        var entry = new NoLadderEntry();
        int tabIdx = line.IndexOf('\t');
        // Without a tab, the line gives an entry with an empty name and the defaults: active,
        // round 1, zero counts.
        if (tabIdx < 0) return entry;
        entry.DriverName = line[..tabIdx];
        var raw = line[(tabIdx + 1)..];
        // Each character is read only if present, so a short status keeps the defaults for the
        // rest. Any first character other than 'W' marks the entry inactive. Decoding "Wfeed"
        // gives round 2, 1 loss, 1 win and 0 buybacks.
        if (raw.Length >= 1) entry.IsActive = raw[0] == 'W';
        if (raw.Length >= 2) entry.Round = raw[1] - 'e' + 1;   // 'e' = round 1
        if (raw.Length >= 3) entry.Losses = raw[2] - 'd';     // 'd' = 0 losses
        if (raw.Length >= 4) entry.Wins = raw[3] - 'd';       // 'd' = 0 wins
        if (raw.Length >= 5) entry.Buybacks = raw[4] - 'd';   // 'd' = 0 buybacks
        return entry;
    }
}

public class NoLadderMatch
{
    public int Round { get; set; }
    public string Left { get; set; } = string.Empty;
    public string Right { get; set; } = string.Empty;
    public string Winner { get; set; } = string.Empty;
    public decimal? LeftEt { get; set; }
    public decimal? RightEt { get; set; }
    public bool IsBye => string.IsNullOrEmpty(Right);
    public bool IsDecided => !string.IsNullOrEmpty(Winner);
    /// <summary>
    /// Winner is compared to Left ignoring case. If it matches, Right is the loser, otherwise Left
    /// is. Byes and undecided matches give an empty string.
    /// </summary>
    public string Loser => IsDecided && !IsBye
        ? (string.Equals(Winner, Left, StringComparison.OrdinalIgnoreCase) ? Right : Left)
        : string.Empty;
    public string Display => IsBye ? $"{Left} — BYE" : IsDecided ? $"{Winner} def. {Loser}" : $"{Left} vs {Right} (pending)";
}

public class NoLadderStanding
{
    public string DriverName { get; set; } = string.Empty;
    public int Wins { get; set; }
    public int Losses { get; set; }
    public int Buybacks { get; set; }
    public bool Active { get; set; } = true;
    public string Record => $"{Wins}-{Losses}";
    /// <summary>
    /// Unlike NoLadderEntry, the standing shows only the record while active and appends "(out)"
    /// once out.
    /// </summary>
    public string StatusDisplay => Active ? $"{Record}" : $"{Record} (out)";
}

public class NoLadderRoundSnapshot
{
    public int Round { get; set; }
    public List<NoLadderStanding> Field { get; set; } = [];
}

public class NoLadderHistory
{
    public List<NoLadderMatch> Matches { get; set; } = [];
    public List<NoLadderRoundSnapshot> Snapshots { get; set; } = [];

    public string ToJson() => System.Text.Json.JsonSerializer.Serialize(this);

    public static NoLadderHistory FromJson(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return new NoLadderHistory();
        // Never returns null: blank text, bad JSON and a JSON null each give an empty history.
        try { return System.Text.Json.JsonSerializer.Deserialize<NoLadderHistory>(json) ?? new NoLadderHistory(); }
        catch { return new NoLadderHistory(); }
    }

    public List<int> RoundNumbers => Matches.Select(m => m.Round).Distinct().OrderBy(r => r).ToList();
}
