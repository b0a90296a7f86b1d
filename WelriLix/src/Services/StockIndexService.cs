/*
 * Looks up a class's stock index for a race length and sanctioning body by picking one column of
 * its table entry.
 */
using WelriLix.Models;

namespace WelriLix.Services;

public static class StockIndexService {
    public enum Sanction { Nhra, Landavel }

    public static Sanction ParseSanction(string? sanctioningBody) {
        // Text containing NHRA in any case gives Nhra. Null, blank or any other text gives
        // Landavel.
        return !string.IsNullOrWhiteSpace(sanctioningBody) &&
               sanctioningBody.Contains("NHRA", StringComparison.OrdinalIgnoreCase)
            ? Sanction.Nhra
            : Sanction.Landavel;
    }

    public static bool TryGetIndex(string className, int raceLengthFeet, Sanction sanction, out decimal index) {
        index = 0m;
        if (string.IsNullOrWhiteSpace(className)) return false;
        if (!StockIndexTable.TryGet(className, out StockIndexEntry entry)) return false;

        // Only 1320 and 660 feet have columns, and other lengths give 0. A 0 from the table also
        // makes the method return false.
        index = (raceLengthFeet, sanction) switch {
            (1320, Sanction.Nhra) => entry.OneQuarterNhra,
            (1320, Sanction.Landavel) => entry.OneQuarterLandavel,
            (660,  Sanction.Nhra) => entry.OneEighthNhra,
            (660,  Sanction.Landavel) => entry.OneEighthLandavel,
            _ => 0m,
        };
        return index > 0m;
    }
}
