/*
 * Classifies, decodes and builds the byte frames of a prefix-and-command packet protocol; every
 * member is static and no state is kept between calls. ClassifyPacketBase sorts a frame into a
 * PacketType by its F2, F4 or F5 prefix and its command character. Result and half-track frames
 * are expanded nibble by nibble into a 55-character string, and the Format methods turn its fixed
 * slices into ET, speed and reaction-time text. Outgoing single commands start with F4 or F5 and
 * pass through EncodingHelper.CrcGen, while the multi-packet config and run-info sets use
 * CrcGenTailFlip. The perfect-RT command is a bare three bytes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using WelriLix.Helpers;

namespace WelriLix.Services.Protocols;

internal static class ProtocolCommon
{
    /// <summary>
    /// Frame prefix bytes: the classifier compares byte 0 against these, and the builders write one
    /// of them first.
    /// </summary>
    public const byte PrefixF2 = (byte)'\xF2';
    public const byte PrefixF4 = (byte)'\xF4';
    public const byte PrefixF5 = (byte)'\xF5';
    /// <summary>
    /// Terminator used by the bare perfect-RT command and by the three-byte align-frame test.
    /// </summary>
    public const byte CR = 0x0D;

    /// <summary>
    /// Command characters that ClassifyPacketBase matches after an F4 prefix; 'W' and 'A' count
    /// only when wireless is included.
    /// </summary>
    public const char CmdTreeAck = 'A';
    public const char CmdAck = '1';
    public const char CmdPortAckReply = '6';
    public const char CmdButton = 'B';
    public const char CmdNoTree = 'E';
    public const char CmdVersion = 'V';
    public const char CmdPcInquiry = 'Z';

    /// <summary>
    /// Command characters matched after an F5 prefix.
    /// </summary>
    public const char CmdResults = '3';
    public const char CmdDialInResp = '4';
    public const char CmdRtDuringRun = '7';
    public const char CmdClearSb = 'X';
    public const char CmdAltResults = '/';
    public const char CmdHalfTrack = 'I';

    /// <summary>
    /// Byte codes above 0x7F; the countdown and time-of-day builders write them after the F5
    /// prefix.
    /// </summary>
    public const byte CmdCountdown = 0x84;
    public const byte CmdTimeOfDay = 0x92;
    public const byte CmdSbBrightness = 0xA8;
    /// <summary>
    /// Command characters written after F4 by the Build methods. Several share a character with the
    /// receive set above under another name, so compare against the group that matches the
    /// direction.
    /// </summary>
    public const char CmdViolation = '0';
    public const char CmdPrint = '1';
    public const char CmdStartTree = '2';
    public const char CmdRecall = '3';
    public const char CmdSetDialIn = '4';
    public const char CmdPortCheck = '6';
    public const char CmdClearTree = 'C';
    public const char CmdReqVersion = 'V';
    public const char CmdConfig = 'T';
    public const char CmdRunInfo = 'R';
    public const char CmdRfStatus = 'W';
    public const char CmdAbortRun = 'X';
    public const char CmdFlashReds = 'F';
    public const char CmdAlign = 'A';
    public const char CmdTreeBrightness = 'B';
    public const char CmdPcMonitor = 'P';
    public const char CmdRecallHalfTrack = 'I';

    /// <summary>
    /// Returns Unknown for frames under two bytes and for any prefix or command not listed;
    /// includeWireless gates only F4 'W' and 'A'.
    /// </summary>
    public static PacketType ClassifyPacketBase(byte[] data, bool includeWireless)
    {
        if (data.Length < 2)
            return PacketType.Unknown;

        // A three-byte frame that ends in CR, with both leading bytes in 0x40–0x7F, is an align
        // frame. This test runs before the prefix tests. F2, F4 and F5 all have their top two bits
        // set, so a frame starting with one of them never passes it.
        if (data.Length == 3 && data[2] == CR && (data[0] & 0xC0) == 0x40 && (data[1] & 0xC0) == 0x40)
            return PacketType.AlignFrame;

        byte prefix = data[0];
        byte cmd = data[1];

        // Under F2, only 'A' is recognised.
        if (prefix == PrefixF2 && cmd == 'A')
            return PacketType.Ack;

        if (prefix == PrefixF4)
        {
            // With includeWireless off, 'W' and 'A' fall through to Unknown. A 'W' frame longer
            // than six bytes carries the RF levels; a shorter one is a keepalive.
            return (char)cmd switch
            {
                CmdAck => PacketType.Ack,
                CmdPortAckReply => PacketType.PortAckReply,
                CmdButton => PacketType.StartButton,
                CmdNoTree => PacketType.NoTree,
                CmdVersion => PacketType.VersionResponse,
                CmdPcInquiry => PacketType.PcInquiry,
                (char)'8' => PacketType.AlignError,
                CmdRfStatus when includeWireless => data.Length > 6 ? PacketType.RfStatus : PacketType.RfStatusKeepalive,
                CmdTreeAck when includeWireless => PacketType.Alignment,
                _ => PacketType.Unknown
            };
        }

        // '3' and '/' map to two result types. DecodeResultPacket decodes both, and only '3'
        // leaves ScoreboardVisible set.
        if (prefix == PrefixF5)
        {
            return (char)cmd switch
            {
                CmdResults => PacketType.FinalResults,
                CmdAltResults => PacketType.FinalResultsPcOnly,
                CmdDialInResp => PacketType.DialInResponse,
                CmdRtDuringRun => PacketType.RtDuringRun,
                CmdClearSb => PacketType.ClearScoreboard,
                CmdHalfTrack => PacketType.HalfTrackResults,
                _ => PacketType.Unknown
            };
        }

        return PacketType.Unknown;
    }

    // --- Builders ---

    public static byte[] BuildRecallHalfTrackCommand()
        => EncodingHelper.CrcGen([PrefixF4, (byte)CmdRecallHalfTrack]);

    // --- Decoders ---

    /// <summary>
    /// Decodes an 'I' response into a HalfTrackResult.
    /// </summary>
    public static HalfTrackResult? DecodeHalfTrackPacket(byte[] rawData)
    {
        // Thirty bytes cover an optional prefix, the command byte and all 27 data bytes, so every
        // nibble slot below is filled.
        if (rawData.Length < 30) return null;

        int offset = 0;
        // When an F4 or F5 prefix is present, the command byte sits at index 1 and data starts at
        // index 2; without a prefix, data starts at index 1.
        if (rawData[0] is PrefixF4 or PrefixF5) offset = 1;

        // Unpack 27 bytes into nibble pairs after the prefix char.
        var result = new char[55];
        // Slot 0 keeps the command character, and slots 1 to 54 receive two characters for each
        // data byte.
        result[0] = (char)rawData[offset];
        for (int i = 1; i <= 27; i++)
        {
            if (offset + i >= rawData.Length) break;
            // Each byte becomes its high nibble and then its low nibble as characters, so 0x95
            // gives '9','5'. A nibble above 9 yields a character past '9' (0xA gives ':'), which
            // the digit checks below reject.
            int val = rawData[offset + i];
            int low = val % 16;
            int high = (val - low) / 16;
            result[i * 2 - 1] = (char)('0' + high);
            result[i * 2] = (char)('0' + low);
        }
        var text = new string(result);
        if (text.Length < 49) return null;

        // Slots 1–10 hold the left and right 660 ETs and 11–20 the 660 speeds. Slots 21–30 hold
        // the 330 times, 31–40 the 1000 speeds and 41–50 the 1000 ETs; each lane takes five
        // characters, left first.
        var hl_660et = FormatET(text[1..6]);
        var hr_660et = FormatET(text[6..11]);
        var l1000et = FormatET(text[41..46]);
        var r1000et = FormatET(text[46..51]);

        // The 1000 ft speeds try five nibbles first. The left lane's four-character fallback is
        // the first four of its five, and the right lane's is the last four.
        var left1000Speed = FormatTrap1000(text[31..36], text[31..35]);
        var right1000Speed = FormatTrap1000(text[36..41], text[37..41]);

        var left660Speed = FormatHalfSpeed(text[11..16]);
        var right660Speed = FormatHalfSpeed(text[16..21]);

        // A lane with no ET at either point gets its speeds cleared.
        if (!RanThisLane(hl_660et) && !RanThisLane(l1000et))
        { left1000Speed = "0.0"; left660Speed = "0.0"; }
        if (!RanThisLane(hr_660et) && !RanThisLane(r1000et))
        { right1000Speed = "0.0"; right660Speed = "0.0"; }

        return new HalfTrackResult
        {
            Left660ET = hl_660et,
            Right660ET = hr_660et,
            Left660Speed = left660Speed,
            Right660Speed = right660Speed,
            Left330 = FormatET(text[21..26]),
            Right330 = FormatET(text[26..31]),
            Left1000Speed = left1000Speed,
            Right1000Speed = right1000Speed,
            Left1000ET = l1000et,
            Right1000ET = r1000et
        };
    }

    /// <summary>
    /// An ET counts as run only when it parses to a value above zero, so "0.000" and text with a
    /// ':' both count as not run.
    /// </summary>
    private static bool RanThisLane(string et) =>
        decimal.TryParse(et, NumberStyles.Any, CultureInfo.InvariantCulture, out var v) && v > 0m;

    /// <summary>
    /// Decodes a '3' or '/' result packet into a TimingResult.
    /// </summary>
    public static TimingResult? DecodeResultPacket(byte[] rawData)
    {
        // Uses the same 30-byte minimum and prefix offset as the half-track decoder.
        if (rawData.Length < 30)
            return null;

        int offset = 0;
        if (rawData[0] is PrefixF4 or PrefixF5)
            offset = 1;

        // This is the command character ('3' or '/') that follows the optional frame prefix;
        // ParseTimingString uses it to set scoreboard visibility.
        var prefix = (char)rawData[offset];
        var resultChars = new char[55];
        resultChars[0] = prefix;

        for (int i = 1; i <= 27; i++)
        {
            if (offset + i >= rawData.Length) break;
            int val = rawData[offset + i];

            int high, low;
            // Data bytes 11 and 13 fill slots 21–22 and 25–26, where the left and right
            // reaction-time fields start. There, a byte above 153 is read as negative: 0xA3 (163)
            // becomes '-','3', and FormatRT then renders "-3.xx".
            if ((i == 11 || i == 13) && val > 153)
            {
                val -= 160;
                // 45 is the code of '-' and serves only as a marker here. The normal branch yields
                // at most 15, so it never produces this value.
                high = 45;
                low = val;
            }
            else
            {
                low = val % 16;
                high = (val - low) / 16;
            }

            if (high == 45)
            {
                resultChars[i * 2 - 1] = '-';
                resultChars[i * 2] = (char)('0' + low);
            }
            else
            {
                resultChars[i * 2 - 1] = (char)('0' + high);
                resultChars[i * 2] = (char)('0' + low);
            }
        }

        return ParseTimingString(new string(resultChars), prefix);
    }

    /// <summary>
    /// Parses the 55-char result string (prefix + 54 decoded chars) into a TimingResult.
    /// </summary>
    public static TimingResult ParseTimingString(string text, char command = CmdResults)
    {
        var r = new TimingResult();
        // Shorter text returns a default result: Command stays '\0', the strings stay empty and
        // CalculateMargin does not run.
        if (text.Length < 49)
            return r;

        r.Command = command;
        // Only '3' results are marked visible; '/' results are not.
        r.ScoreboardVisible = command == CmdResults;

        // ET, 60 ft and dial-in fields are five characters each (see FormatET), speeds are five
        // characters with two decimals, and RT fields are four.
        r.LeftET = FormatET(text[1..6]);
        r.RightET = FormatET(text[6..11]);
        r.LeftSpeed = FormatSpeed(text[11..16]);
        r.RightSpeed = FormatSpeed(text[16..21]);
        r.LeftRT = FormatRT(text[21..25]);
        r.RightRT = FormatRT(text[25..29]);
        r.Left60 = FormatET(text[29..34]);
        r.Right60 = FormatET(text[34..39]);
        r.LeftDialIn = FormatET(text[39..44]);
        r.RightDialIn = FormatET(text[44..49]);

        // Each flag character holds a nibble value. For example, 5 sets win and breakout but not
        // red light.
        if (text.Length >= 51)
        {
            int lf = text[49] - '0';
            int rf = text[50] - '0';
            r.LeftWin = (lf & 0x01) == 0x01;      // bit 0
            r.LeftRedLight = (lf & 0x02) == 0x02;      // bit 1
            r.LeftBreakout = (lf & 0x04) == 0x04;      // bit 2
            r.RightWin = (rf & 0x01) == 0x01;
            r.RightRedLight = (rf & 0x02) == 0x02;
            r.RightBreakout = (rf & 0x04) == 0x04;
        }

        // Characters 51 and 52 carry beam-trip bits for both lanes, with the right lane in the
        // upper bits of each.
        if (text.Length >= 53)
        {
            int stage = text[51] - '0';
            int reset = text[52] - '0';
            r.RightFinishTripped = (stage & 0x08) == 0x08;
            r.LeftFinishTripped = (stage & 0x04) == 0x04;
            r.RightSpeedTripped = (stage & 0x02) == 0x02;
            r.LeftSpeedTripped = (stage & 0x01) == 0x01;
            r.Right60Tripped = (reset & 0x08) == 0x08;
            r.Left60Tripped = (reset & 0x04) == 0x04;
            r.RightStageTripped = (reset & 0x02) == 0x02;
            r.LeftStageTripped = (reset & 0x01) == 0x01;
        }

        // Display flags are overwritten only when all 55 characters exist. Otherwise the defaults
        // stay: ET, RT and dial-in true, speed and 60 ft false.
        if (text.Length >= 55)
        {
            int control = text[53] - '0';
            int aux = text[54] - '0';
            r.DisplayET = (control & 0x04) == 0x04;
            r.DisplaySpeed = (control & 0x02) == 0x02;
            r.Display60 = (aux & 0x04) == 0x04;
            r.DisplayRT = (aux & 0x02) == 0x02;
            r.DisplayDialIn = (aux & 0x01) == 0x01;
        }

        // Margin is computed last because it reads the formatted ET, RT and dial-in text and the
        // win, red-light and breakout flags set above.
        r.CalculateMargin();
        return r;
    }

    // --- Formatters ---

    public static string FormatET(string raw)
    {
        // Input shorter than five characters is returned unchanged. A leading zero is dropped, so
        // "09876" gives "9.876", while "12345" gives "12.345".
        if (raw.Length < 5) return raw;
        return raw[0] == '0'
            ? $"{raw[1]}.{raw[2..5]}"
            : raw[..2] + "." + raw[2..5];
    }

    public static string FormatSpeed(string raw)
    {
        if (raw.Length < 5) return raw;
        // Leading zeros are stripped, but at least three digits are kept so a whole part remains.
        // "01523" gives "15.23", "00045" keeps "045" and gives "0.45", and "00000" gives "0.00".
        string s = raw.TrimStart('0');
        if (s.Length <= 2) s = raw[(raw.Length - 3)..];
        int decPos = s.Length - 2;
        return decPos <= 0 ? "0." + s.PadLeft(2, '0') : s[..decPos] + "." + s[decPos..];
    }

    /// <summary>
    /// Upper bound shared by all trap-speed formatters; any reading above it is shown as 0.0.
    /// </summary>
    private const decimal MaxPlausibleTrapMph = 300m;

    // Five clean digits with a plausible value are used as is; anything else reads 0.0,
    // and a non-digit reading falls back to the four-nibble decode.
    private static string FormatTrap1000(string fiveNibble, string fourNibbleFallback)
    {
        if (fiveNibble.Length == 5 && AllDigits(fiveNibble))
        {
            var formatted = FormatSpeed(fiveNibble);
            // For example, "19876" formats to "198.76" and is kept, while "00000" formats to 0.00,
            // which is not above zero, so "0.0" is returned.
            if (decimal.TryParse(formatted, NumberStyles.Any, CultureInfo.InvariantCulture, out var v)
                && v > 0m && v <= MaxPlausibleTrapMph)
                return formatted;
            return "0.0";
        }
        // The fallback is used only when the five characters include a non-digit. It succeeds only
        // if that non-digit lies outside the four-character slice, and it returns "0.0" otherwise.
        return FormatTrapSpeed(fourNibbleFallback);
    }

    /// <summary>
    /// Half-track trap speed; anything that is not five digits with a plausible value reads 0.0.
    /// </summary>
    private static string FormatHalfSpeed(string fiveNibble)
    {
        if (fiveNibble.Length < 5 || !AllDigits(fiveNibble)) return "0.0";
        var formatted = FormatSpeed(fiveNibble);
        if (decimal.TryParse(formatted, NumberStyles.Any, CultureInfo.InvariantCulture, out var v)
            && v > 0m && v <= MaxPlausibleTrapMph)
            return formatted;
        return "0.0";
    }

    private static bool AllDigits(string s)
    {
        // An empty string counts as not all digits.
        if (s.Length == 0) return false;
        foreach (var c in s) if (c is < '0' or > '9') return false;
        return true;
    }

    public static string FormatTrapSpeed(string raw)
    {
        // Needs at least four characters that int.TryParse accepts. The value is in tenths, so
        // 1523 gives 152.3, and anything above 300.0 gives "0.0".
        if (raw.Length < 4 || !int.TryParse(raw, out int speedVal))
            return "0.0";

        decimal mph = speedVal / 10m;
        return mph > MaxPlausibleTrapMph ? "0.0" : mph.ToString("0.0");
    }

    public static string FormatRT(string raw)
    {
        // Needs four characters: "0512" gives "0.512". A negative field from DecodeResultPacket,
        // such as "-312", gives "-3.12", which has one decimal fewer.
        if (raw.Length < 4) return raw;
        return raw[0] == '-'
            ? $"-{raw[1]}.{raw[2..4]}"
            : $"{raw[0]}.{raw[1..4]}";
    }

    /// <summary>
    /// Single-command requests: the F4 prefix and one command character, passed to
    /// EncodingHelper.CrcGen.
    /// </summary>
    public static byte[] BuildVersionCommand()
        => EncodingHelper.CrcGen([PrefixF4, (byte)CmdReqVersion]);

    public static byte[] BuildPortCheckCommand()
        => EncodingHelper.CrcGen([PrefixF4, (byte)CmdPortCheck]);

    public static byte[] BuildClearCommand()
        => EncodingHelper.CrcGen([PrefixF4, (byte)CmdClearTree]);

    public static byte[] BuildAbortRunCommand()
        => EncodingHelper.CrcGen([PrefixF4, (byte)CmdAbortRun]);

    public static byte[] BuildViolationCommand()
        => EncodingHelper.CrcGen([PrefixF4, (byte)CmdViolation]);

    public static byte[] BuildRecallCommand()
        => EncodingHelper.CrcGen([PrefixF4, (byte)CmdRecall]);

    /// <summary>
    /// Sends '/', the same character that the classifier maps under F5 to FinalResultsPcOnly.
    /// </summary>
    public static byte[] BuildRecallPcOnlyCommand()
        => EncodingHelper.CrcGen([PrefixF4, (byte)CmdAltResults]);

    /// <summary>
    /// copies is sent as one character, '0' + copies, so 1 gives '1'; only 0 to 9 map to digits.
    /// </summary>
    public static byte[] BuildPrintCommand(int copies = 1)
        => EncodingHelper.CrcGen([PrefixF4, (byte)CmdPrint, (byte)('0' + copies)]);

    /// <summary>
    /// Builds the 'R' perfect-RT mode command; the mode is clamped to 0 or 1.
    /// </summary>
    public static byte[] BuildPerfectRtCommand(int mode)
    {
        // Clamping keeps the byte a digit: 5 becomes '1' and -1 becomes '0'. This frame has no
        // prefix and does not pass through CrcGen; it is just 'R', the digit and CR.
        int safe = Math.Clamp(mode, 0, 1);
        return [(byte)'R', (byte)('0' + safe), CR];
    }

    /// <summary>
    /// Countdown timer: minutes and seconds as two ASCII digits each.
    /// </summary>
    public static byte[] BuildCountdownTimerCommand(int minutes, int seconds)
    {
        // D2 zero-pads each value, so 5 minutes and 7 seconds are sent as '0','5','0','7' after F5
        // and the countdown code.
        var m = minutes.ToString("D2");
        var s = seconds.ToString("D2");
        return EncodingHelper.CrcGen([
            PrefixF5, CmdCountdown,
            (byte)m[0],
            (byte)m[1],
            (byte)s[0],
            (byte)s[1]]);
    }

    /// <summary>
    /// Time of day: hours and minutes as two ASCII digits each.
    /// </summary>
    public static byte[] BuildTimeOfDayCommand(int hours, int minutes)
    {
        var h = hours.ToString("D2");
        var m = minutes.ToString("D2");
        return EncodingHelper.CrcGen([PrefixF5, CmdTimeOfDay,
            (byte)h[0], (byte)h[1],
            (byte)m[0], (byte)m[1]]);
    }

    public static byte[] BuildTreeCommand(int treeType, string leftDialIn, string rightDialIn,
        bool autoStart, string stg, string go, string timeout, bool scoreboardBlanking)
    {
        // A fixed 29-byte body that is passed to CrcGen; the steps below write every slot from 0
        // to 28.
        var buf = new byte[29];
        buf[0] = PrefixF4;               // 0xF4
        buf[1] = (byte)CmdStartTree;     // 0x32 ('2')
        buf[2] = (byte)treeType;         // tree type ASCII
        //   buf[3..7]  = left dial-in digits
        //   buf[8..12] = right dial-in digits
        //   buf[13]    = auto-start flag ('1'/'0')
        //   buf[14..19]= STG/GO/timeout as 2 ASCII digits each
        //   buf[20]    = scoreboard blank flag ('1'/'0')
        //   buf[21..28]= '0' pad

        var left = leftDialIn.Replace(".", "").PadLeft(5, '0');
        // Dial-ins lose their point and are left-padded to five characters, so "9.50" becomes
        // "00950". Only the first five characters are copied, which cuts longer text.
        for (int i = 0; i < 5; i++) buf[3 + i] = (byte)left[i];

        var right = rightDialIn.Replace(".", "").PadLeft(5, '0');
        for (int i = 0; i < 5; i++) buf[8 + i] = (byte)right[i];

        buf[13] = autoStart ? (byte)'1' : (byte)'0';
        string dialStg = AstField(stg), dialGo = AstField(go), dialTo = AstField(timeout);
        var dialIn = dialStg + dialGo + dialTo;
        // AstField returns exactly two characters for each of STG, GO and timeout, which makes six
        // bytes.
        for (int i = 0; i < 6; i++) buf[14 + i] = (byte)dialIn[i];

        buf[20] = scoreboardBlanking ? (byte)'1' : (byte)'0';
        for (int i = 21; i < 29; i++) buf[i] = (byte)'0';

        return EncodingHelper.CrcGen(buf);
    }

    // Two ASCII digits: empty gives "00", one char is zero-padded, longer text is cut to two.
    private static string AstField(string s)
    {
        if (string.IsNullOrEmpty(s)) return "00";
        return s.Length < 2 ? s.PadLeft(2, '0') : s[..2];
    }

    public static byte[] BuildSetDialInCommand(int treeType, string leftDialIn, string rightDialIn,
        bool scoreboardBlanking)
    {
        // Uses the same 29-byte layout as BuildTreeCommand, but auto-start is '0' and bytes 14–19
        // are all '0'.
        var buf = new byte[29];
        buf[0] = PrefixF4;                   // 0xF4
        buf[1] = (byte)CmdSetDialIn;         // 0x34 ('4')
        buf[2] = (byte)treeType;             // tree type ASCII

        var leftDial = leftDialIn.Replace(".", "").PadLeft(5, '0');
        for (int i = 0; i < 5; i++) buf[3 + i] = (byte)leftDial[i];

        var rightDial = rightDialIn.Replace(".", "").PadLeft(5, '0');
        for (int i = 0; i < 5; i++) buf[8 + i] = (byte)rightDial[i];

        buf[13] = (byte)'0';
        for (int i = 14; i < 20; i++) buf[i] = (byte)'0';
        buf[20] = scoreboardBlanking ? (byte)'1' : (byte)'0';
        for (int i = 21; i < 29; i++) buf[i] = (byte)'0';

        return EncodingHelper.CrcGen(buf);
    }

    /// <summary>
    /// 1 for a 660 ft class, 2 for a 1000 ft class, 0 otherwise or when the class
    /// runs at least the full track distance.
    /// </summary>
    public static int HalfTrackEndByte(int classRaceLength, int trackFinishDistance)
        => classRaceLength < trackFinishDistance ? classRaceLength switch
               {
                   660  => 1,
                   1000 => 2,
                   _    => 0,
               } : 0;

    // Nine 'T' configuration packets: seven carry the four 35-char header lines in
    // 20-char chunks, then the 60 ft label, then the display options.
    public static byte[][] BuildConfigCommands(
        string[] headerLines,
        byte reds, byte rt, byte lineFeeds, byte copies,
        string sixtyText,
        bool displayRT, bool displayDI, bool displayET,
        bool displaySpeed = false,
        int prestageMode = 0,
        int trapDistance = 1,
        int speedUnit = 0,
        int halfTrackEnd = 0)
    {
        // Pad 4 header lines to 35 chars each
        var hdrLines = new string[4];
        // A missing header line becomes 35 spaces. A longer line keeps only its first 35
        // characters through the slices below.
        for (int i = 0; i < 4; i++)
            hdrLines[i] = (i < headerLines.Length ? headerLines[i] : "").PadRight(35);

        // Five trailing bytes shared by the seven header packets. reds, rt and lineFeeds go in as
        // raw bytes, while halfTrackEnd (clamped to 0..2) and copies become ASCII digits.
        var cfgValues = new byte[] { reds, (byte)('0' + Math.Clamp(halfTrackEnd, 0, 2)), rt, lineFeeds, (byte)('0' + copies) };

        // Packets are stored in sequence order '1' to '9'.
        var packets = new byte[9][];

        // Sub-case 1: header line 1, first 20 chars
        packets[0] = BuildConfigPacket('1', hdrLines[0][..20], cfgValues);
        // Sub-case 2: header line 1 tail (15 chars) + header line 2 head (5 chars)
        packets[1] = BuildConfigPacket('2', hdrLines[0][20..35] + hdrLines[1][..5], cfgValues);
        // Sub-case 3: header line 2, next 20 chars
        packets[2] = BuildConfigPacket('3', hdrLines[1][5..25], cfgValues);
        // Sub-case 4: header line 2 tail (10 chars) + header line 3 head (10 chars)
        packets[3] = BuildConfigPacket('4', hdrLines[1][25..35] + hdrLines[2][..10], cfgValues);
        // Sub-case 5: header line 3, next 20 chars
        packets[4] = BuildConfigPacket('5', hdrLines[2][10..30], cfgValues);
        // Sub-case 6: header line 3 tail (5 chars) + header line 4 head (15 chars)
        packets[5] = BuildConfigPacket('6', hdrLines[2][30..35] + hdrLines[3][..15], cfgValues);
        // Sub-case 7: header line 4 tail (20 chars)
        packets[6] = BuildConfigPacket('7', hdrLines[3][15..35], cfgValues);

        // Sub-case 8: 60 ft label, zero-filled to 29 bytes.
        var stageRaw = (sixtyText ?? "60FT ").PadRight(4);
        // The label is padded to at least four characters but never cut, and null gives "60FT ".
        // Zero characters then fill the packet to 29 bytes after the three header bytes.
        var stage60Data = new List<byte> { PrefixF4, (byte)CmdConfig, (byte)'8' };
        stage60Data.AddRange(stageRaw.Select(c => (byte)c));
        while (stage60Data.Count < 29) stage60Data.Add((byte)'0');
        packets[7] = EncodingHelper.CrcGenTailFlip(stage60Data.ToArray());

        // Sub-case 9: display flags, then prestage / speed unit / trap distance at bytes 15..17.
        var displayData = new List<byte> { PrefixF4, (byte)CmdConfig, (byte)'9' };
        // Bytes 3 to 6 hold the RT, dial-in, speed and ET flags in that order, which differs from
        // the parameter order.
        displayData.Add(displayRT ? (byte)'1' : (byte)'0');
        displayData.Add(displayDI ? (byte)'1' : (byte)'0');
        displayData.Add(displaySpeed ? (byte)'1' : (byte)'0');
        displayData.Add(displayET ? (byte)'1' : (byte)'0');
        while (displayData.Count < 29) displayData.Add((byte)'0');
        // The list is padded to 29 first so that indexes 15–17 exist; writing them earlier would
        // throw. Prestage is '2' only for mode 2 and '0' otherwise, the speed unit is '1' only for
        // 1, and the trap distance is clamped to 0..2.
        displayData[15] = (byte)('0' + (prestageMode == 2 ? 2 : 0));
        displayData[16] = (byte)('0' + (speedUnit == 1 ? 1 : 0));
        displayData[17] = (byte)('0' + Math.Clamp(trapDistance, 0, 2));
        packets[8] = EncodingHelper.CrcGenTailFlip(displayData.ToArray());

        return packets;
    }

    private static byte[] BuildConfigPacket(char seqNum, string textChunk, byte[] cfgValues)
    {
        // Three header bytes, a 20-character chunk, five cfgValues and a trailing '0' make exactly
        // 29 bytes, so the padding loop acts only on a shorter chunk.
        var data = new List<byte> { PrefixF4, (byte)CmdConfig, (byte)seqNum };
        data.AddRange(textChunk.Select(c => (byte)c));
        data.AddRange(cfgValues);
        data.Add((byte)'0');
        while (data.Count < 29)
            data.Add((byte)'0');
        return EncodingHelper.CrcGenTailFlip(data.ToArray());
    }

    // --- 'R' — run information: drivers with win-by text, class, round, PC timestamp ---
    public static byte[][] BuildRunInfoCommands(string leftDriver, string rightDriver, string winBy,
        string className, string roundName, string pcTimestamp)
    {
        // Each field is padded and cut to a fixed width. winBy follows each driver name, so
        // packets 1 and 2 both carry it.
        var leftText = leftDriver.PadRight(15)[..15];
        var winText = winBy.PadRight(9)[..9];
        var rightText = rightDriver.PadRight(15)[..15];
        return
        [
            BuildRunInfoPacket('1', leftText + winText),
            BuildRunInfoPacket('2', rightText + winText),
            BuildRunInfoPacket('3', className.PadRight(25)[..25]),
            BuildRunInfoPacket('4', roundName.PadRight(18)[..18]),
            BuildRunInfoPacket('5', pcTimestamp.PadRight(19)[..19]),
        ];
    }

    private static byte[] BuildRunInfoPacket(char seqNum, string text)
    {
        // Unlike config packets, these are not padded to 29. With the fixed widths above they come
        // to 28, 28, 29, 22 and 23 bytes before CrcGenTailFlip.
        var data = new List<byte> { PrefixF4, (byte)CmdRunInfo, (byte)seqNum };
        data.AddRange(text.Select(c => (byte)c));
        data.Add((byte)'0');
        return EncodingHelper.CrcGenTailFlip(data.ToArray());
    }
}
