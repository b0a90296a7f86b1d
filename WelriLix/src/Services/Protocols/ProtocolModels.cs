/*
 * Holds the decoded forms of timing packets. ProtocolCommon.ParseTimingString fills a
 * TimingResult's formatted strings and flags and then calls CalculateMargin, so Margin reflects
 * the values at that moment and must be recomputed if fields change later. DecodeHalfTrackPacket
 * fills HalfTrackResult. RfStatusResult keeps a byte level per string key, and AlignmentResult
 * keeps one flag per lane and beam point.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace WelriLix.Services.Protocols;

/// <summary>
/// Parsed result data from a '3' or '/' result packet.
/// String fields come pre-formatted.
/// </summary>
public class TimingResult
{
    /// <summary>
    /// Set by ParseTimingString from its command argument; it stays '\0' when the text was too
    /// short.
    /// </summary>
    public char Command { get; set; }

    /// <summary>
    /// Set from nibble bits by ParseTimingString. When CalculateMargin picks its text, red light
    /// outranks breakout, and breakout outranks win.
    /// </summary>
    public bool LeftWin { get; set; }
    public bool RightWin { get; set; }
    public bool LeftRedLight { get; set; }
    public bool RightRedLight { get; set; }
    public bool LeftBreakout { get; set; }
    public bool RightBreakout { get; set; }

    public bool LeftStageTripped { get; set; }
    public bool RightStageTripped { get; set; }
    public bool Left60Tripped { get; set; }
    public bool Right60Tripped { get; set; }
    public bool LeftSpeedTripped { get; set; }
    public bool RightSpeedTripped { get; set; }
    public bool LeftFinishTripped { get; set; }
    public bool RightFinishTripped { get; set; }

    public bool DisplaySpeed { get; set; }
    public bool Display60 { get; set; }

    /// <summary>
    /// Sets Margin from ETs, reaction times and dial-ins, or to the red-light / breakout text.
    /// </summary>
    public void CalculateMargin()
    {
        // Any unparseable ET, RT or dial-in text leaves Margin at its previous value.
        if (!decimal.TryParse(LeftET, out var leftEt) || !decimal.TryParse(RightET, out var rightEt))
            return;
        if (!decimal.TryParse(LeftRT, out var leftRt) || !decimal.TryParse(RightRT, out var rightRt))
            return;
        if (!decimal.TryParse(LeftDialIn, out var leftDial) || !decimal.TryParse(RightDialIn, out var rightDial))
            return;

        // A zero ET on either lane means no margin is shown.
        if (leftEt == 0m || rightEt == 0m)
        {
            Margin = string.Empty;
            return;
        }

        // Example: left ET 10.000, RT 0.500, dial 10.00 and right ET 9.900, RT 0.450, dial 9.80
        // give |(10 + 9.9 + 0.45) − (9.8 + 10 + 0.5)| = 0.050, which is shown as "by 0.050 ".
        var margin = Math.Abs((leftDial + rightEt + rightRt) - (rightDial + leftEt + leftRt));

        if (LeftRedLight || RightRedLight)
            Margin = " REDLIGHT ";
        else if (LeftBreakout || RightBreakout)
            Margin = "BREAKOUT ";
        else if (LeftWin || RightWin)
            Margin = $"by {margin:F3} ";
        else
            Margin = string.Empty;
    }

    /// <summary>
    /// ParseTimingString clears this for '/' results.
    /// </summary>
    public bool ScoreboardVisible { get; set; } = true;

    public string LeftET { get; set; } = string.Empty;
    public string RightET { get; set; } = string.Empty;
    public string LeftSpeed { get; set; } = string.Empty;
    public string RightSpeed { get; set; } = string.Empty;
    public string LeftRT { get; set; } = string.Empty;
    public string RightRT { get; set; } = string.Empty;
    public string Left60 { get; set; } = string.Empty;
    public string Right60 { get; set; } = string.Empty;
    public string LeftDialIn { get; set; } = string.Empty;
    public string RightDialIn { get; set; } = string.Empty;
    /// <summary>
    /// ParseTimingString leaves the 330, 660 and 1000 fields empty.
    /// </summary>
    public string Left330 { get; set; } = string.Empty;
    public string Right330 { get; set; } = string.Empty;
    public string Left660 { get; set; } = string.Empty;
    public string Right660 { get; set; } = string.Empty;
    public string Left660Speed { get; set; } = string.Empty;
    public string Right660Speed { get; set; } = string.Empty;
    public string Left1000 { get; set; } = string.Empty;
    public string Right1000 { get; set; } = string.Empty;
    public string Left1000Speed { get; set; } = string.Empty;
    public string Right1000Speed { get; set; } = string.Empty;

    /// <summary>
    /// These defaults stand unless the parsed text reaches 55 characters.
    /// </summary>
    public bool DisplayET { get; set; } = true;
    public bool DisplayRT { get; set; } = true;
    public bool DisplayDialIn { get; set; } = true;

    public string Margin { get; set; } = string.Empty;
}

public class RfStatusResult
{
    public Dictionary<string, byte> Levels { get; } = [];
    /// <summary>
    /// True for an empty Levels dictionary, because All holds when there is nothing to test;
    /// otherwise every level must be nonzero.
    /// </summary>
    public bool AllHealthy => Levels.Values.All(v => v > 0);
}

public class AlignmentResult
{
    public bool LeftPrestage { get; set; }
    public bool LeftStage { get; set; }
    public bool Left60 { get; set; }
    public bool Left330 { get; set; }
    public bool Left660 { get; set; }
    public bool Left660Speed { get; set; }
    public bool Left1000 { get; set; }
    public bool Left1000Speed { get; set; }
    public bool LeftSpeed { get; set; }
    public bool LeftFinish { get; set; }

    public bool RightPrestage { get; set; }
    public bool RightStage { get; set; }
    public bool Right60 { get; set; }
    public bool Right330 { get; set; }
    public bool Right660 { get; set; }
    public bool Right660Speed { get; set; }
    public bool Right1000 { get; set; }
    public bool Right1000Speed { get; set; }
    public bool RightSpeed { get; set; }
    public bool RightFinish { get; set; }
}

public class HalfTrackResult
{
    /// <summary>
    /// Filled by DecodeHalfTrackPacket. A speed reads "0.0" when it is implausible or when neither
    /// ET of its lane is positive.
    /// </summary>
    public string Left660ET { get; set; } = string.Empty;
    public string Right660ET { get; set; } = string.Empty;
    public string Left660Speed { get; set; } = string.Empty;
    public string Right660Speed { get; set; } = string.Empty;
    public string Left330 { get; set; } = string.Empty;
    public string Right330 { get; set; } = string.Empty;
    public string Left1000Speed { get; set; } = string.Empty;
    public string Right1000Speed { get; set; } = string.Empty;
    public string Left1000ET { get; set; } = string.Empty;
    public string Right1000ET { get; set; } = string.Empty;
}
