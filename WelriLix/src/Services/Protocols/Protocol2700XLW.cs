/*
 * Every member of this class forwards its arguments unchanged to the static ProtocolCommon helper
 * of the same name, so the bytes built and the packets decoded come entirely from those helpers.
 * The class has no fields or state, so callers can use any builder at any time without setup. Only
 * Family and ClassifyPacket are virtual, which lets a subclass report its own family and change
 * how incoming data is classified while inheriting all command building and result decoding
 * unchanged.
 */
namespace WelriLix.Services.Protocols
{
    /// <summary>
    /// Baseline protocol implementation for Par 2700PC / XLW.
    /// Derived protocol families override individual methods where they differ.
    /// Method bodies delegate to <see cref="ProtocolCommon"/> helpers.
    /// </summary>
    public class Protocol2700XLW : IProtocol
    {
        /// <summary>
        /// Virtual so a subclass such as Protocol2750 can report its own family value in place of
        /// P2700.
        /// </summary>
        public virtual ProtocolFamily Family => ProtocolFamily.P2700;

        /// <summary>
        /// The "00" defaults for stg, go and timeout and the false flags are passed straight
        /// through; any formatting or validation of the dial-in strings happens in the helper.
        /// </summary>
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

        /// <summary>
        /// Returns an array of frames rather than one buffer, exactly as the helper built them; the
        /// optional display, prestage, trap, speed unit and half-track values keep their defaults
        /// unless the caller overrides them.
        /// </summary>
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
        /// Passes false for the includeWireless flag, the same flag that the Protocol2750 override
        /// sets to true, so this is the only point where the two families classify differently.
        /// </summary>
        public virtual PacketType ClassifyPacket(byte[] data) =>
            ProtocolCommon.ClassifyPacketBase(data, false);

        /// <summary>
        /// Not virtual, so every subclass decodes result packets exactly as the baseline does.
        /// </summary>
        public TimingResult DecodeResultPacket(byte[] rawData) =>
            ProtocolCommon.DecodeResultPacket(rawData);
    }
}
