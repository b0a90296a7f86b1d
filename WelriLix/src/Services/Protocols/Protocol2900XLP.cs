/*
 * Implements IProtocol by forwarding each member unchanged to ProtocolCommon, the same way
 * Protocol2700XLW does, but as a separate class with no virtual members. On top of that it handles
 * the wired alignment exchange. Its commands are raw two-byte frames ending in 0x0D, built without
 * CrcGen, and its reply decoder reads two bytes, one per lane. The caller must tell
 * DecodeAlignFrame whether the frame came from intermediate mode, because the same bit positions
 * stand for different sensors in each mode, and the bits are active-low.
 */
using WelriLix.Helpers;

namespace WelriLix.Services.Protocols
{
    /// <summary>
    /// Protocol implementation for Par 2900 XLP Portable system.
    /// Implements the standard command set and adds wired alignment commands.
    /// </summary>
    public class Protocol2900XLP : IProtocol, IProtocolWiredAlign
    {
        public ProtocolFamily Family => ProtocolFamily.P2900XLP;

        public byte[] BuildTreeCommand(int treeType, string leftDialIn, string rightDialIn,
            bool autoStart = false, string stg = "00", string go = "00", string timeout = "00",
            bool scoreboardBlanking = false) =>
            ProtocolCommon.BuildTreeCommand(treeType, leftDialIn, rightDialIn,
                autoStart, stg, go, timeout, scoreboardBlanking);

        public byte[] BuildSetDialInCommand(int treeType, string leftDialIn, string rightDialIn,
            bool scoreboardBlanking = false) =>
            ProtocolCommon.BuildSetDialInCommand(treeType, leftDialIn, rightDialIn, scoreboardBlanking);

        public byte[] BuildClearCommand() => ProtocolCommon.BuildClearCommand();

        public byte[] BuildViolationCommand() => ProtocolCommon.BuildViolationCommand();

        public byte[] BuildRecallCommand() => ProtocolCommon.BuildRecallCommand();

        public byte[] BuildRecallPcOnlyCommand() => ProtocolCommon.BuildRecallPcOnlyCommand();

        public byte[] BuildPrintCommand(int copies = 1) => ProtocolCommon.BuildPrintCommand(copies);

        public byte[] BuildVersionCommand() => ProtocolCommon.BuildVersionCommand();

        public byte[] BuildPortCheckCommand() => ProtocolCommon.BuildPortCheckCommand();

        public byte[] BuildPerfectRtCommand(int mode) => ProtocolCommon.BuildPerfectRtCommand(mode);

        public byte[][] BuildConfigCommands(string[] headerLines, byte reds, byte rt, byte lineFeeds,
            byte copies, string sixtyText, bool displayRT, bool displayDI, bool displayET,
            bool displaySpeed = false, int prestageMode = 0, int trapDistance = 1, int speedUnit = 0,
            int halfTrackEnd = 0) =>
            ProtocolCommon.BuildConfigCommands(headerLines, reds, rt, lineFeeds,
                copies, sixtyText, displayRT, displayDI, displayET, displaySpeed,
                prestageMode, trapDistance, speedUnit, halfTrackEnd);

        public byte[][] BuildRunInfoCommands(string leftDriver, string rightDriver,
            string winBy, string className, string roundName, string pcTimestamp) =>
            ProtocolCommon.BuildRunInfoCommands(leftDriver, rightDriver, winBy,
                className, roundName, pcTimestamp);

        public byte[] BuildCountdownTimerCommand(int minutes, int seconds) =>
            ProtocolCommon.BuildCountdownTimerCommand(minutes, seconds);

        public byte[] BuildTimeOfDayCommand(int hours, int minutes) =>
            ProtocolCommon.BuildTimeOfDayCommand(hours, minutes);

        public byte[] BuildRecallHalfTrackCommand() => ProtocolCommon.BuildRecallHalfTrackCommand();

        public HalfTrackResult DecodeHalfTrackPacket(byte[] rawData) =>
            ProtocolCommon.DecodeHalfTrackPacket(rawData);

        /// <summary>
        /// Passes includeWireless as false, so this family classifies packets exactly as the 2700
        /// baseline does.
        /// </summary>
        public PacketType ClassifyPacket(byte[] data) =>
            ProtocolCommon.ClassifyPacketBase(data, false);

        public TimingResult DecodeResultPacket(byte[] rawData) =>
            ProtocolCommon.DecodeResultPacket(rawData);

        // --- IProtocolWiredAlign ---

        public byte[] BuildAlignMainCommand()        => new byte[] { 0x35, 0x0D };
        /// <summary>
        /// Differs from the main alignment command only in its first byte, 0x4A instead of 0x35.
        /// </summary>
        public byte[] BuildAlignIntermediateCommand() => new byte[] { 0x4A, 0x0D };
        /// <summary>
        /// Returns bytes identical to BuildAlignMainCommand; each call allocates a new array, so
        /// callers may modify the result.
        /// </summary>
        public byte[] BuildExitAlignCommand()         => new byte[] { 0x35, 0x0D };

        public AlignmentResult DecodeAlignFrame(byte[] data, bool intermediate)
        {
            var r = new AlignmentResult();
            // Needs only two bytes, and any extra bytes are ignored; a shorter frame returns the
            // result as constructed.
            if (data.Length < 2) return r;
            byte a = data[0];
            byte b = data[1];

            if (intermediate)
            {
                // Cleared bits mean true. Bits 0 to 3 map to 1000, 660, 330 and 660 speed, and
                // bits 4 to 7 are not read. For example, a = 0x0E leaves only bit 0 clear, so only
                // Left1000 is true. Fields belonging to main mode stay as constructed.
                r.Left1000    = (a & 0x01) == 0;
                r.Left660     = (a & 0x02) == 0;
                r.Left330     = (a & 0x04) == 0;
                r.Left660Speed = (a & 0x08) == 0;
                r.Right1000   = (b & 0x01) == 0;
                r.Right660    = (b & 0x02) == 0;
                r.Right330    = (b & 0x04) == 0;
                r.Right660Speed = (b & 0x08) == 0;
            }
            else
            {
                // In main mode, bits 0, 1, 2, 4 and 5 map to finish, speed, 60, stage and
                // prestage, while bit 3 and bits 6 and 7 are not read. For example, a = 0x2F
                // clears only bit 4, so LeftStage is the only left flag set. Fields belonging to
                // intermediate mode stay as constructed.
                r.LeftFinish  = (a & 0x01) == 0;
                r.LeftSpeed   = (a & 0x02) == 0;
                r.Left60      = (a & 0x04) == 0;
                r.LeftStage   = (a & 0x10) == 0;  // inverted: 1=OFF
                r.LeftPrestage = (a & 0x20) == 0;
                // The right lane reads byte b with the same bit layout as the left lane's byte a.
                r.RightFinish  = (b & 0x01) == 0;
                r.RightSpeed   = (b & 0x02) == 0;
                r.Right60      = (b & 0x04) == 0;
                r.RightStage   = (b & 0x10) == 0;
                r.RightPrestage = (b & 0x20) == 0;
            }

            return r;
        }
    }

}
