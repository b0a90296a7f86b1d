
namespace WelriLix.Services;

/// <summary>
/// BYE-round adjudication (pure). A BYE lane must never decide a round — on a
/// BYE round only the ONE real car's timing matters. So every gate that reads
/// both lanes routes through here: BYE is told by its bracket name, and
/// finish-capture logic applies to the real lane alone.
/// </summary>
public static class ByeRun
{
    /// <summary>True for the bracket's BYE placeholder lane (case-insensitive,
    /// surrounding whitespace ignored).</summary>
    public static bool IsByeLane(string? driverName) =>
        string.Equals(driverName?.Trim(), "BYE", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// On a BYE round both lanes use the real lane's own dial-in — its PAIR is
    /// a ghost.
    /// </summary>
    public static (string LeftDialIn, string RightDialIn) EqualizeDialIns(
        string leftDriver, string rightDriver, string leftDialIn, string rightDialIn)
    {
        // If both names are BYE, the left check matches first and both lanes get the right lane's
        // dial-in.
        if (IsByeLane(leftDriver)) return (rightDialIn, rightDialIn);
        if (IsByeLane(rightDriver)) return (leftDialIn, leftDialIn);
        return (leftDialIn, rightDialIn);
    }

    /// <summary>
    /// True once the real (running) lane has carried past the finish light — the
    /// BYE analogue of "both lanes finished" for adjudication. Never true for a
    /// two-real-drivers round.
    /// </summary>
    public static bool RunningLaneCrossedFinish(
        string leftDriver, string rightDriver,
        bool leftFinishTripped, bool rightFinishTripped)
    {
        bool left = IsByeLane(leftDriver), right = IsByeLane(rightDriver);
        // Neither lane BYE or both lanes BYE: there is no single running lane, so this is false.
        if (left == right) return false;           // two real drivers — never here
        // Both finish beams tripped on a BYE round counts as not crossed.
        if (leftFinishTripped && rightFinishTripped) return false; // malformed
        // Only the real lane's trip is returned. The BYE lane's beam is ignored.
        return !left ? leftFinishTripped : rightFinishTripped;
    }

    /// <summary>
    /// Has the lane that matters FINISHED? Real lane crossed the finish, or any
    /// real speed/ET sits on the real lane. The BYE lane's readings never count.
    /// </summary>
    public static bool RunningLaneFinished(
        string leftDriver, string rightDriver,
        bool leftFinishTripped, bool rightFinishTripped,
        string leftFinishSpeed, string rightFinishSpeed,
        string leftEt, string rightEt)
    {
        // The crossing check runs first. The readings below are the fallback when no crossing was
        // seen.
        if (RunningLaneCrossedFinish(leftDriver, rightDriver, leftFinishTripped, rightFinishTripped))
            return true;
        bool left = IsByeLane(leftDriver), right = IsByeLane(rightDriver);
        // Both lanes BYE also returns false here.
        if (left == right) return false;           // two real drivers, no crossing → not finished
        // Only the real lane's speed and ET are read.
        return !left
            ? TimingReadings.IsRealSpeed(leftFinishSpeed) || TimingReadings.IsRealEt(leftEt)
            : TimingReadings.IsRealSpeed(rightFinishSpeed) || TimingReadings.IsRealEt(rightEt);
    }
}
