using System.Linq;
using System.Text;

namespace WelriLix.Helpers
{
    /// <summary>
    /// Console frame checksums and the text clean-up applied to names and custom fields before
    /// they go into data lines and remote-registration requests.
    /// </summary>
    public static class EncodingHelper
    {
        private const byte Cr = 0x0D;

        /// <summary>8-bit sum of the bytes.</summary>
        private static byte Sum(byte[] data, int count)
        {
            int sum = 0;
            for (int i = 0; i < count; i++) sum += data[i];
            return (byte)sum;
        }

        /// <summary>The frame as sent: the bytes, their 8-bit sum, then CR.</summary>
        public static byte[] CrcGen(byte[] data)
        {
            var frame = new byte[data.Length + 2];
            data.CopyTo(frame, 0);
            frame[^2] = Sum(data, data.Length);
            frame[^1] = Cr;
            return frame;
        }

        public static byte[] CrcGen(string command) => CrcGen(Encoding.ASCII.GetBytes(command));

        /// <summary>
        /// As <see cref="CrcGen(byte[])"/> for config and run-info frames, whose last byte is a
        /// filler: when the sum would come out as CR (which ends a frame) the filler's low bit is
        /// flipped, so the checksum never reads as the end of the frame.
        /// </summary>
        public static byte[] CrcGenTailFlip(byte[] data)
        {
            var copy = (byte[])data.Clone();
            if (copy.Length > 0 && Sum(copy, copy.Length) == Cr) copy[^1] ^= 1;
            return CrcGen(copy);
        }

        /// <summary>True when a received frame (bytes, checksum, CR) carries the right checksum.</summary>
        public static bool CheckCrc(byte[] packet)
        {
            if (packet.Length < 3) return false;
            int end = packet[^1] == Cr ? packet.Length - 1 : packet.Length;
            return Sum(packet, end - 1) == packet[end - 1];
        }

        /// <summary>Drops tabs, line breaks and other control characters, which would split a data line.</summary>
        public static string CheckForBadChars(string? text)
            => new string((text ?? string.Empty).Where(c => !char.IsControl(c)).ToArray());

        public static bool CheckForNonBlank(string? text) => !string.IsNullOrWhiteSpace(text);

        /// <summary>Drops '=' and '&amp;', which separate the fields of a remote-registration request.</summary>
        public static string CheckForEqAnd(string? text)
            => new string(CheckForBadChars(text).Where(c => c != '=' && c != '&').ToArray());
    }
}
