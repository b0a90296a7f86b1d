using System.Collections.Generic;

namespace WelriLix.ViewModels
{
    /// <summary>
    /// Snapshot of the Chicago-format summary for one class. The display
    /// formatting lives on the row model, so views can bind straight to
    /// strings.
    /// </summary>
    public record ChicagoSummary(
        string ClassName,
        int Rounds,
        int CurrentRound,
        string Champion,
        IReadOnlyList<ChicagoStandingRow> Standings);

    /// <summary>
    /// One driver's row in the Chicago standings. Rank is 1-based.
    /// Finalist marks a driver in the final, and IsChampion marks the
    /// class champion.
    /// </summary>
    public class ChicagoStandingRow
    {
        public int Rank { get; set; }
        public string Name { get; set; } = string.Empty;
        public string CarNumber { get; set; } = string.Empty;
        public int Wins { get; set; }
        public int RoundsRun { get; set; }
        public decimal? BestDialGap { get; set; }
        public bool Finalist { get; set; }
        public bool IsChampion { get; set; }

        /// <summary>
        /// For example, Wins 3 and RoundsRun 4 display as "3W / 4R".
        /// </summary>
        public string WinsDisplay => $"{Wins}W / {RoundsRun}R";

        /// <summary>
        /// Dial gap as "+x.xxx", or an em-dash when there is no best gap.
        /// </summary>
        public string GapDisplay => BestDialGap is decimal g ? $"+{g:F3}" : "—";

        /// <summary>
        /// Champion takes precedence over finalist, so a row with both flags set shows only the
        /// champion marker, and a row with neither shows an empty string.
        /// </summary>
        public string Marker => IsChampion ? "★ CHAMPION" : (Finalist ? "● FINALIST" : string.Empty);

        /// <summary>Best dial gap formatted to four places, or an em-dash when none yet.</summary>
        public string BestDialGapDisplay => BestDialGap is { } g ? g.ToString("F4") : "—";

        /// <summary>True for a finalist.</summary>
        public bool IsLive => Finalist;
    }
}
