/*
 * Orders a field of drivers by qualifying, pairs them for each round, and ranks them from run
 * results. Seed sets the base order that both pairing and ranking fall back on. After round one,
 * PairRound regroups drivers by wins so far, keeping seed order among equal wins. Rank scores each
 * driver's runs, sorts them with Compare and marks the top two who have run as finalists, which
 * Finalists then filters.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace WelriLix.Services
{
    public static class ChicagoShootout
    {
        public const int DefaultRounds = 3;

        public record CsDriver(int Id, string Name, string CarNumber, decimal? QualRt, bool QualBreakout, bool QualNoShow, int EntryOrder);
        public record CsRunResult(int DriverId, int Round, bool Win, bool RedLight, bool Breakout, decimal? Et, decimal? DialIn, bool Bye);
        public record CsPairing(int Round, CsDriver Left, CsDriver? Right)
        {
            public bool IsBye => Right is null;
        }
        public record CsStanding(int DriverId, string Name, string CarNumber, int Wins, int RoundsRun, decimal? BestDialGap, bool Finalist, int Rank);

        /// <summary>
        /// Drivers with a qualifying breakout or no-show go after all others. Within each group a
        /// lower QualRt comes first, a missing QualRt goes last, and EntryOrder breaks any
        /// remaining ties.
        /// </summary>
        public static List<CsDriver> Seed(IEnumerable<CsDriver> drivers)
            => drivers.OrderBy(d => d.QualBreakout || d.QualNoShow ? 1 : 0)
                      .ThenBy(d => d.QualRt ?? decimal.MaxValue)
                      .ThenBy(d => d.EntryOrder)
                      .ToList();

        public static List<CsPairing> PairRound(int round, List<CsDriver> seededField, IReadOnlyList<CsRunResult> priorResults)
        {
            var order = round <= 1 ? seededField : ReorderByWins(seededField, priorResults);

            var pairings = new List<CsPairing>();
            int i = 0;
            // Adjacent drivers race each other. With five drivers, 0 meets 1, 2 meets 3, and 4 is
            // left over.
            for (; i + 1 < order.Count; i += 2)
                pairings.Add(new CsPairing(round, order[i], order[i + 1]));
            // An odd field leaves the last driver in the order with a bye, which later counts as a
            // win.
            if (i < order.Count)
                pairings.Add(new CsPairing(round, order[i], null));
            return pairings;
        }

        public static List<CsStanding> Rank(IEnumerable<CsDriver> field, IReadOnlyList<CsRunResult> results, int rounds = DefaultRounds)
        {
            var byDriver = results.GroupBy(r => r.DriverId).ToDictionary(g => g.Key, g => g.ToList());
            var seedIndex = Seed(field).Select((d, i) => (d.Id, i)).ToDictionary(x => x.Id, x => x.i);

            var scored = field.Select(d =>
            {
                var runs = byDriver.TryGetValue(d.Id, out var rs) ? rs : new List<CsRunResult>();
                // Byes count as wins, the same rule ReorderByWins uses for pairing.
                int wins = runs.Count(r => r.Win || r.Bye);
                // Only a red light or breakout in the round numbered rounds sets this tiebreaker,
                // so fouls in earlier rounds cost nothing here.
                bool lastRoundFoul = runs.Any(r => r.Round == rounds && (r.RedLight || r.Breakout));
                // A gap comes only from a win or bye with both ET and DialIn present, no breakout,
                // and an ET not under the dial-in. Sorting ascending puts the best gap first.
                var gaps = runs.Where(r => (r.Win || r.Bye) && !r.Breakout && r.Et is not null && r.DialIn is not null && r.Et >= r.DialIn)
                               .Select(r => r.Et!.Value - r.DialIn!.Value)
                               .OrderBy(g => g)
                               .ToList();
                return new Scored(d, wins, runs.Count, lastRoundFoul, gaps, seedIndex.GetValueOrDefault(d.Id, int.MaxValue));
            }).ToList();

            scored.Sort(Compare);

            var ranked = new List<CsStanding>();
            for (int i = 0; i < scored.Count; i++)
            {
                var s = scored[i];
                // A finalist needs one of the first two places and at least one recorded run, so a
                // field can yield fewer than two finalists.
                ranked.Add(new CsStanding(s.Driver.Id, s.Driver.Name, s.Driver.CarNumber, s.Wins, s.RoundsRun,
                    s.DialGaps.Count > 0 ? s.DialGaps[0] : null, i < 2 && s.RoundsRun > 0, i + 1));
            }
            return ranked;
        }

        public static List<CsStanding> Finalists(IEnumerable<CsDriver> field, IReadOnlyList<CsRunResult> results, int rounds = DefaultRounds)
            => Rank(field, results, rounds).Where(s => s.Finalist).ToList();

        private static int Compare(Scored a, Scored b)
        {
            int c = b.Wins.CompareTo(a.Wins);
            if (c != 0) return c;
            // Because false sorts before true, a driver without a last-round foul ranks ahead.
            c = a.LastRoundFoul.CompareTo(b.LastRoundFoul);
            if (c != 0) return c;
            c = CompareGaps(a.DialGaps, b.DialGaps);
            if (c != 0) return c;
            // Seed position is the final tiebreak, using the same order as Seed.
            return a.Seed.CompareTo(b.Seed);
        }

        private static int CompareGaps(List<decimal> a, List<decimal> b)
        {
            int len = Math.Min(a.Count, b.Count);
            for (int i = 0; i < len; i++)
            {
                int c = a[i].CompareTo(b[i]);
                if (c != 0) return c;
            }
            // When one list is a prefix of the other, the longer list ranks first. For example,
            // [0.01, 0.05] beats [0.01] because 1.CompareTo(2) returns -1.
            return b.Count.CompareTo(a.Count);
        }

        private static List<CsDriver> ReorderByWins(List<CsDriver> seededField, IReadOnlyList<CsRunResult> priorResults)
        {
            // A driver with no prior results gets zero wins through GetValueOrDefault.
            var wins = priorResults.GroupBy(r => r.DriverId).ToDictionary(g => g.Key, g => g.Count(r => r.Win || r.Bye));
            var seedIndex = seededField.Select((d, i) => (d.Id, i)).ToDictionary(x => x.Id, x => x.i);

            return seededField.OrderByDescending(d => wins.GetValueOrDefault(d.Id, 0))
                              .ThenBy(d => seedIndex[d.Id])
                              .ToList();
        }

        private sealed record Scored(CsDriver Driver, int Wins, int RoundsRun, bool LastRoundFoul, List<decimal> DialGaps, int Seed);
    }
}
