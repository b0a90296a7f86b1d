namespace WelriLix.Services;

/// <summary>
/// Drag-racing bracket win logic. Pure: no state, no UI, no I/O; decimals in,
/// decision out. Finish elapsed vs. dial-in: running under the dial-in is a
/// breakout.
/// </summary>
public static class BracketScoring
{
    /// <summary>
    /// A dial-in of zero or less never counts as a breakout. For example, dial 9.50 finishing 9.48
    /// is a breakout.
    /// </summary>
    public static bool IsBreakout(decimal finishEt, decimal dialIn) =>
        dialIn > 0 && finishEt < dialIn;

    /// <summary>True when the LEFT lane wins the round.</summary>
    public static bool LeftWins(
        decimal leftRt, decimal rightRt,
        decimal leftFinishEt, decimal rightFinishEt,
        decimal leftDialIn, decimal rightDialIn,
        bool leftRedLight, bool rightRedLight)
    {
        bool leftBreakout = IsBreakout(leftFinishEt, leftDialIn);
        bool rightBreakout = IsBreakout(rightFinishEt, rightDialIn);

        // Both red: decided on reaction time, ties to the left lane.
        if (leftRedLight && rightRedLight) return leftRt >= rightRt;
        // Red lights are checked before breakouts, so a red light loses even against a breakout.
        if (leftRedLight) return false;
        if (rightRedLight) return true;

        // A breakout (ran under dial-in) loses outright against a clean run.
        if (leftBreakout && !rightBreakout) return false;
        if (rightBreakout && !leftBreakout) return true;

        // Both breakouts: the smaller miss under dial-in wins.
        if (leftBreakout && rightBreakout)
            return (leftDialIn - leftFinishEt) <= (rightDialIn - rightFinishEt);

        // Both clean: best Adjusted-ET wins (ties to the left lane).
        return (leftRt + leftFinishEt - leftDialIn)
            <= (rightRt + rightFinishEt - rightDialIn);
    }
}
