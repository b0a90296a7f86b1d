/*
 * Tests the helpers and protocol objects that frame and decode timing-console traffic, then two
 * end-to-end paths over loopback sockets. TimingTests checks checksum framing and packet
 * classification offline, and then talks to the TimingConsole stub process through
 * TcpTimingTransport, switching protocol family once the version reply arrives.
 * RemoteRegistrationTests drives TcpServerService with plain HTTP GETs and checks both the reply
 * strings and what FileService has saved to disk.
 */
using System.Collections.Concurrent;
using WelriLix.Helpers;
using WelriLix.Services;
using WelriLix.Services.Protocols;
using Xunit;

namespace WelriLix.Tests;

public class TimingTests
{
    [Fact]
    public void Checksum_IsTheEightBitSumBeforeCr()
    {
        // CrcGen appends the low byte of the sum and a CR, so 0xF4 + 0x36 = 0x12A gives 0x2A.
        Assert.Equal(new byte[] { 0xF4, 0x36, 0x2A, 0x0D }, EncodingHelper.CrcGen(new byte[] { 0xF4, 0x36 }));
        // Here 0xF4 + 0x56 = 0x14A, so 0x4A is the matching byte and 0x4B must be rejected.
        Assert.True(EncodingHelper.CheckCrc(new byte[] { 0xF4, 0x56, 0x4A, 0x0D }));
        Assert.False(EncodingHelper.CheckCrc(new byte[] { 0xF4, 0x56, 0x4B, 0x0D }));
        // A sum that would read as CR flips the filler byte instead.
        var flipped = EncodingHelper.CrcGenTailFlip(new byte[] { 0xF4, 0x19, (byte)'0' });
        // Only the outcome is checked: the checksum byte is not CR and the frame still validates.
        Assert.NotEqual(0x0D, flipped[^2]);
        Assert.True(EncodingHelper.CheckCrc(flipped));
        Assert.Equal("ab", EncodingHelper.CheckForBadChars("a\tb\r\n"));
        Assert.Equal("ab", EncodingHelper.CheckForEqAnd("a=&b"));
    }

    [Fact]
    public void Classify_ReadsEachFrameKind()
    {
        IProtocol p2750 = ProtocolFactory.Create(ProtocolFamily.P2750);
        IProtocol p2700 = ProtocolFactory.Create(ProtocolFamily.P2700);
        // F builds the prefix, the command and `extra` zero bytes, and CrcGen then adds the
        // checksum and CR, so F(0xF4, '1') is four bytes long.
        byte[] F(byte prefix, char cmd, int extra = 0) => EncodingHelper.CrcGen([prefix, (byte)cmd, .. new byte[extra]]);

        Assert.Equal(PacketType.Ack, p2700.ClassifyPacket(F(0xF4, '1')));
        Assert.Equal(PacketType.PortAckReply, p2700.ClassifyPacket(F(0xF4, '6')));
        Assert.Equal(PacketType.VersionResponse, p2700.ClassifyPacket(F(0xF4, 'V')));
        Assert.Equal(PacketType.FinalResults, p2700.ClassifyPacket(F(0xF5, '3')));
        Assert.Equal(PacketType.HalfTrackResults, p2700.ClassifyPacket(F(0xF5, 'I')));
        Assert.Equal(PacketType.AlignFrame, p2700.ClassifyPacket(new byte[] { 0x41, 0x42, 0x0D }));
        // P2700 has no RF status kind, so even a full-length 'W' frame is Unknown there.
        Assert.Equal(PacketType.Unknown, p2700.ClassifyPacket(F(0xF4, 'W', 12)));
        Assert.Equal(PacketType.Alignment, p2750.ClassifyPacket(F(0xF4, 'A')));

        // An RF status frame with levels reaches the decoder; a short one is a keepalive.
        var rf = F(0xF4, 'W', 12);
        // Bytes 2 to 13 are the twelve level bytes between the two header bytes and the checksum.
        for (int i = 2; i < 14; i++) rf[i] = 5;
        // The slice drops the stale checksum and CR so CrcGen can recompute them over the new
        // levels.
        rf = EncodingHelper.CrcGen(rf[..14]);
        Assert.Equal(PacketType.RfStatus, p2750.ClassifyPacket(rf));
        Assert.Equal(PacketType.RfStatusKeepalive, p2750.ClassifyPacket(F(0xF4, 'W')));
        var levels = ((IProtocol2750)p2750).DecodeRfStatus(rf).Levels;
        Assert.Equal(5, levels["A"]);

        Assert.Equal(ProtocolFamily.P2900XLP, ProtocolFactory.DetectFamilyFromVersion("J.10", ProtocolFamily.P2750));
        Assert.Equal(ProtocolFamily.P2700, ProtocolFactory.DetectFamilyFromVersion("J.41", ProtocolFamily.P2700));
        // An empty revision string yields no family, not the fallback family passed in.
        Assert.Null(ProtocolFactory.DetectFamilyFromVersion("", ProtocolFamily.P2700));
    }

    [Fact]
    public void TcpConsole_ConnectDetectStartTreeAndDecodeResult()
    {
        int port = LoopbackHttpHost.FreePort();
        using var stub = new StubProcess("TimingConsole", "--port", port.ToString(), "--family", "2900");
        // AutoReconnect is off so the transport does not open a new connection by itself during
        // the test.
        using var transport = new TcpTimingTransport { AutoReconnect = false };
        var frames = new BlockingCollection<byte[]>();
        transport.DataReceived += frames.Add;
        int rawBytes = 0;
        transport.RawDataReceived += chunk => Interlocked.Add(ref rawBytes, chunk.Length);
        Assert.True(transport.Open($"127.0.0.1:{port}"));
        // Each reply must arrive within 5 seconds; otherwise the test fails with a
        // TimeoutException.
        byte[] Next() => frames.TryTake(out var f, 5000) ? f : throw new TimeoutException();

        IProtocol protocol = ProtocolFactory.Create(ProtocolFamily.P2750);
        transport.Write(protocol.BuildPortCheckCommand());
        Assert.Equal(PacketType.PortAckReply, protocol.ClassifyPacket(Next()));
        // RawDataReceived fires for every chunk before framing, so it must have counted bytes by
        // the time the first frame arrives.
        Assert.True(Volatile.Read(ref rawBytes) > 0);

        transport.Write(protocol.BuildVersionCommand());
        var version = Next();
        Assert.Equal(PacketType.VersionResponse, protocol.ClassifyPacket(version));
        // The stub was started as a 2900 console, so the P2750 object used for the handshake is
        // replaced by the family that the version reply reports.
        var family = ProtocolFactory.DetectFamilyFromVersion(ProtocolFactory.ParseChipRevision(version), ProtocolFamily.P2750);
        Assert.Equal(ProtocolFamily.P2900XLP, family);
        protocol = ProtocolFactory.Create(family!.Value);

        transport.Write(protocol.BuildTreeCommand('1', "9.500", "10.250"));
        // A tree command is answered with an Ack, then the half-track frame, then the final
        // results, in that order.
        Assert.Equal(PacketType.Ack, protocol.ClassifyPacket(Next()));
        var half = Next();
        Assert.Equal(PacketType.HalfTrackResults, protocol.ClassifyPacket(half));
        Assert.Equal("6.087", protocol.DecodeHalfTrackPacket(half).Left660ET);
        var final = Next();
        Assert.Equal(PacketType.FinalResults, protocol.ClassifyPacket(final));
        var result = protocol.DecodeResultPacket(final);
        Assert.Equal(("9.512", "10.284"), (result.LeftET, result.RightET));
        Assert.Equal(("9.500", "10.250"), (result.LeftDialIn, result.RightDialIn));
        Assert.Equal("135.50", result.LeftSpeed);
        Assert.True(result.LeftWin);
        Assert.False(result.RightWin);
    }
}

public class RemoteRegistrationTests
{
    [Fact]
    public async Task RemoteRegistration_AddListAndUpdateQueue()
    {
        var folder = Path.Combine(Path.GetTempPath(), "welrilix-remote-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        var files = new FileService(folder);
        using var server = new TcpServerService(files);
        int port = LoopbackHttpHost.FreePort();
        server.Start(port);
        using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}/") };

        // The first name arrives URL-decoded as "Ann Lee", and lastname carries "12".
        Assert.Equal("?actreq=add&status=ok&",
            await http.GetStringAsync("?actreq=add&selClass=Pro&firstname=Ann%20Lee&lastname=12&index=9.5"));
        // The list gives the driver as lastname, comma, firstname, together with a count.
        Assert.Equal("?actreq=getlist&selDvr=12, Ann Lee&dvrCount=1&", await http.GetStringAsync("?actreq=getlist&selClass=Pro"));

        var queue = await http.GetStringAsync("?actreq=updque&class1L=Pro&name1L=Ann&name1R=Bo&idx1L=9.5&idx1R=10");
        // The reply fills class1R from class1L and pads the indexes to three decimals; only this
        // first slot's prefix is compared.
        const string firstSlot = "?actreq=updque&class1L=Pro&class1R=Pro&name1L=Ann&name1R=Bo&idx1L=9.500&idx1R=10.000&class2L=";
        Assert.Equal(firstSlot, queue[..firstSlot.Length]);
        // The update must also be saved, which is checked by reading the queue back through
        // FileService.
        Assert.Equal("Bo", files.LoadStagingQueue().Slots[0].RightDriver);
        server.Stop();
        Directory.Delete(folder, true);
    }
}
