/*
 * Turns one race pair's results into text for outside timing systems and sends the bracketed form
 * over TCP. FromRaceState gathers loose race-state strings into a LiveTimingData, splitting each
 * driver entry into number and name and mapping the operating mode to a round label. BuildStream
 * or BuildHttpQuery then flattens that object into one string, and SendStreamAsync writes it and
 * waits briefly for a reply. Send outcomes go to the Log event instead of being thrown, and the
 * class keeps no other state, so its methods can be called in any order.
 */
using System.Net.Sockets;
using System.Text;

namespace WelriLix.Services;

public class LiveTimingService
{
    /// <summary>
    /// Raised with short status text from SendStreamAsync; with no subscriber the messages are
    /// simply dropped.
    /// </summary>
    public event Action<string>? Log;

    // Stream format: [lclass=...|rclass=...|...]
    public string BuildStream(LiveTimingData data)
    {
        var sb = new StringBuilder();
        sb.Append('[');
        // Both lanes get the same class because LiveTimingData holds a single ClassName; every
        // value is inserted as it is, without escaping.
        sb.Append($"lclass={data.ClassName}|rclass={data.ClassName}");
        sb.Append($"|lnumber={data.LeftNumber}|lname={data.LeftName}");
        sb.Append($"|rnumber={data.RightNumber}|rname={data.RightName}");
        sb.Append($"|lredlight={data.LeftRedLight}");
        sb.Append($"|l60et={data.Left60}|l330et={data.Left330}");
        sb.Append($"|lmidspeed={data.Left660Speed}|lmidet={data.Left660}");
        sb.Append($"|l1kspeed={data.Left1000Speed}|l1ket={data.Left1000}");
        sb.Append($"|lspeed={data.LeftSpeed}|let={data.LeftET}|lwinner={data.LeftWinner}");
        sb.Append($"|rredlight={data.RightRedLight}");
        sb.Append($"|r60et={data.Right60}|r330et={data.Right330}");
        sb.Append($"|rmidspeed={data.Right660Speed}|rmidet={data.Right660}");
        sb.Append($"|r1kspeed={data.Right1000Speed}|r1ket={data.Right1000}");
        sb.Append($"|rspeed={data.RightSpeed}|ret={data.RightET}|rwinner={data.RightWinner}");
        sb.Append($"|margin={data.Margin}|round={data.Round}");
        // Time of day uses the local 24-hour clock, so 2:05:09 pm is written with a time part of
        // "14:05:09", and the closing bracket ends the frame.
        sb.Append($"|tod={data.TimeOfDay:yyyy-MM-dd HH:mm:ss}]");
        return sb.ToString();
    }

    // HTTP query format
    public string BuildHttpQuery(LiveTimingData data, string clubName, string eventDate, string apiKey)
    {
        var sb = new StringBuilder();
        // Values are appended without URL encoding, so a name containing '&' or a space reaches
        // the receiver exactly as given.
        sb.Append($"clubname={clubName}&eventdate={eventDate}&apikey={apiKey}");
        sb.Append($"&rt={data.LeftRT}&redlight={data.LeftRedLight}&dialin={data.LeftDialIn}");
        sb.Append($"&breakout={data.LeftBreakout}&run60ft={data.Left60}");
        // The secNft keys carry speeds and the secNet keys carry elapsed times: Left660Speed goes
        // to sec2ft and Left660 to sec2et, unlike the midspeed/midet names in the stream format.
        sb.Append($"&sec1et={data.Left330}&sec2ft={data.Left660Speed}&sec2et={data.Left660}");
        sb.Append($"&sec3ft={data.Left1000Speed}&sec3et={data.Left1000}");
        sb.Append($"&sec4ft={data.LeftSpeed}&sec4et={data.LeftET}&winner={data.LeftWinner}");
        sb.Append($"&rrt={data.RightRT}&rredlight={data.RightRedLight}&rdialin={data.RightDialIn}");
        sb.Append($"&rbreakout={data.RightBreakout}&rrun60ft={data.Right60}");
        sb.Append($"&rsec1et={data.Right330}&rsec2ft={data.Right660Speed}&rsec2et={data.Right660}");
        sb.Append($"&rsec3ft={data.Right1000Speed}&rsec3et={data.Right1000}");
        sb.Append($"&rsec4ft={data.RightSpeed}&rsec4et={data.RightET}&rwinner={data.RightWinner}");
        sb.Append($"&margin={data.Margin}&round={data.Round}");
        sb.Append($"&class={data.ClassName}&rclass={data.ClassName}");
        sb.Append($"&number={data.LeftNumber}&lastname={data.LeftName}");
        sb.Append($"&rnumber={data.RightNumber}&rlastname={data.RightName}");
        // eventid is always sent empty.
        sb.Append($"&eventid=&tod={data.TimeOfDay:yyyy-MM-dd HH:mm:ss}");
        return sb.ToString();
    }

    // Send to timing stream over TCP
    public async Task<string?> SendStreamAsync(string host, int port, string data, CancellationToken ct = default)
    {
        try
        {
            using var client = new TcpClient();
            // Each call opens its own connection and disposes it on return, so nothing carries
            // over between sends.
            await client.ConnectAsync(host, port, ct);

            using var stream = client.GetStream();
            stream.ReadTimeout = 3000;
            stream.WriteTimeout = 3000;

            // Latin1 writes one byte per character; characters above U+00FF are replaced with '?'.
            var bytes = Encoding.Latin1.GetBytes(data);
            await stream.WriteAsync(bytes, ct);

            var buffer = new byte[4096];
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The linked source cancels on the caller's token or after 3 s, whichever comes first;
            // both cases land in the catch below and are logged as a timeout.
            cts.CancelAfter(3000);
            try
            {
                // Only the first chunk the socket delivers is returned, at most 4096 bytes.
                var read = await stream.ReadAsync(buffer, cts.Token);
                if (read > 0)
                {
                    var response = Encoding.Latin1.GetString(buffer, 0, read);
                    // Only the first 100 characters are logged, but the whole reply is returned.
                    Log?.Invoke($"Stream response: {response[..Math.Min(100, response.Length)]}");
                    return response;
                }
            }
            catch (OperationCanceledException)
            {
                Log?.Invoke("Stream response timeout");
            }
            // Null here means the peer closed without replying or the wait ran out.
            return null;
        }
        catch (Exception ex)
        {
            // Connect and write failures, including cancellation of ct during ConnectAsync, end
            // here and are logged as send errors.
            Log?.Invoke($"Stream send error: {ex.Message}");
            return null;
        }
    }

    // Build stream data from race state
    public static LiveTimingData FromRaceState(
        string className, string operatingMode,
        string leftName, string rightName,
        string leftET, string rightET, string leftSpeed, string rightSpeed,
        string leftRT, string rightRT, string leftDialIn, string rightDialIn,
        string left60, string right60, string left330, string right330,
        string left660, string right660, string left660Speed, string right660Speed,
        string left1000, string right1000, string left1000Speed, string right1000Speed,
        string leftRedLight, string rightRedLight,
        string leftBreakout, string rightBreakout,
        string leftWinner, string rightWinner, string margin)
    {
        // Parse "{Number}, {LastName}" format
        ParseDriverName(leftName, out var lNumber, out var lName);
        // "412, Smith" gives number "412" and name "Smith"; see ParseDriverName for the other
        // shapes.
        ParseDriverName(rightName, out var rNumber, out var rName);

        // "Manual" becomes a single space and other modes pass through, except the three listed,
        // which collapse to one label: "Chicago" gives "Eliminations", while "Qualifying" stays
        // "Qualifying".
        var round = operatingMode == "Manual" ? " " : operatingMode;
        if (round is "Chicago" or "Single" or "CSnoladder") round = "Eliminations";

        // Replace removes every " Class" occurrence, so "Super Pro Class" becomes "Super Pro";
        // TimeOfDay is stamped with the local clock at this call.
        return new LiveTimingData
        {
            ClassName = className.Replace(" Class", ""),
            Round = round,
            LeftNumber = lNumber,
            LeftName = lName,
            RightNumber = rNumber,
            RightName = rName,
            LeftET = leftET,
            RightET = rightET,
            LeftSpeed = leftSpeed,
            RightSpeed = rightSpeed,
            LeftRT = leftRT,
            RightRT = rightRT,
            LeftDialIn = leftDialIn,
            RightDialIn = rightDialIn,
            Left60 = left60,
            Right60 = right60,
            Left330 = left330,
            Right330 = right330,
            Left660 = left660,
            Right660 = right660,
            Left660Speed = left660Speed,
            Right660Speed = right660Speed,
            Left1000 = left1000,
            Right1000 = right1000,
            Left1000Speed = left1000Speed,
            Right1000Speed = right1000Speed,
            LeftRedLight = leftRedLight,
            RightRedLight = rightRedLight,
            LeftBreakout = leftBreakout,
            RightBreakout = rightBreakout,
            LeftWinner = leftWinner,
            RightWinner = rightWinner,
            Margin = margin,
            TimeOfDay = DateTime.Now
        };
    }

    /// <summary>
    /// Checks the entry in a fixed order: comma split, then the literal "BYE", then a "Next Up"
    /// placeholder, then a bare name.
    /// </summary>
    private static void ParseDriverName(string fullName, out string number, out string name)
    {
        // Format: "{Number}, {LastName}"
        var commaIdx = fullName.IndexOf(',');
        // The split is at the first comma and needs at least one character before it: "12, Smith,
        // Jr" gives "12" and "Smith, Jr", while ", Smith" falls through to the last branch with an
        // empty number.
        if (commaIdx > 0)
        {
            number = fullName[..commaIdx].Trim();
            name = fullName[(commaIdx + 1)..].Trim();
        }
        else if (fullName == "BYE")
        {
            number = "BYE";
            name = "BYE";
        }
        else if (fullName.StartsWith("Next Up"))
        {
            // Any placeholder text containing "Left" maps to "L-none", and every other one to
            // "R-none"; the same value fills both fields.
            number = fullName.Contains("Left") ? "L-none" : "R-none";
            name = number;
        }
        else
        {
            // Without a comma or a known placeholder, the whole text becomes the name and no
            // number is sent.
            number = string.Empty;
            name = fullName;
        }
    }
}

// Data sent to timing systems
public class LiveTimingData
{
    public string ClassName { get; set; } = string.Empty;
    public string Round { get; set; } = string.Empty;
    public string LeftNumber { get; set; } = string.Empty;
    public string LeftName { get; set; } = string.Empty;
    public string RightNumber { get; set; } = string.Empty;
    public string RightName { get; set; } = string.Empty;
    public string LeftET { get; set; } = string.Empty;
    public string RightET { get; set; } = string.Empty;
    public string LeftSpeed { get; set; } = string.Empty;
    public string RightSpeed { get; set; } = string.Empty;
    public string LeftRT { get; set; } = string.Empty;
    public string RightRT { get; set; } = string.Empty;
    public string LeftDialIn { get; set; } = string.Empty;
    public string RightDialIn { get; set; } = string.Empty;
    public string Left60 { get; set; } = string.Empty;
    public string Right60 { get; set; } = string.Empty;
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
    /// Red light and breakout flags default to "NO", so an unset flag still sends a value, while
    /// the other fields default to empty.
    /// </summary>
    public string LeftRedLight { get; set; } = "NO";
    public string RightRedLight { get; set; } = "NO";
    public string LeftBreakout { get; set; } = "NO";
    public string RightBreakout { get; set; } = "NO";
    public string LeftWinner { get; set; } = string.Empty;
    public string RightWinner { get; set; } = string.Empty;
    public string Margin { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to the moment the object is created; FromRaceState overwrites it with its own
    /// timestamp.
    /// </summary>
    public DateTime TimeOfDay { get; set; } = DateTime.Now;
}
