/*
 * Holds one head-to-head match: two drivers, the winner, a completion flag and a round number.
 */
namespace WelriLix.ViewModels
{
    public class BracketPairing
    {
        public string Driver1 { get; set; } = string.Empty;
        public string Driver2 { get; set; } = string.Empty;
        public string Winner { get; set; } = string.Empty;
        public bool IsComplete { get; set; }
        public int RoundNumber { get; set; }
        /// <summary>
        /// Joins both names with two spaces on each side of "vs".
        /// </summary>
        public string Display => $"{(Driver1)}  vs  {(Driver2)}";
    }
}
