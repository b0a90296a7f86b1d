// STAND-IN: the timing console (a 2700/XLW, 2750 wireless or 2900 XLP device), which can't be had
// here. It listens on a TCP port on 127.0.0.1 and speaks the console's framing as WelriLix reads
// it: frames end in CR, and F4/F5 frames carry an 8-bit sum before the CR. It acks the port check
// and every command, answers the version query for the chosen family, and answers a tree start
// with a half-track frame and a result frame built from the dial-ins it was sent.
//
//   dotnet run --project stubs/TimingConsole -- [--port 5000] [--family 2700|2750|2900]
using System.Net;
using System.Net.Sockets;
using System.Text;

int port = 5000;
string family = "2750";
for (int i = 0; i + 1 < args.Length; i += 2)
{
    if (args[i] == "--port") port = int.Parse(args[i + 1]);
    else if (args[i] == "--family") family = args[i + 1];
}
string revision = family switch { "2700" => "J.32", "2900" => "J.10", _ => "J.41" };

var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine($"Timing console stand-in ({family}, firmware {revision}) on 127.0.0.1:{port}");
while (true)
{
    var client = await listener.AcceptTcpClientAsync();
    _ = Task.Run(() => Serve(client));
}

async Task Serve(TcpClient client)
{
    using var _ = client;
    var stream = client.GetStream();
    var pending = new List<byte>();
    var buf = new byte[1024];
    int n;
    while ((n = await stream.ReadAsync(buf)) > 0)
    {
        pending.AddRange(buf.AsSpan(0, n).ToArray());
        int cr;
        while ((cr = pending.IndexOf(0x0D)) >= 0)
        {
            var frame = pending.GetRange(0, cr).ToArray();
            pending.RemoveRange(0, cr + 1);
            if (frame.Length < 2) continue;
            foreach (var reply in Answer(frame))
                await stream.WriteAsync(reply);
        }
    }
}

IEnumerable<byte[]> Answer(byte[] frame)
{
    if (frame[0] != 0xF4) yield break;
    switch ((char)frame[1])
    {
        case '6':
            yield return Frame(0xF4, '6', []);
            break;
        case 'V':
            yield return Frame(0xF4, 'V', Encoding.ASCII.GetBytes(revision));
            break;
        case '2':
            // Tree start: F4 '2' type, left dial-in (5 digits), right dial-in (5 digits), ...
            yield return Frame(0xF4, '1', []);
            int left = int.Parse(Encoding.ASCII.GetString(frame, 3, 5));
            int right = int.Parse(Encoding.ASCII.GetString(frame, 8, 5));
            yield return Frame(0xF5, 'I', Bcd(HalfTrackDigits(left + 12, right + 34)));
            yield return Frame(0xF5, '3', Bcd(ResultDigits(left, right)));
            break;
        default:
            yield return Frame(0xF4, '1', []);
            break;
    }
}

// Times are thousandths of a second, speeds hundredths of a mph, as 5 digits each.
static string D(int value, int width = 5) => value.ToString().PadLeft(width, '0');

static string ResultDigits(int leftDial, int rightDial)
{
    int leftEt = leftDial + 12, rightEt = rightDial + 34;
    // Left wins (the smaller margin over its dial-in); flag bit 0 = win.
    return D(leftEt) + D(rightEt) + D(13550) + D(13275) + D(45, 4) + D(62, 4)
         + D(1320) + D(1351) + D(leftDial) + D(rightDial) + "10" + "00" + "77";
}

static string HalfTrackDigits(int leftEt, int rightEt)
    => D(leftEt * 64 / 100) + D(rightEt * 64 / 100) + D(10820) + D(10710)
     + D(leftEt * 38 / 100) + D(rightEt * 38 / 100) + D(0) + D(0) + D(0) + D(0) + "0000";

static byte[] Bcd(string digits)
{
    var bytes = new byte[digits.Length / 2];
    for (int i = 0; i < bytes.Length; i++)
        bytes[i] = (byte)((digits[2 * i] - '0') * 16 + (digits[2 * i + 1] - '0'));
    return bytes;
}

static byte[] Frame(byte prefix, char cmd, byte[] body)
{
    var frame = new List<byte> { prefix, (byte)cmd };
    frame.AddRange(body);
    int sum = 0;
    foreach (var b in frame) sum += b;
    frame.Add((byte)sum);
    frame.Add(0x0D);
    return frame.ToArray();
}
