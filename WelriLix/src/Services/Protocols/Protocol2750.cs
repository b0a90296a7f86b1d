/*
 * Extends the baseline command set with wireless-only frames for alignment, red flashing, run
 * abort, PC monitoring, RF queries and tree and scoreboard brightness, plus decoders for the
 * alignment and RF status replies. Most builders pass a prefix byte (0xF4, or 0xF5 for scoreboard
 * brightness), a command byte and an optional data byte to EncodingHelper.CrcGen and return its
 * output. Two builders join two such CrcGen frames into one buffer, and the RF query is written
 * out in full without CrcGen. Both decoders return a freshly constructed result with nothing set
 * when the input is too short, rather than throwing.
 */
using System;
using WelriLix.Helpers;

namespace WelriLix.Services.Protocols
{
    /// <summary>
    /// Protocol implementation for Par 2750PC — wireless system.
    /// Inherits baseline behaviour from <see cref="Protocol2700XLW"/> and overrides
    /// the methods where the 2750 firmware diverges.
    /// </summary>
    public class Protocol2750 : Protocol2700XLW, IProtocol2750
    {
        public override ProtocolFamily Family => ProtocolFamily.P2750;

        /// <summary>
        /// Turns on wireless classification in the shared helper; all other inherited decoding
        /// stays the baseline's.
        /// </summary>
        public override PacketType ClassifyPacket(byte[] data)
        {
            return ProtocolCommon.ClassifyPacketBase(data, includeWireless: true);
        }

        /// <summary>
        /// Adds 48, the ASCII code of '0', so mode 0 through 9 becomes the digit '0' through '9';
        /// mode 2 sends 0x32. No clamp is applied, and the unchecked byte cast wraps larger values.
        /// </summary>
        public byte[] BuildAlignmentModeCommand(int mode)
        {
            return EncodingHelper.CrcGen(new[] { (byte)0xF4, (byte)0x41, (byte)(48 + mode) });
        }

        public byte[] BuildExitAlignmentCommand()
        {
            // Sends 'X' followed by 'C' as a single concatenated command.
            byte[] xPart = EncodingHelper.CrcGen(new[] { (byte)0xF4, (byte)0x58 });
            byte[] cPart = EncodingHelper.CrcGen(new[] { (byte)0xF4, (byte)0x43 });
            // Each part keeps the CRC that CrcGen gave it, so the buffer holds two complete frames
            // back to back, not one frame covering both commands.
            byte[] combined = new byte[xPart.Length + cPart.Length];
            System.Buffer.BlockCopy(xPart, 0, combined, 0, xPart.Length);
            System.Buffer.BlockCopy(cPart, 0, combined, xPart.Length, cPart.Length);
            return combined;
        }

        public AlignmentResult DecodeAlignment(byte[] data)
        {
            var r = new AlignmentResult();
            // At least 7 bytes are required even though only indices 2 to 5 are read; shorter
            // input returns the untouched result.
            if (data.Length < 7) return r;

            // Bytes 2 and 3 hold the left lane and bytes 4 and 5 the right lane, with the same
            // layout for each lane. The top five bits of the first byte are prestage, stage, 60,
            // 330 and 660, and the top five bits of the second byte are 660 speed, 1000, 1000
            // speed, speed and finish; the low three bits are ignored. A set bit means true, so b2
            // = 0xC0 sets only LeftPrestage and LeftStage.
            byte b2 = data[2];
            byte b3 = data[3];
            byte b4 = data[4];
            byte b5 = data[5];

            r.LeftPrestage = (b2 & 0x80) != 0;
            r.LeftStage    = (b2 & 0x40) != 0;
            r.Left60       = (b2 & 0x20) != 0;
            r.Left330      = (b2 & 0x10) != 0;
            r.Left660      = (b2 & 0x08) != 0;

            r.Left660Speed = (b3 & 0x80) != 0;
            r.Left1000     = (b3 & 0x40) != 0;
            r.Left1000Speed= (b3 & 0x20) != 0;
            r.LeftSpeed    = (b3 & 0x10) != 0;
            r.LeftFinish   = (b3 & 0x08) != 0;

            r.RightPrestage = (b4 & 0x80) != 0;
            r.RightStage    = (b4 & 0x40) != 0;
            r.Right60       = (b4 & 0x20) != 0;
            r.Right330      = (b4 & 0x10) != 0;
            r.Right660      = (b4 & 0x08) != 0;

            r.Right660Speed = (b5 & 0x80) != 0;
            r.Right1000     = (b5 & 0x40) != 0;
            r.Right1000Speed= (b5 & 0x20) != 0;
            r.RightSpeed    = (b5 & 0x10) != 0;
            r.RightFinish   = (b5 & 0x08) != 0;

            return r;
        }

        public byte[] BuildFlashRedsCommand()
        {
            return EncodingHelper.CrcGen(new[] { (byte)0xF4, (byte)0x46 });
        }

        /// <summary>
        /// Built the same way as the exit alignment pair: the 0x46 frame that BuildFlashRedsCommand
        /// sends, followed by a 0x43 frame, each with its own CRC.
        /// </summary>
        public byte[] BuildStopFlashRedsCommand()
        {
            byte[] flashPart = EncodingHelper.CrcGen(new[] { (byte)0xF4, (byte)0x46 });
            byte[] singleFlashPart = EncodingHelper.CrcGen(new[] { (byte)0xF4, (byte)0x43 });
            byte[] combined = new byte[flashPart.Length + singleFlashPart.Length];
            Buffer.BlockCopy(flashPart, 0, combined, 0, flashPart.Length);
            Buffer.BlockCopy(singleFlashPart, 0, combined, flashPart.Length, singleFlashPart.Length);
            return combined;
        }

        /// <summary>
        /// These are the same bytes as the first half of BuildExitAlignmentCommand.
        /// </summary>
        public byte[] BuildAbortRunCommand()
        {
            return EncodingHelper.CrcGen(new[] { (byte)0xF4, (byte)0x58 });
        }

        public byte[] BuildPcMonitorCommand()
        {
            return EncodingHelper.CrcGen(new[] { (byte)0xF4, (byte)0x50 });
        }

        public byte[] BuildRfQueryCommand()
        {
            return new byte[] { 0xF4, 0x57, 0x0D }; // No CRC appended
        }

        public RfStatusResult DecodeRfStatus(byte[] data)
        {
            var r = new RfStatusResult();
            // Replies shorter than 13 bytes yield a result with no levels filled in.
            if (data.Length < 13) return r;

            var keys = new[] { "A", "B", "C", "D", "E", "F", "G", "H", "J", "L" };
            // Level bytes are read from index 3 upward, and the last two bytes are never read.
            // With exactly 13 bytes, Length - 2 is 11, so i stops at 7 and only keys A to H are
            // filled. It takes 15 bytes to fill all ten keys through L.
            for (int i = 0; i < 10 && (i + 3) < data.Length - 2; i++)
            {
                var val = data[i + 3];
                r.Levels[keys[i]] = val;
            }
            return r;
        }

        public byte[] BuildTreeBrightnessCommand(int level)
        {
            // Level is sent literally as the data byte (01 = dim ... 08 = bright).
            byte val = (byte)Math.Clamp(level, 1, 8);
            // The level is clamped first, so 0 sends 0x01 and 12 sends 0x08; unlike the scoreboard
            // command, no 48 offset is added.
            return EncodingHelper.CrcGen(new[] { (byte)0xF4, (byte)0x42, val });
        }

        public byte[] BuildScoreboardBrightnessCommand(int brightness)
        {
            // After clamping, the value is shifted into the ASCII digits '1' to '8', so brightness
            // 5 sends 0x35. This command uses prefix 0xF5 and command byte 0xA8 instead of the
            // 0xF4 prefix.
            byte val = (byte)(48 + Math.Clamp(brightness, 1, 8));
            return EncodingHelper.CrcGen(new[] { (byte)0xF5, (byte)0xA8, val });
        }
    }

}
