/*
 * Turns stored event, driver, class, run, bracket and configuration data into printable WPF
 * FlowDocuments, with one private builder per report key. Generate sends a ReportRequest to a
 * builder by its Key. Each builder queries IDataService, filters and orders rows in memory, then
 * builds the page with shared helpers that add the branded header, paragraphs and star-width
 * tables. Most builders need an active event, and some also need a class or car number; when one
 * is missing they return a header-plus-message page instead of throwing. Bracket reports decode
 * saved JSON snapshots and work out the rounds from the bracket size, while No-Ladder pairings
 * come from a history kept in configuration under a key built from the class's file name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using WelriLix.Branding;
using WelriLix.Data;
using WelriLix.Helpers;
using WelriLix.Models;
using WelriLix.ViewModels;

namespace WelriLix.Services
{
    // Builds a styled WPF FlowDocument for each on-demand report. Reports are READ-ONLY views over the
    // current data.
    public class ReportService
    {
        /// <summary>
        /// The only data source. Every builder, and AddHeader too, queries it on each call, so a
        /// report shows the data as it stands when it is generated.
        /// </summary>
        private readonly IDataService _db;

        /// <summary>Class name → its no-ladder file, as the No-Ladder screen resolves it (fileXref.dat first).</summary>
        private readonly Func<string, string> _elimFile;

        /// <summary>
        /// Both dependencies are stored as given. _elimFile is called only by
        /// CurrentNoLadderPairings, and only when the class id resolves to a class.
        /// </summary>
        public ReportService(IDataService db, Func<string, string> elimFile) { _db = db; _elimFile = elimFile; }

        /// <summary>
        /// Report keys, matched case-sensitively by Generate. KeyPractice and KeyQualifying are
        /// also used as the mode strings passed to GetResults, and KeyFinal also serves as the last
        /// round's display name in RoundNames.
        /// </summary>
        public const string KeyRegistration = "Registration";
        public const string KeyCheckIn = "CheckIn";
        public const string KeyBracket = "Bracket";
        public const string KeyPairings = "Pairings";
        public const string KeyRunHistory = "RunHistory";
        public const string KeyStandings = "Standings";
        public const string KeySeasonStandings = "SeasonStandings";
        public const string KeyPractice = "Practice";
        public const string KeyQualifying = "Qualifying";
        public const string KeyFinal = "Final";
        public const string KeyDriverList = "DriverList";
        public const string KeyClassList = "ClassList";
        public const string KeySystemConfig = "SystemConfig";
        public const string KeyAuditLog = "AuditLog";

        /// <summary>
        /// Short aliases so that each table's alignment array lines up with its header array, one
        /// entry per column.
        /// </summary>
        private const TextAlignment L = TextAlignment.Left;
        private const TextAlignment R = TextAlignment.Right;
        private const TextAlignment C = TextAlignment.Center;

        /// <summary>
        /// The entry point: picks a builder from the request key and always returns a document. An
        /// unknown key gives a header page saying the report is unknown instead of an exception.
        /// Practice and Qualifying share one builder and differ only in mode and title. The driver,
        /// class, configuration and audit reports ignore the request.
        /// </summary>
        public FlowDocument Generate(ReportRequest req)
        {
            return req.Key switch
            {
                KeyRegistration => Registration(req),
                KeyCheckIn => CheckIn(req),
                KeyBracket => Bracket(req),
                KeyPairings => Pairings(req),
                KeyRunHistory => RunHistory(req),
                KeyStandings => Standings(req),
                KeySeasonStandings => SeasonStandings(req),
                KeyPractice => ResultsByMode(req, KeyPractice, "Practice Results"),
                KeyQualifying => ResultsByMode(req, KeyQualifying, "Qualifying Results"),
                KeyFinal => FinalResults(req),
                KeyDriverList => DriverList(),
                KeyClassList => ClassList(),
                KeySystemConfig => SystemConfig(),
                KeyAuditLog => AuditLog(),
                _ => Empty("Report", "Unknown report '" + req.Key + "'")
            };
        }

        // ---------------------------------------------------------------- report builders
        private FlowDocument Registration(ReportRequest req)
        {
            // Without an active event the page holds only the standard header and a message.
            var ev = _db.GetActiveEvent();
            if (ev == null) return Empty("Registration List", "No active event.");
            var rows = _db.GetRegistrations(ev.Id);
            // A null ClassId means all classes. This filter uses the numeric id, while the
            // subtitle is built from ClassName, so the caller must keep the two describing the
            // same class.
            if (req.ClassId is int cid) rows = rows.Where(r => r.ClassId == cid).ToList();
            // Orders case-insensitively by class name, then by driver name. A missing class or
            // driver gives a null key, which StringComparer.OrdinalIgnoreCase ranks below any
            // name, so those rows print first.
            rows = rows.OrderBy(r => r.Class?.Name, StringComparer.OrdinalIgnoreCase)
                       .ThenBy(r => r.Driver?.Name, StringComparer.OrdinalIgnoreCase).ToList();

            var doc = NewDoc();
            AddHeader(doc, "Registration List", ClassSubtitle(req));
            if (rows.Count == 0) { AddNoData(doc); return doc; }
            // Each row array must follow the header order. Widths are star proportions, so Driver
            // gets 2.2 of the 7.8 total, about 28% of the usable width.
            AddTable(doc,
                new[] { "Car #", "Driver", "Class", "Dial-In", "Checked In", "Qual Override" },
                rows.Select(r => new[]
                {
                    r.Driver?.Number ?? "", r.Driver?.Name ?? "", r.Class?.Name ?? "",
                    F3(r.DialIn), r.IsCheckedIn ? "Yes" : "No", r.QualifyingRankOverride?.ToString() ?? ""
                }),
                new[] { 0.8, 2.2, 1.6, 1.0, 1.0, 1.2 },
                new[] { L, L, L, R, C, C });
            AddCount(doc, rows.Count, "registration");
            return doc;
        }

        private FlowDocument CheckIn(ReportRequest req)
        {
            var ev = _db.GetActiveEvent();
            if (ev == null) return Empty("Check-In Sheet", "No active event.");
            var rows = _db.GetRegistrations(ev.Id);
            if (req.ClassId is int cid) rows = rows.Where(r => r.ClassId == cid).ToList();
            var doc = NewDoc();
            AddHeader(doc, "Check-In Sheet", ClassSubtitle(req));
            if (rows.Count == 0) { AddNoData(doc); return doc; }

            // The totals cover every registration left after the class filter. For example, 7 of
            // 10 prints "7 of 10 checked in • 3 not yet in".
            int checkedIn = rows.Count(r => r.IsCheckedIn);
            AddPara(doc, $"{checkedIn} of {rows.Count} checked in  •  {rows.Count - checkedIn} not yet in",
                    11, FontWeights.Normal, Brushes.DimGray, bottom: 4);

            // Prints one heading and one table per class name, with classes in case-insensitive
            // order. Registrations with no class are grouped under "(no class)".
            foreach (var g in rows.GroupBy(r => r.Class?.Name ?? "(no class)")
                                   .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase))
            {
                int grpIn = g.Count(r => r.IsCheckedIn);
                AddPara(doc, $"{g.Key}   ({grpIn}/{g.Count()} in)", 13, FontWeights.Bold, Brushes.Black, top: 8, bottom: 2);
                // Within a class, rows follow CarSort order, with ties broken by driver name. The
                // last column shows a check mark or an empty box so the printed sheet can be
                // ticked by hand.
                AddTable(doc,
                    new[] { "Car #", "Driver", "Dial-In", "Checked In" },
                    g.OrderBy(r => CarSort(r.Driver?.Number)).ThenBy(r => r.Driver?.Name, StringComparer.OrdinalIgnoreCase)
                     .Select(r => new[] { r.Driver?.Number ?? "", r.Driver?.Name ?? "", F3(r.DialIn), r.IsCheckedIn ? "✓" : "☐" }),
                    new[] { 1.0, 2.6, 1.0, 1.0 },
                    new[] { L, L, R, C });
            }
            return doc;
        }

        // Car numbers sort numerically when they parse, else lexically — so "10" never lands between "1" and "2".
        private static (int num, string str) CarSort(string number)
        {
            // Trimming lets " 7" parse as 7. A null number becomes the empty string, which does
            // not parse and so falls into the non-numeric group.
            string s = number?.Trim() ?? "";
            // Tuples compare num first: "2" → (2,"2") comes before "10" → (10,"10"). A value such
            // as "A7" → (int.MaxValue,"A7") goes after every numeric car, and such values order
            // among themselves by their text.
            return int.TryParse(s, out int n) ? (n, s) : (int.MaxValue, s);
        }

        private FlowDocument Bracket(ReportRequest req)
        {
            var ev = _db.GetActiveEvent();
            // These early exits use the key "Bracket" as the page title. A class id is required
            // because saved brackets are fetched per event and class.
            if (ev == null) return Empty(KeyBracket, "No active event.");
            if (req.ClassId is not int cid) return Empty(KeyBracket, "Select a class for the bracket report.");
            var brackets = _db.GetSavedLadderBrackets(ev.Id, cid);
            var doc = NewDoc();
            AddHeader(doc, "Bracket — " + req.ClassName, null);
            if (brackets.Count == 0)
            {
                AddPara(doc, "No saved bracket for this class.", 11, FontWeights.Normal, Brushes.DimGray);
                return doc;
            }
            // The name-to-number lookup is built once and shared by every bracket, so slot labels
            // can carry car numbers.
            var numByName = NameToNumber();
            foreach (var br in brackets)
            {
                // When FromJson returns null or a snapshot with no slots, the bracket gets a
                // single "(empty bracket)" line and the loop moves on to the next saved bracket.
                var snap = BracketSnapshot.FromJson(br.StateJson);
                if (snap == null || snap.Slots.Count == 0)
                {
                    AddPara(doc, br.Name + ": (empty bracket)", 11, FontWeights.Normal, Brushes.DimGray);
                    continue;
                }
                RenderBracket(doc, br.Name, snap, numByName);
            }
            return doc;
        }

        // Render one bracket tree round-by-round as pairing lines (position 0 hosts position 1, 2 vs 3, …).
        private void RenderBracket(FlowDocument doc, string name, BracketSnapshot snap, IReadOnlyDictionary<string, string> numberByName)
        {
            if (!string.IsNullOrWhiteSpace(name))
                AddPara(doc, name, 13, FontWeights.Bold, Brushes.Black, top: 6);
            // Rounds = log2(Size) + 1, counting the single-slot winner round. Size 8 gives 3 + 1 =
            // 4 rounds holding 8, 4, 2 and 1 slots, named First Round, Quarters, Semis and Final
            // by RoundNames. The cast truncates, so Size 6 gives 2 + 1 = 3. A Size of 0 or less
            // renders no rounds.
            int numRounds = snap.Size > 0 ? (int)Math.Log2(snap.Size) + 1 : 0;
            var names = RoundNames(numRounds);
            for (int r = 0; r < numRounds; r++)
            {
                // Slots are collected per round and ordered by position so that neighbouring
                // entries form matches. Rounds with no stored slots are skipped without a heading.
                var slots = snap.Slots.Where(s => s.Round == r).OrderBy(s => s.PositionInRound).ToList();
                if (slots.Count == 0) continue;
                // Rounds beyond the name table fall back to a 1-based "Round n". Every round
                // heading uses the gold brush also used by section titles.
                AddPara(doc, r < names.Length ? names[r] : $"Round {r + 1}", 12, FontWeights.Bold,
                        (Brush)new BrushConverter().ConvertFrom("#B58900")!, top: 8, bottom: 2);
                // A round holding exactly one slot is printed as the winner line rather than as a
                // pairing.
                if (slots.Count == 1)
                {
                    AddPara(doc, "Winner: " + SlotLabel(slots[0], numberByName), 11, FontWeights.Bold, Brushes.Black, left: 16);
                    continue;
                }
                // Each round-r match fills two adjacent slots, shown as one "a vs b" line (scoring order).
                for (int i = 0; i < slots.Count; i += 2)
                {
                    // The 16-unit left indent nests each match line under its round heading.
                    var p = new Paragraph { Margin = new Thickness(16, 1, 0, 1), FontSize = 11 };
                    AppendSlot(p, slots[i], numberByName);
                    p.Inlines.Add(new Run("   vs   ") { Foreground = Brushes.DimGray });
                    if (i + 1 < slots.Count) AppendSlot(p, slots[i + 1], numberByName);
                    doc.Blocks.Add(p);
                }
            }
        }

        /// <summary>
        /// Styling order: a winner is bold green with a trailing check mark, even if also flagged
        /// eliminated or bye. Otherwise an eliminated slot is gray, and a bye is italic slate gray.
        /// </summary>
        private static void AppendSlot(Paragraph p, BracketSlotSnapshot s, IReadOnlyDictionary<string, string> numberByName)
        {
            var run = new Run(SlotLabel(s, numberByName));
            if (s.IsWinner) { run.FontWeight = FontWeights.Bold; run.Foreground = (Brush)new BrushConverter().ConvertFrom("#2d6a4f")!; }
            else if (s.IsEliminated) run.Foreground = Brushes.Gray;
            else if (s.IsBye) { run.Foreground = Brushes.SlateGray; run.FontStyle = FontStyles.Italic; }
            p.Inlines.Add(run);
            if (s.IsWinner) p.Inlines.Add(new Run("  ✓") { Foreground = (Brush)new BrushConverter().ConvertFrom("#2d6a4f")! });
        }

        /// <summary>
        /// A bye prints "BYE" and an empty slot "---". Otherwise the car number from the
        /// case-insensitive lookup is prefixed, so number 12 gives "#12 " plus the name. A driver
        /// missing from the roster, or with a blank number, prints the name alone.
        /// </summary>
        private static string SlotLabel(BracketSlotSnapshot s, IReadOnlyDictionary<string, string> numberByName)
        {
            if (s.IsBye) return "BYE";
            if (string.IsNullOrEmpty(s.DriverName)) return "---";
            string num = numberByName.TryGetValue(s.DriverName, out var n) ? n : "";
            return string.IsNullOrEmpty(num) ? s.DriverName : "#" + num + " " + s.DriverName;
        }

        private FlowDocument Pairings(ReportRequest req)
        {
            // Needs an active event and a class. Ready pairs from each saved ladder bracket of the
            // class print first, then pairs from the class's No-Ladder history, each under its own
            // heading.
            var ev = _db.GetActiveEvent();
            if (ev == null) return Empty("Round Pairings", "No active event.");
            if (req.ClassId is not int cid) return Empty("Round Pairings", "Select a class for the pairing sheet.");
            var numByName = NameToNumber();
            // Dial-ins are keyed by driver name because both pairing sources identify drivers only
            // by name.
            var dialByName = DialInByName(ev.Id);
            var doc = NewDoc();
            AddHeader(doc, "Round Pairings — " + req.ClassName, null);

            // Records whether any table printed, so the closing hint appears only when both
            // sources gave nothing.
            bool any = false;
            foreach (var br in _db.GetSavedLadderBrackets(ev.Id, cid))
            {
                var snap = BracketSnapshot.FromJson(br.StateJson);
                // Snapshots that fail to decode or have no slots add nothing; brackets with no
                // ready pair are skipped just after.
                if (snap == null || snap.Slots.Count == 0) continue;
                var (round, pairs) = CurrentLadderPairings(snap);
                if (pairs.Count == 0) continue;
                AddPara(doc, br.Name + " — " + round, 13, FontWeights.Bold, Brushes.Black, top: 8, bottom: 2);
                AddPairingTable(doc, pairs, numByName, dialByName);
                any = true;
            }

            var (nlRound, nlPairs) = CurrentNoLadderPairings(cid);
            if (nlPairs.Count > 0)
            {
                AddPara(doc, "No-Ladder — " + nlRound, 13, FontWeights.Bold, Brushes.Black, top: 8, bottom: 2);
                AddPairingTable(doc, nlPairs, numByName, dialByName);
                any = true;
            }

            if (!any)
                AddPara(doc, "No pairings ready to run — seed/load a bracket or a No-Ladder round first.",
                        11, FontWeights.Normal, Brushes.DimGray);
            return doc;
        }

        private void AddPairingTable(FlowDocument doc, List<(string Left, string Right)> pairs,
            IReadOnlyDictionary<string, string> numberByName, IReadOnlyDictionary<string, string> dialByName)
        {
            // The first column is the 1-based match order. Car numbers and dials are looked up by
            // name and stay blank when the name is not in the lookups.
            AddTable(doc,
                new[] { "#", "Left #", "Left Driver", "Dial", "Right #", "Right Driver", "Dial" },
                pairs.Select((p, i) => new[]
                {
                    (i + 1).ToString(), numberByName.GetValueOrDefault(p.Left, ""), p.Left, dialByName.GetValueOrDefault(p.Left, ""),
                    numberByName.GetValueOrDefault(p.Right, ""), p.Right, dialByName.GetValueOrDefault(p.Right, "")
                }),
                new[] { 0.5, 0.8, 2.2, 1.0, 0.8, 2.2, 1.0 },
                new[] { C, L, L, R, L, L, R });
        }

        // The first round with playable (two actual drivers) unadvanced pairs, and those pairs in seed order.
        private static (string round, List<(string Left, string Right)> pairs) CurrentLadderPairings(BracketSnapshot snap)
        {
            var pairs = new List<(string Left, string Right)>();
            // A Size of 0 or less gives no structure to walk, so it returns an empty round name
            // and no pairs.
            if (snap.Size <= 0) return ("", pairs);
            // Slots are indexed by (round, position). If a key appears twice, the later slot in
            // list order wins.
            var byKey = new Dictionary<(int, int), BracketSlotSnapshot>();
            foreach (var s in snap.Slots) byKey[(s.Round, s.PositionInRound)] = s;
            int numRounds = (int)Math.Log2(snap.Size) + 1;
            var names = RoundNames(numRounds);
            // The last round is left out because its single winner slot has no opponent.
            for (int round = 0; round < numRounds - 1; round++)
            {
                // The slot count halves each round: Size 8 gives 8, 4 and 2 slots for rounds 0, 1
                // and 2.
                int slotCount = snap.Size >> round;
                // For round 0 of a size-8 bracket this checks pairs (0,1), (2,3), (4,5) and (6,7).
                for (int pos = 0; pos + 1 < slotCount; pos += 2)
                {
                    byKey.TryGetValue((round, pos), out var a);
                    byKey.TryGetValue((round, pos + 1), out var b);
                    // The winner of pair (pos, pos+1) goes to position pos/2 of the next round, so
                    // pair (4,5) feeds round 1 position 2. A named driver there means the match
                    // has already been run.
                    byKey.TryGetValue((round + 1, pos / 2), out var adv);
                    if (!apt(a) || !apt(b)) continue;                                // needs two actual drivers
                    if (adv != null && !string.IsNullOrEmpty(adv.DriverName)) continue; // already decided
                    pairs.Add((a!.DriverName, b!.DriverName));
                }
                // Only the earliest round with at least one ready pair is returned. Ready pairs in
                // later rounds are not listed until that round has none left.
                if (pairs.Count > 0) return (round < names.Length ? names[round] : $"Round {round + 1}", pairs);
            }
            // Returns an empty round name and an empty list when no round has a ready pair.
            return ("", pairs);
        }

        // No-Ladder: pair the undecided matches of the latest round with a real (non-bye) opponent.
        private (string round, List<(string Left, string Right)> pairs) CurrentNoLadderPairings(int classId)
        {
            var pairs = new List<(string, string)>();
            // The history file name comes from _elimFile when the class exists; otherwise it is
            // built from the id, so class 5 gives "nl_5F.dat".
            var file = _db.GetClass(classId) is { } cls ? _elimFile(cls.Name) : $"nl_{classId}F.dat";
            // The history JSON is kept in configuration under "noladder.hist." plus that file
            // name. A missing entry is read as the empty default and passed to FromJson.
            var history = NoLadderHistory.FromJson(_db.GetConfig("noladder.hist." + file, ""));
            // Only matches that are neither decided nor byes can be paired.
            var open = history.Matches.Where(m => !m.IsDecided && !m.IsBye).ToList();
            if (open.Count == 0) return ("", pairs);
            // Only the highest round among open matches is listed. Open matches in rounds 2 and 3
            // give just round 3's pairs, labelled "Round 3".
            int round = open.Max(m => m.Round);
            foreach (var m in open.Where(m => m.Round == round))
                pairs.Add((m.Left, m.Right));
            return ("Round " + round, pairs);
        }

        // Dial-in per driver name from the registration roster, falling back to the driver's base dial.
        private Dictionary<string, string> DialInByName(int eventId)
        {
            // Keys ignore case, matching the name lookups used by the pairing table.
            var dial = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Registration dial-ins for the event take priority. A later registration with the
            // same driver name overwrites an earlier one.
            foreach (var r in _db.GetRegistrations(eventId))
                if (!string.IsNullOrWhiteSpace(r.Driver?.Name)) dial[r.Driver!.Name] = F3(r.DialIn);
            // Drivers without a registration get their base dial. It never replaces a value
            // already taken from a registration.
            foreach (var d in _db.GetDrivers())
                if (!string.IsNullOrWhiteSpace(d.Name) && !dial.ContainsKey(d.Name)) dial[d.Name] = F3(d.DialIn);
            return dial;
        }

        private FlowDocument RunHistory(ReportRequest req)
        {
            var ev = _db.GetActiveEvent();
            if (ev == null) return Empty("Run History", "No active event.");
            // A car number is required; a blank one returns a page asking for it.
            if (string.IsNullOrWhiteSpace(req.CarNumber))
                return Empty("Run History by Car #", "Enter a car number.");
            // A blank mode or "All Modes" becomes null before it is passed as the mode argument.
            string mode = NormalizeMode(req.Mode);
            var pairs = _db.GetRunHistory(ev.Id, null, null, mode, req.ClassId, null);
            string car = req.CarNumber.Trim();
            // Each history entry is a pair of runs. Both sides are flattened, nulls are dropped,
            // only runs whose trimmed car number matches case-insensitively are kept, and the rows
            // are ordered newest first.
            var rows = pairs.SelectMany(p => new[] { p.Item1, p.Item2 })
                .Where(r => r != null && string.Equals(r.CarNumber?.Trim(), car, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(r => r.Timestamp).ToList();

            var doc = NewDoc();
            AddHeader(doc, "Run History — Car #" + car, ClassSubtitle(req));
            if (rows.Count == 0) { AddNoData(doc); return doc; }
            // Disqualified runs stay in the list, with "(DQ)" added after their mode.
            AddTable(doc,
                new[] { "Date / Time", "Mode", "Rnd", "Lane", "ET", "MPH", "RT", "Dial-In", "W/L", "Margin" },
                rows.Select(r => new[]
                {
                    r.Timestamp.ToString("MM/dd/yy hh:mm tt"),
                    r.Mode + (r.IsDisqualified ? " (DQ)" : ""),
                    r.RoundNumber?.ToString() ?? "", r.Lane, F3(r.ET), F2(r.Speed), F3(r.RT), F3(r.DialIn), r.WinLoss ?? "", r.Margin ?? ""
                }),
                new[] { 1.8, 1.3, 0.6, 0.8, 1.0, 1.0, 0.9, 1.0, 0.7, 1.2 },
                new[] { L, L, C, L, R, R, R, R, C, L });
            AddCount(doc, rows.Count, "run");
            return doc;
        }

        private FlowDocument Standings(ReportRequest req)
        {
            var ev = _db.GetActiveEvent();
            if (ev == null) return Empty(KeyStandings, "No active event.");
            // Any mode other than Qualifying (compared case-insensitively), including a blank one,
            // produces Practice standings.
            string mode = string.Equals(req.Mode, KeyQualifying, StringComparison.OrdinalIgnoreCase)
                ? KeyQualifying : KeyPractice;
            // Disqualified runs are left out before ranking.
            var raw = _db.GetResults(ev.Id, mode, req.ClassId, includeDisqualified: false);
            // The sort key defaults to "ET" when blank. The header subtitle repeats the same
            // default so the printed sort matches the applied one.
            var rows = StandingsRanking.ApplySort(raw.Select(StandingsRow.From).ToList(),
                string.IsNullOrWhiteSpace(req.Sort) ? "ET" : req.Sort).ToList();

            // Comp-bracket positions: ranked per class/bracket group, independent of the sort order.
            var positions = StandingsRanking.ComputeDriverPositions(rows, _db,
                string.IsNullOrWhiteSpace(req.ClassName) ? "All Classes" : req.ClassName);
            var doc = NewDoc();
            AddHeader(doc, mode + " Standings", ClassSubtitle(req) + "    Sort: " + (string.IsNullOrWhiteSpace(req.Sort) ? "ET" : req.Sort));
            if (rows.Count == 0) { AddNoData(doc); return doc; }
            // Pos is looked up by driver name, so a row whose driver is not in the positions map
            // shows a blank, and several runs by one driver show the same Pos.
            AddTable(doc,
                new[] { "Pos", "Car #", "Driver", "Class", "ET", "MPH", "RT", "Dial-In" },
                rows.Select(r => new[]
                {
                    positions.TryGetValue(r.DriverName, out int pos) ? pos.ToString() : "",
                    r.Number, r.DriverName, r.ClassName, r.ET, r.Speed, r.RT, r.DialIn
                }),
                new[] { 0.6, 0.8, 2.2, 1.6, 1.0, 1.0, 0.9, 1.0 },
                new[] { C, L, L, L, R, R, R, R });
            AddCount(doc, rows.Count, "run");
            return doc;
        }

        private FlowDocument SeasonStandings(ReportRequest req)
        {
            // Does not need an active event. Points are computed across events by PointsService
            // from the same data service.
            var svc = new PointsService(_db);
            var rows = svc.ComputeSeasonStandings();
            // A blank class or "All Classes" keeps every row. Otherwise rows are filtered by class
            // name, ignoring case.
            if (!string.IsNullOrWhiteSpace(req.ClassName) && req.ClassName != "All Classes")
                rows = rows.Where(r => string.Equals(r.ClassName, req.ClassName, StringComparison.OrdinalIgnoreCase)).ToList();

            var doc = NewDoc();
            AddHeader(doc, "Season Points Standings", ClassSubtitle(req));
            if (rows.Count == 0)
            {
                AddPara(doc, "No championship points yet — points come from accepted eliminations runs across events.", 11, FontWeights.Normal, Brushes.DimGray);
                return doc;
            }
            // GroupBy keeps groups in order of first appearance and keeps rows in their original
            // order within each group. Pos, the 1-based index within the group, therefore follows
            // the order ComputeSeasonStandings returns.
            foreach (var grp in rows.GroupBy(r => r.ClassName))
            {
                AddPara(doc, string.IsNullOrWhiteSpace(grp.Key) ? "(no class)" : grp.Key, 13, FontWeights.Bold, Brushes.Black, top: 8, bottom: 2);
                AddTable(doc,
                    new[] { "Pos", "Car #", "Driver", "Events", "Round Wins", "Points" },
                    grp.Select((r, i) => new[] { (i + 1).ToString(), r.CarNumber, r.DriverName, r.Events.ToString(), r.RoundWins.ToString(), r.Points.ToString() }),
                    new[] { 0.6, 0.9, 2.4, 0.9, 1.1, 0.9 },
                    new[] { C, L, L, C, C, R });
            }
            return doc;
        }

        private FlowDocument ResultsByMode(ReportRequest req, string mode, string title)
        {
            var ev = _db.GetActiveEvent();
            if (ev == null) return Empty(title, "No active event.");
            // Disqualified runs are excluded, and the table is always ordered by ET, ignoring any
            // sort in the request.
            var rows = _db.GetResults(ev.Id, mode, req.ClassId, includeDisqualified: false)
                          .Select(StandingsRow.From).ToList();
            var sorted = StandingsRanking.ApplySort(rows, "ET").ToList();
            var doc = NewDoc();
            AddHeader(doc, title, ClassSubtitle(req));
            if (sorted.Count == 0) { AddNoData(doc); return doc; }
            AddTable(doc,
                new[] { "Car #", "Driver", "Lane", "ET", "MPH", "RT", "Dial-In", "60ft", "330ft", "660ft", "Red", "B/O" },
                sorted.Select(r => new[] { r.Number, r.DriverName, r.Lane, r.ET, r.Speed, r.RT, r.DialIn, r.Ft60, r.Ft330, r.Ft660, r.RedLight, r.Breakout }),
                new[] { 0.8, 2.0, 1.1, 1.0, 1.0, 0.9, 1.0, 0.9, 0.9, 0.9, 0.6, 0.6 },
                new[] { L, L, L, R, R, R, R, R, R, R, C, C });
            AddCount(doc, sorted.Count, "run");
            return doc;
        }

        private FlowDocument FinalResults(ReportRequest req)
        {
            var ev = _db.GetActiveEvent();
            if (ev == null) return Empty("Final Results", "No active event.");
            // Uses the "Eliminations" mode and keeps disqualified runs, marking them "(DQ)" after
            // the driver name. A null round sorts as 0, ahead of round 1, and runs within a round
            // go in time order.
            var rows = _db.GetResults(ev.Id, "Eliminations", req.ClassId, includeDisqualified: true)
                          .OrderBy(r => r.RoundNumber ?? 0).ThenBy(r => r.Timestamp).ToList();
            var doc = NewDoc();
            AddHeader(doc, "Final / Eliminations Results", ClassSubtitle(req));
            if (rows.Count == 0) { AddNoData(doc); return doc; }
            AddTable(doc,
                new[] { "Rnd", "Car #", "Driver", "Class", "Lane", "ET", "MPH", "RT", "Dial-In", "W/L", "Margin" },
                rows.Select(r => new[]
                {
                    r.RoundNumber?.ToString() ?? "", r.CarNumber ?? "", r.DriverName + (r.IsDisqualified ? " (DQ)" : ""), r.ClassName,
                    r.Lane, F3(r.ET), F2(r.Speed), F3(r.RT), F3(r.DialIn), r.WinLoss ?? "", r.Margin ?? ""
                }),
                new[] { 0.6, 0.8, 2.0, 1.4, 0.9, 1.0, 1.0, 0.9, 1.0, 0.7, 1.2 },
                new[] { C, L, L, L, L, R, R, R, R, C, L });
            AddCount(doc, rows.Count, "run");
            return doc;
        }

        private FlowDocument DriverList()
        {
            var cfg = _db.LoadConfiguration();
            var drivers = _db.GetDrivers()
                .OrderBy(d => d.Class?.Name, StringComparer.OrdinalIgnoreCase)
                .ThenBy(d => d.Name, StringComparer.OrdinalIgnoreCase).ToList();
            // The Custom1 and Custom2 column headers come from the first two RegNotes entries.
            // Each falls back to City or State when the array is null, too short, or holds a blank
            // there.
            string cityLabel = Label(cfg.RegNotes, 0, "City"), stateLabel = Label(cfg.RegNotes, 1, "State");

            var doc = NewDoc();
            AddHeader(doc, "Driver List", null);
            if (drivers.Count == 0) { AddNoData(doc); return doc; }
            // Values that may be null go in as they are, because Cell turns null text into an
            // empty cell.
            AddTable(doc,
                new[] { "Car #", "Driver", "Class", "Dial-In", cityLabel, stateLabel, "Phone", "Active" },
                drivers.Select(d => new[] { d.Number, d.Name, d.Class?.Name ?? "", F3(d.DialIn), d.Custom1, d.Custom2, d.Phone ?? "", d.IsActive ? "Yes" : "No" }),
                new[] { 0.8, 2.0, 1.4, 1.0, 1.3, 1.0, 1.3, 0.7 },
                new[] { L, L, L, R, L, L, L, C });
            AddCount(doc, drivers.Count, "driver");
            return doc;
        }

        private FlowDocument ClassList()
        {
            // Classes are listed by name, ignoring case. Numeric limits use three decimals, and
            // the race length goes through DistanceLabel.
            var classes = _db.GetClasses().OrderBy(c => c.Name, StringComparer.OrdinalIgnoreCase).ToList();
            var doc = NewDoc();
            AddHeader(doc, "Class List", null);
            if (classes.Count == 0) { AddNoData(doc); return doc; }
            AddTable(doc,
                new[] { "Class", "Min ET", "Max ET", "Distance", "Tree", "Ladder Seed", "Max Losses", "Ladder Sort" },
                classes.Select(c => new[] { c.Name, F3(c.MinET), F3(c.MaxET), DistanceLabel(c.RaceLength), c.TreeType, c.LadderSeed, c.MaxLosses, c.LadderSort }),
                new[] { 2.0, 1.0, 1.0, 1.2, 1.4, 1.4, 1.1, 1.4 },
                new[] { L, R, R, L, L, L, L, L });
            AddCount(doc, classes.Count, "class");
            return doc;
        }

        private FlowDocument SystemConfig()
        {
            var cfg = _db.LoadConfiguration();
            var doc = NewDoc();
            AddHeader(doc, "System Configuration", null);
            // Each section becomes a gold heading plus a two-column Setting/Value table. A null
            // value prints as an empty cell.
            AddSection(doc, "Track", new (string, string)[]
            {
                ("Track name", cfg.TrackName), ("City", cfg.TrackCity), ("State", cfg.TrackState), ("Phone", cfg.TrackPhone),
                ("Email", cfg.TrackEmail), ("Website", cfg.TrackWebsite), ("Director", cfg.TrackDirectorName),
                ("Tech inspector", cfg.TrackTechInspectorName), ("Sanctioning body", cfg.TrackSanctioningBody),
                ("Track type", cfg.TrackType), ("Track length", cfg.TrackLength), ("Elevation (ft)", cfg.TrackElevationFt),
                ("Time zone", cfg.TrackTimeZone)
            });
            // Speed unit 1 shows KPH and anything else MPH. Trap distance 0 shows "10 ft", 2 shows
            // "132 ft", and any other value shows "66 ft".
            AddSection(doc, "Timer & Transport", new (string, string)[]
            {
                ("Timer model", cfg.TimerModel), ("Transport", cfg.TransportKind), ("Data COM port", cfg.DataCommPort),
                ("Secondary COM port", cfg.DataCommPort2), ("Ethernet host", $"{cfg.EthernetHost}:{cfg.EthernetPort}"),
                ("Ethernet host 2", $"{cfg.EthernetHost2}:{cfg.EthernetPort2}"), ("Prestage mode", cfg.PrestageMode.ToString()),
                ("Speed unit", cfg.SpeedUnit == 1 ? "KPH" : "MPH"), ("Trap distance", cfg.TrapDistance == 0 ? "10 ft" : cfg.TrapDistance == 2 ? "132 ft" : "66 ft")
            });
            AddSection(doc, "Printing", new (string, string)[]
            {
                ("Reports / documents printer", string.IsNullOrWhiteSpace(cfg.LocalPrinter) ? "(Windows default)" : cfg.LocalPrinter),
                ("Printer COM port", cfg.PrinterCommPort), ("Thermal printer", YesNo(cfg.ThermalPrinter)),
                ("Line feeds", cfg.LineFeedCount.ToString()), ("Auto-print mode", cfg.AutoPrint.ToString())
            });
            // Only 660 and 1000 have their own labels; every other race length prints as the
            // quarter-mile label.
            AddSection(doc, "Distances", new (string, string)[]
            {
                ("60 ft", YesNo(cfg.Show60)), ("330 ft", YesNo(cfg.Show330)), ("660 ft", YesNo(cfg.Show660)),
                ("1000 ft", YesNo(cfg.Show1000)), ("Track race length", cfg.TrackRaceLength == 660 ? "1/8 mile (660 ft)" : cfg.TrackRaceLength == 1000 ? "1000 ft" : "1/4 mile (1320 ft)")
            });
            AddSection(doc, "Web & Refresh", new (string, string)[]
            {
                ("Server port", cfg.ServerPort.ToString()), ("Scoreboard refresh", $"{cfg.RefreshScoreboard}s"),
                ("Announcer refresh", $"{cfg.RefreshAnnouncer}s"), ("Practice refresh", $"{cfg.RefreshPractice}s"),
                ("Qualify refresh", $"{cfg.RefreshQualify}s"), ("Ladder refresh", $"{cfg.RefreshLadderElims}s"), ("Staging refresh", $"{cfg.RefreshStaging}s")
            });
            AddSection(doc, "Scoreboard", new (string, string)[]
            {
                ("Scoreboard type", cfg.ScoreboardType), ("Hold time", $"{cfg.ScoreboardHoldTime}s"),
                ("File output", YesNo(cfg.ScoreboardOutFileEnabled)), ("Serial output", YesNo(cfg.ScoreboardOutSerialEnabled)),
                ("TCP output", YesNo(cfg.ScoreboardOutTcpEnabled)), ("HTTP webhook", YesNo(cfg.ScoreboardOutHttpEnabled)),
                ("RA Vision feed", YesNo(cfg.ScoreboardOutRaVisionEnabled))
            });
            // API keys are never printed; Secret shows only whether each one is set.
            AddSection(doc, "Results API / LANDAVEL", new (string, string)[]
            {
                ("Results API URL", cfg.ApiBaseUrl), ("API track id", cfg.ApiTrackId), ("API key", Secret(cfg.ApiKey)),
                ("LANDAVEL API URL", cfg.LandavelApiBaseUrl), ("LANDAVEL API key", Secret(cfg.LandavelApiKey))
            });
            return doc;
        }

        private FlowDocument AuditLog()
        {
            // The limit of 500 passed here matches the count stated in the subtitle.
            var entries = _db.GetAuditLog(500);
            var doc = NewDoc();
            AddHeader(doc, "Audit Log", "Most recent 500 entries");
            if (entries.Count == 0) { AddNoData(doc); return doc; }
            // The Entity column shows "Type #id" when an id exists and the type alone otherwise. A
            // blank user shows a dash.
            AddTable(doc,
                new[] { "When", "User", "Category", "Action", "Entity", "Details" },
                entries.Select(e => new[]
                {
                    e.Timestamp.ToString("MM/dd/yy hh:mm:ss tt"),
                    string.IsNullOrWhiteSpace(e.UserId) ? "—" : e.UserId,
                    e.Category, e.Action,
                    e.EntityId.HasValue ? $"{e.EntityType} #{e.EntityId}" : e.EntityType,
                    e.Details ?? string.Empty
                }),
                new[] { 1.6, 1.0, 0.9, 1.0, 1.4, 3.0 },
                new[] { L, L, L, L, L, L });
            // Pluralises by hand: "1 entry." versus "3 entries."
            AddPara(doc, $"{entries.Count} entr{(entries.Count == 1 ? "y" : "ies")}.", 9, FontWeights.Normal, Brushes.DimGray, top: 6);
            return doc;
        }

        // ---------------------------------------------------------------- FlowDocument helpers
        private static FlowDocument NewDoc() => new FlowDocument
        {
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = 11,
            PagePadding = new Thickness(40),
            ColumnWidth = double.PositiveInfinity  // single column
        };

        private void AddHeader(FlowDocument doc, string title, string? subtitle)
        {
            // Configuration and the active event are read afresh for every header, so each page
            // reflects current settings.
            var cfg = _db.LoadConfiguration();
            var ev = _db.GetActiveEvent();

            // Logo at the far left of the top line (above the title), falling back to the built-in black logo.
            TryAddLogo(doc, cfg.LogoImageFile);
            // The organisation line uses the first non-blank of the track name, Heading1, then the
            // brand company name, and becomes empty text if all are blank.
            string org = FirstNonEmpty(cfg.TrackName, cfg.Heading1, BrandInfo.CompanyName);
            AddPara(doc, org, 18, FontWeights.Bold, Brushes.Black);
            // City and state are joined with ", " and blanks are skipped, so a state alone prints
            // by itself and nothing prints when both are blank.
            string where = JoinNonEmpty(", ", cfg.TrackCity, cfg.TrackState);
            if (!string.IsNullOrWhiteSpace(where)) AddPara(doc, where, 11, FontWeights.Normal, Brushes.DimGray);
            AddPara(doc, title, 15, FontWeights.Bold, Brushes.Black, top: 6);
            var meta = new List<string>();
            // The event, the optional subtitle and the print time share one line, separated by
            // five spaces.
            if (ev != null) meta.Add($"Event: {ev.Name} ({ev.StartDate:MM/dd/yyyy})");
            if (!string.IsNullOrWhiteSpace(subtitle)) meta.Add(subtitle!);
            meta.Add($"Printed: {DateTime.Now:MM/dd/yyyy hh:mm tt}");
            AddPara(doc, string.Join("     ", meta), 10, FontWeights.Normal, Brushes.DimGray, bottom: 8);
            // An empty paragraph with only a bottom border draws the rule separating the header
            // from the body.
            doc.Blocks.Add(new Paragraph { Margin = new Thickness(0, 0, 0, 8), Padding = new Thickness(0),
                BorderBrush = Brushes.Gray, BorderThickness = new Thickness(0, 0, 0, 1) });
        }

        // The user's logo if present, else the built-in black logo (never blank).
        // Best-effort: a missing/locked file just falls back.
        private static void TryAddLogo(FlowDocument doc, string? path)
        {
            ImageSource? src = null;
            // Without a usable path this skips straight to the built-in logo.
            if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
            {
                try
                {
                    var bmp = new BitmapImage();
                    bmp.BeginInit();
                    // OnLoad reads the whole image during EndInit, so decode errors surface inside
                    // this try and the file is not held open afterwards.
                    bmp.CacheOption = BitmapCacheOption.OnLoad;
                    // new Uri needs an absolute path. A relative one throws, is caught, and leads
                    // to the built-in logo.
                    bmp.UriSource = new Uri(path);
                    bmp.EndInit();
                    src = bmp;
                }
                catch { /* bad image */ }
            }
            src ??= BrandLogos.Black; // built-in black — reports are a white page

            try
            {
                // The fixed 42-unit height with uniform stretch keeps the logo's aspect ratio
                // whatever its source size.
                var img = new Image { Source = src, Height = 42, Stretch = System.Windows.Media.Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Left };
                doc.Blocks.Add(new BlockUIContainer(img) { Margin = new Thickness(0, 0, 0, 4) });
            }
            catch { /* never fail report generation over an image */ }
        }

        /// <summary>
        /// The widths array sets the column count and the headers array sets the cell count. The
        /// aligns array must be at least as long as headers. Short rows are padded with empty
        /// cells, and extra row entries are ignored.
        /// </summary>
        private static void AddTable(FlowDocument doc, string[] headers, IEnumerable<string[]> rows, double[] widths, TextAlignment[] aligns)
        {
            var table = new Table { CellSpacing = 0, Margin = new Thickness(0) };
            foreach (var w in widths)
                table.Columns.Add(new TableColumn { Width = new GridLength(w, GridUnitType.Star) });

            var head = new TableRowGroup();
            // The light-gray header row uses bold 10.5-point cells to stand apart from the
            // 10-point body.
            var hr = new TableRow { Background = (Brush)new BrushConverter().ConvertFrom("#DDDDDD")! };
            for (int i = 0; i < headers.Length; i++)
                hr.Cells.Add(Cell(headers[i], aligns[i], bold: true, fontSize: 10.5));
            head.Rows.Add(hr);
            table.RowGroups.Add(head);

            var body = new TableRowGroup();
            // Shading alternates: the first body row is plain, then the second, fourth and so on
            // get #F4F4F4.
            bool alt = false;
            var altBrush = (Brush)new BrushConverter().ConvertFrom("#F4F4F4")!;
            foreach (var row in rows)
            {
                var tr = new TableRow();
                if (alt) tr.Background = altBrush;
                alt = !alt;
                for (int i = 0; i < headers.Length; i++)
                    tr.Cells.Add(Cell(i < row.Length ? row[i] : "", aligns[i]));
                body.Rows.Add(tr);
            }
            table.RowGroups.Add(body);
            doc.Blocks.Add(table);
        }

        private static TableCell Cell(string text, TextAlignment align, bool bold = false, double fontSize = 10)
        {
            // Null text becomes an empty run. Alignment and weight are set on the paragraph, so
            // they apply to the whole cell.
            var p = new Paragraph(new Run(text ?? string.Empty)) { Margin = new Thickness(0), TextAlignment = align, FontWeight = bold ? FontWeights.Bold : FontWeights.Normal, FontSize = fontSize };
            // A half-unit bottom border in light gray separates rows; cells have no side borders.
            return new TableCell(p) { Padding = new Thickness(4, 2, 4, 2), BorderBrush = Brushes.LightGray, BorderThickness = new Thickness(0, 0, 0, 0.5) };
        }

        private static void AddSection(FlowDocument doc, string title, (string label, string value)[] rows)
        {
            AddPara(doc, title, 13, FontWeights.Bold, (Brush)new BrushConverter().ConvertFrom("#B58900")!, top: 8, bottom: 2);
            // Settings take 1.2 parts of the width and values 2.8, and null values are replaced
            // with an empty string.
            AddTable(doc, new[] { "Setting", "Value" }, rows.Select(r => new[] { r.label, r.value ?? "" }),
                new[] { 1.2, 2.8 }, new[] { L, L });
        }

        private static void AddPara(FlowDocument doc, string text, double size, FontWeight weight, Brush brush,
                                    double top = 0, double bottom = 0, double left = 0)
        {
            // Thickness order is left, top, right, bottom; the right margin is always 0 here.
            var p = new Paragraph(new Run(text)) { FontSize = size, FontWeight = weight, Foreground = brush, Margin = new Thickness(left, top, 0, bottom) };
            doc.Blocks.Add(p);
        }

        private static void AddNoData(FlowDocument doc) =>
            AddPara(doc, "No data.", 11, FontWeights.Normal, Brushes.DimGray);

        /// <summary>
        /// Adds a plain "s" unless n is 1, so "1 run." and "4 runs."
        /// </summary>
        private static void AddCount(FlowDocument doc, int n, string noun) =>
            AddPara(doc, $"{n} {noun}{(n == 1 ? "" : "s")}.", 9, FontWeights.Normal, Brushes.DimGray, top: 6);

        private FlowDocument Empty(string title, string message)
        {
            // Error and prompt pages still get the full branded header so they print like any
            // other report.
            var doc = NewDoc();
            AddHeader(doc, title, null);
            AddPara(doc, message, 11, FontWeights.Normal, Brushes.DimGray);
            return doc;
        }

        private Dictionary<string, string> NameToNumber()
        {
            // Keys ignore case and blank names are skipped. A later driver with the same name
            // overwrites an earlier one, and a null number is stored as "".
            var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var drv in _db.GetDrivers())
                if (!string.IsNullOrWhiteSpace(drv.Name)) d[drv.Name] = drv.Number ?? "";
            return d;
        }

        /// <summary>
        /// Only a non-blank name other than the literal "All Classes" produces "Class: name".
        /// </summary>
        private static string ClassSubtitle(ReportRequest req) =>
            !string.IsNullOrWhiteSpace(req.ClassName) && req.ClassName != "All Classes"
                ? "Class: " + req.ClassName : "All classes";

        /// <summary>
        /// A null result is the value passed to GetRunHistory when the user chose no specific mode.
        /// </summary>
        private static string? NormalizeMode(string? mode) =>
            string.IsNullOrWhiteSpace(mode) || mode == "All Modes" ? null : mode;

        /// <summary>
        /// Formats to a fixed number of decimals, so 8.5 gives "8.500" with F3 and "8.50" with F2
        /// in the current culture; null gives "".
        /// </summary>
        private static string F3(decimal? d) => d?.ToString("F3") ?? "";
        private static string F2(decimal? d) => d?.ToString("F2") ?? "";
        private static string YesNo(bool b) => b ? "Yes" : "No";
        private static string Secret(string? s) => string.IsNullOrWhiteSpace(s) ? "(not set)" : "(set)";

        /// <summary>
        /// Known lengths get mile labels. Any other positive value prints in feet, such as 800 →
        /// "800 ft", and zero or negative prints nothing.
        /// </summary>
        private static string DistanceLabel(int feet) => feet switch
        {
            660 => "1/8 mile (660)",
            1000 => "1000 ft",
            1320 => "1/4 mile (1320)",
            _ => feet > 0 ? $"{feet} ft" : ""
        };

        /// <summary>
        /// Returns regNotes[i] only when it exists and is not blank; otherwise it returns the
        /// fallback.
        /// </summary>
        private static string Label(string[]? regNotes, int i, string fallback) =>
            regNotes != null && i < regNotes.Length && !string.IsNullOrWhiteSpace(regNotes[i]) ? regNotes[i] : fallback;

        /// <summary>
        /// Returns the first value that is not null or whitespace, or "" when none qualifies.
        /// </summary>
        private static string FirstNonEmpty(params string?[] vals) =>
            vals.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v)) ?? string.Empty;

        private static string JoinNonEmpty(string sep, params string?[] vals) =>
            string.Join(sep, vals.Where(v => !string.IsNullOrWhiteSpace(v)));

        /// <summary>
        /// Named tables cover 2 to 7 rounds. Any other count uses "Round n" with the last entry
        /// called Final: 1 round gives {"Final"}, 8 rounds give Round 1 to Round 7 then Final, and
        /// 0 gives an empty array.
        /// </summary>
        private static string[] RoundNames(int numRounds) => numRounds switch
        {
            2 => new[] { "First Round", KeyFinal },
            3 => new[] { "First Round", "Semis", KeyFinal },
            4 => new[] { "First Round", "Quarters", "Semis", KeyFinal },
            5 => new[] { "First Round", "Rd of 16", "Quarters", "Semis", KeyFinal },
            6 => new[] { "First Round", "Rd of 32", "Rd of 16", "Quarters", "Semis", KeyFinal },
            7 => new[] { "First Round", "Rd of 64", "Rd of 32", "Rd of 16", "Quarters", "Semis", KeyFinal },
            _ => Enumerable.Range(0, numRounds).Select(r => r == numRounds - 1 ? KeyFinal : $"Round {r + 1}").ToArray()
        };

        // A snapshot slot is "playable" when it holds a real, non-bye driver.
        internal static bool apt(BracketSlotSnapshot? s) => s != null && !s.IsBye && !string.IsNullOrEmpty(s.DriverName);
    }
}
