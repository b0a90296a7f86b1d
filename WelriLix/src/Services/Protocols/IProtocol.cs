namespace WelriLix.Services.Protocols
{
    /// <summary>The timing-console families the program speaks to.</summary>
    public enum ProtocolFamily
    {
        /// <summary>2700 / XLW (wired).</summary>
        P2700,
        /// <summary>2750 wireless.</summary>
        P2750,
        /// <summary>2900 XLP.</summary>
        P2900XLP,
    }

    /// <summary>What a frame from the console is, as ClassifyPacket reads it.</summary>
    public enum PacketType
    {
        /// <summary>
        /// Listed first so default(PacketType), the value of any unset field, is Unknown rather
        /// than a real frame kind.
        /// </summary>
        Unknown,
        Ack,
        PortAckReply,
        VersionResponse,
        FinalResults,
        FinalResultsPcOnly,
        HalfTrackResults,
        RtDuringRun,
        DialInResponse,
        NoTree,
        StartButton,
        PcInquiry,
        ClearScoreboard,
        Alignment,
        AlignFrame,
        AlignError,
        RfStatus,
        RfStatusKeepalive,
    }

    /// <summary>The commands and decoders every console family shares.</summary>
    public interface IProtocol
    {
        /// <summary>
        /// Which console family the implementation targets; the 2750-only commands are on
        /// IProtocol2750.
        /// </summary>
        ProtocolFamily Family { get; }
        /// <summary>
        /// Dial-ins and the stage, go and timeout settings go in as strings; "00" is passed when a
        /// caller leaves them out.
        /// </summary>
        byte[] BuildTreeCommand(int treeType, string leftDialIn, string rightDialIn,
            bool autoStart = false, string stg = "00", string go = "00", string timeout = "00",
            bool scoreboardBlanking = false);
        byte[] BuildSetDialInCommand(int treeType, string leftDialIn, string rightDialIn, bool scoreboardBlanking = false);
        byte[] BuildClearCommand();
        byte[] BuildViolationCommand();
        byte[] BuildRecallCommand();
        byte[] BuildRecallPcOnlyCommand();
        byte[] BuildPrintCommand(int copies = 1);
        byte[] BuildVersionCommand();
        byte[] BuildPortCheckCommand();
        byte[] BuildPerfectRtCommand(int mode);
        /// <summary>
        /// Returns one byte array per command rather than a single frame, as BuildRunInfoCommands
        /// does.
        /// </summary>
        byte[][] BuildConfigCommands(string[] headerLines, byte reds, byte rt, byte lineFeeds,
            byte copies, string sixtyText, bool displayRT, bool displayDI, bool displayET,
            bool displaySpeed = false, int prestageMode = 0, int trapDistance = 1, int speedUnit = 0,
            int halfTrackEnd = 0);
        byte[][] BuildRunInfoCommands(string leftDriver, string rightDriver,
            string winBy, string className, string roundName, string pcTimestamp);
        byte[] BuildCountdownTimerCommand(int minutes, int seconds);
        byte[] BuildTimeOfDayCommand(int hours, int minutes);
        byte[] BuildRecallHalfTrackCommand();
        HalfTrackResult DecodeHalfTrackPacket(byte[] rawData);
        PacketType ClassifyPacket(byte[] data);
        TimingResult DecodeResultPacket(byte[] rawData);
    }

    /// <summary>The 2750 wireless console's own commands: alignment, reds, abort, RF status, brightness.</summary>
    public interface IProtocol2750 : IProtocol
    {
        byte[] BuildAlignmentModeCommand(int mode);
        byte[] BuildExitAlignmentCommand();
        AlignmentResult DecodeAlignment(byte[] data);
        byte[] BuildFlashRedsCommand();
        byte[] BuildStopFlashRedsCommand();
        byte[] BuildAbortRunCommand();
        byte[] BuildPcMonitorCommand();
        byte[] BuildRfQueryCommand();
        RfStatusResult DecodeRfStatus(byte[] data);
        byte[] BuildTreeBrightnessCommand(int level);
        byte[] BuildScoreboardBrightnessCommand(int brightness);
    }

    /// <summary>Sensor alignment on the wired 2900 XLP.</summary>
    public interface IProtocolWiredAlign
    {
        /// <summary>
        /// Not derived from IProtocol, so a wired 2900 XLP implementation has to implement both
        /// interfaces to offer alignment.
        /// </summary>
        byte[] BuildAlignMainCommand();
        byte[] BuildAlignIntermediateCommand();
        byte[] BuildExitAlignCommand();
        /// <summary>
        /// intermediate says which of the two align commands the frame answers, main or
        /// intermediate.
        /// </summary>
        AlignmentResult DecodeAlignFrame(byte[] data, bool intermediate);
    }
}
