/*
 * Checks two network outputs against a TcpListener bound to port 0 on loopback, so the operating
 * system picks a free port. The scoreboard test also has the service write a JSON file in the temp
 * folder, and the live timing test reads the pipe-delimited stream and writes a reply back.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using VelbeTia.Scoreboard;
using WelriLix.Models;
using WelriLix.Services;
using Xunit;

namespace WelriLix.Tests;

public class OutputTests
{
    /// <summary>
    /// Every field except name, ET and the win flag is fixed text, so only those differ between
    /// lanes.
    /// </summary>
    private static LaneSnapshot Lane(string name, string et, bool win) =>
        new(name, "9.500", "0.045", "1.320", "", "", "", "", "", et, "135.50", false, false, win);

    private static async Task<string> ReadAll(TcpListener listener)
    {
        using var client = await listener.AcceptTcpClientAsync().WaitAsync(TimeSpan.FromSeconds(5));
        var buf = new byte[1024];
        // Takes a single read, so the whole message is expected in it; the five-second limits make
        // a silent service fail the test instead of hanging it.
        int n = await client.GetStream().ReadAsync(buf).AsTask().WaitAsync(TimeSpan.FromSeconds(5));
        return Encoding.ASCII.GetString(buf, 0, n);
    }

    [Fact]
    public async Task Scoreboard_WritesTheFileAndTheTcpTemplate()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var file = Path.Combine(Path.GetTempPath(), "welrilix-sb-" + Guid.NewGuid().ToString("N") + ".json");
        using var output = new ScoreboardOutputService();
        output.Configure(new AppConfiguration
        {
            ScoreboardOutFileEnabled = true, ScoreboardOutFilePath = file, ScoreboardOutFileFormat = "Json",
            ScoreboardOutTcpEnabled = true, ScoreboardOutTcpHost = "127.0.0.1",
            ScoreboardOutTcpPort = ((IPEndPoint)listener.LocalEndpoint).Port, ScoreboardOutSerialFormat = "{LET},{RET}\r\n",
        });
        var general = new GeneralSnapshot("Super Pro", "Eliminations", "Finished", "0.022", "Left", "Spring", "", 1, "R1",
            new StagingPair("", "", "", "", ""));
        output.Publish(Lane("Ann Lee", "9.512", true), Lane("Bo Ray", "10.284", false), general, force: true);

        Assert.Equal("9.512,10.284\r\n", await ReadAll(listener));
        // The file can appear after the TCP send, so it is polled up to 50 times at 100 ms, five
        // seconds in all.
        for (int i = 0; i < 50 && !File.Exists(file); i++) await Task.Delay(100);
        Assert.Contains("Ann Lee", File.ReadAllText(file));
        File.Delete(file);
        listener.Stop();
    }

    [Fact]
    public async Task LiveTiming_SendsTheStreamAndReturnsTheAnswer()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var service = new LiveTimingService();
        var stream = service.BuildStream(new LiveTimingData { ClassName = "Pro", LeftName = "Ann", LeftET = "9.512" });
        var send = service.SendStreamAsync("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port, stream);

        using (var client = await listener.AcceptTcpClientAsync().WaitAsync(TimeSpan.FromSeconds(5)))
        {
            var buf = new byte[4096];
            int n = await client.GetStream().ReadAsync(buf);
            var got = Encoding.Latin1.GetString(buf, 0, n);
            // A class name given once fills both lclass and rclass, and an unset number goes out
            // empty.
            Assert.StartsWith("[lclass=Pro|rclass=Pro|lnumber=|lname=Ann|", got);
            Assert.Contains("|let=9.512|", got);
            await client.GetStream().WriteAsync(Encoding.ASCII.GetBytes("OK"));
            Assert.Equal("OK", await send);
        }
        listener.Stop();
    }
}
