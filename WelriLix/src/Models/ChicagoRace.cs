/*
 * Data shapes for a Chicago-style race: the entered field, per-round run records and the pairings,
 * all held together in ChicagoState, which round-trips through JSON.
 */
namespace WelriLix.Models;

public class ChicagoFieldDriver
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string CarNumber { get; set; } = string.Empty;
    public decimal? QualRt { get; set; }
    public bool QualBreakout { get; set; }
    public bool QualNoShow { get; set; }
    public int EntryOrder { get; set; }
}

public class ChicagoRunRecord
{
    public int DriverId { get; set; }
    public int Round { get; set; }
    public bool Win { get; set; }
    public bool RedLight { get; set; }
    public bool Breakout { get; set; }
    public decimal? Et { get; set; }
    public decimal? DialIn { get; set; }
    public bool Bye { get; set; }
}

public class ChicagoMatch
{
    public int Round { get; set; }
    public string Left { get; set; } = string.Empty;
    public string Right { get; set; } = string.Empty;
    public decimal? LeftEt { get; set; }
    public decimal? RightEt { get; set; }
    public string Winner { get; set; } = string.Empty;
    public bool IsBye => string.IsNullOrEmpty(Right);
    public bool IsDecided => !string.IsNullOrEmpty(Winner);
    /// <summary>
    /// Winner is compared to Left without regard to case. On a match Right is the loser, and any
    /// other Winner, even one matching neither side, makes Left the loser. Byes and undecided
    /// matches give an empty string.
    /// </summary>
    public string Loser => IsDecided && !IsBye
        ? (string.Equals(Winner, Left, StringComparison.OrdinalIgnoreCase) ? Right : Left)
        : string.Empty;
    public string Display => IsBye ? $"{Left} — BYE" : IsDecided ? $"{Winner} def. {Loser}" : $"{Left} vs {Right} (pending)";
}

public class ChicagoState
{
    public int Rounds { get; set; } = 3;
    public List<ChicagoFieldDriver> Field { get; set; } = [];
    public List<ChicagoRunRecord> Results { get; set; } = [];
    public List<ChicagoMatch> Matches { get; set; } = [];

    public string ToJson() => System.Text.Json.JsonSerializer.Serialize(this);
    public static ChicagoState FromJson(string json)
    {
        // Never returns null: blank text, bad JSON and a JSON null each give a fresh state with
        // Rounds = 3 and empty lists.
        if (string.IsNullOrWhiteSpace(json)) return new ChicagoState();
        try { return System.Text.Json.JsonSerializer.Deserialize<ChicagoState>(json) ?? new ChicagoState(); }
        catch { return new ChicagoState(); }
    }

    /// <summary>
    /// Lists the distinct rounds that appear in Matches, in ascending order. A round with no match
    /// is absent.
    /// </summary>
    public List<int> RoundNumbers => Matches.Select(m => m.Round).Distinct().OrderBy(r => r).ToList();
}
