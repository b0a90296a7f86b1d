/*
 * Builds HTML fragments for race results: a standings table whose result cell comes from
 * FormatResult, and a bracket laid out round by round from slot data. Every text value taken from
 * a row or slot passes through Esc before it is written, and SlotHtml gives each slot its CSS
 * classes.
 */
using System.Text;
using WelriLix.ViewModels;
using WelriLix.Models;
using System.Linq;

namespace WelriLix.Services
{
    public static class HtmlParts
    {
        public static string Esc(string? s)
        {
            if (string.IsNullOrEmpty(s)) return string.Empty;
            // The ampersand is replaced first so the entities added by the later replacements are
            // not escaped again; "<" becomes "&lt;", not "&amp;lt;".
            return s.Replace("&", "&amp;")
                    .Replace("<", "&lt;")
                    .Replace(">", "&gt;")
                    .Replace("\"", "&quot;")
                    .Replace("'", "&#39;");
        }

        public static string StandingsTable(IEnumerable<StandingsRow> rows)
        {
            var sb = new StringBuilder();
            sb.AppendLine("<table>");
            sb.AppendLine("<tr><th>#</th><th>Car #</th><th>Driver</th><th>Class</th><th>ET</th><th>Speed</th><th>RT</th><th>Dial-In</th><th>60ft</th><th>Result</th></tr>");
            int i = 1;
            foreach (var r in rows)
            {
                // The cell class checks WIN before the red light, while FormatResult checks the
                // red light first, so a row with both gets class "win" but shows REDLIGHT.
                var cls = r.WinLoss == "WIN" ? "win" : (r.RedLight == "YES" ? "redlight" : "");
                // Positions start at 1 and follow the order of the input, so the caller's sort
                // decides the numbering.
                sb.AppendLine($"<tr><td>{i++}</td><td>{Esc(r.Number)}</td><td>{Esc(r.DriverName)}</td><td>{Esc(r.ClassName)}</td>");
                sb.AppendLine($"<td class=\"value\">{Esc(r.ET)}</td><td class=\"value\">{Esc(r.Speed)}</td><td class=\"value\">{Esc(r.RT)}</td>");
                sb.AppendLine($"<td class=\"value\">{Esc(r.DialIn)}</td><td class=\"value\">{Esc(r.Ft60)}</td>");
                sb.AppendLine($"<td class=\"{cls}\">{FormatResult(r)}</td></tr>");
            }
            sb.AppendLine("</table>");
            return sb.ToString();
        }

        public static string FormatResult(StandingsRow r)
        {
            // Precedence is red light, then breakout, then win; any other row shows its trimmed
            // margin escaped, and a null margin gives an empty cell.
            if (r.RedLight == "YES") return "<span class=\"redlight\">REDLIGHT</span>";
            if (r.Breakout == "YES") return "<span class=\"breakout\">BREAKOUT</span>";
            if (r.WinLoss == "WIN") return "<span class=\"win\">WIN</span>";
            return Esc(r.Margin?.Trim());
        }

        public static string Bracket(BracketData bracket)
        {
            if (bracket.Slots.Count == 0) return string.Empty;
            // Size == 0 means empty bracket — bail so Math.Log2(0) doesn't yield -Infinity.
            int numRounds = bracket.Size > 0 ? (int)Math.Log2(bracket.Size) + 1 : 0;
            // Example: Size 16 gives Log2 4 plus 1, so 5 rounds named First Round through Final.
            // Size 12 truncates 3.58 to 3, giving 4 rounds. Size 256 gives 9 rounds, named Round 1
            // to Round 8 and then Final.
            var roundNames = numRounds switch
            {
                2 => new[] { "First Round", "Final" },
                3 => new[] { "First Round", "Semis", "Final" },
                4 => new[] { "First Round", "Quarters", "Semis", "Final" },
                5 => new[] { "First Round", "Rd of 16", "Quarters", "Semis", "Final" },
                6 => new[] { "First Round", "Rd of 32", "Rd of 16", "Quarters", "Semis", "Final" },
                7 => new[] { "First Round", "Rd of 64", "Rd of 32", "Rd of 16", "Quarters", "Semis", "Final" },
                _ => Enumerable.Range(0, numRounds).Select(r => r == numRounds - 1 ? "Final" : $"Round {r + 1}").ToArray()
            };

            var sb = new StringBuilder();
            sb.AppendLine("<div class=\"bracket-container\">");
            for (int r = 0; r < numRounds; r++)
            {
                var roundSlots = bracket.Slots.Where(s => s.Round == r).OrderBy(s => s.PositionInRound).ToList();
                sb.AppendLine("<div class=\"round\">");
                sb.AppendLine($"<div class=\"round-label\">{Esc(roundNames[r])}</div>");
                // Slots are paired in position order; with an odd count the last slot sits alone
                // in its matchup.
                for (int i = 0; i < roundSlots.Count; i += 2)
                {
                    sb.AppendLine("<div class=\"matchup\">");
                    sb.AppendLine(SlotHtml(roundSlots[i]));
                    if (i + 1 < roundSlots.Count) sb.AppendLine(SlotHtml(roundSlots[i + 1]));
                    sb.AppendLine("</div>");
                }
                sb.AppendLine("</div>");
                // A connector goes between rounds but not after the final one.
                if (r < numRounds - 1) sb.AppendLine("<div class=\"connector\"></div>");
            }
            sb.AppendLine("</div>");
            return sb.ToString();
        }

        private static string SlotHtml(BracketSlot slot)
        {
            string cls = "slot";
            // Only the first matching state adds a class: winner, then eliminated, then bye, then
            // empty.
            if (slot.IsWinner) cls += " winner";
            else if (slot.IsEliminated) cls += " eliminated";
            else if (slot.IsBye) cls += " bye";
            else if (!slot.IsOccupied) cls += " empty";
            return $"<div class=\"{cls}\">{Esc(slot.DisplayText)}</div>";
        }
    }
}
