/*
 * Groups the pairings of one bracket round under a display name and a round number.
 */
using WelriLix.Helpers;

namespace WelriLix.ViewModels
{
    public class BracketRound
    {
        public string RoundName { get; set; } = string.Empty;
        public int RoundNumber { get; set; }
        public System.Collections.Generic.List<BracketPairing> Pairings { get; set; } = new System.Collections.Generic.List<BracketPairing>();
    }
}
