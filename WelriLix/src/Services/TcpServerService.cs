/*
 * Serves a small HTTP-style text protocol for remote edits to drivers and to the staging queue.
 * Start opens a listener and runs an accept loop that hands each connection to HandleClientAsync.
 * That method does one read, splits the query into parallel name and value lists, dispatches on
 * actreq and writes one plain-text reply before closing. Handlers load the full driver list from
 * FileService, change it and save it whole. Log and RequestReceived are raised from these
 * background tasks.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using WelriLix.Data;
using WelriLix.Helpers;
using WelriLix.Models;

namespace WelriLix.Services;

public class TcpServerService : IDisposable {
    private TcpListener? _listener;
    private CancellationTokenSource? _cts;
    private readonly FileService _fileService;
    /// <summary>
    /// Optional; when it is null, initapp answers with a default AppConfiguration.
    /// </summary>
    private DatabaseService? _database;
    private int _port;

    public event Action<string>? Log;
    public event Action<string, string>? RequestReceived;

    /// <summary>
    /// True only between a successful Start and the next Stop; a failed Start leaves it false.
    /// </summary>
    public bool IsRunning => _listener != null;
    public int Port => _port;

    public TcpServerService(FileService fileService) {
        _fileService = fileService;
    }

    public DatabaseService? Database { get => _database; set => _database = value; }

    public void Start(int port) {
        // Stopping first releases any previous listener, so Start can be called again to change
        // ports.
        Stop();
        _port = port;
        _cts = new CancellationTokenSource();

        try {
            _listener = new TcpListener(IPAddress.Any, port);
            _listener.Start();
            Log?.Invoke($"TCP server started on port {port}");
            // The accept loop is not awaited, so Start returns once the port is bound.
            _ = AcceptClientsAsync(_cts.Token);
        } catch (Exception ex) {
            Log?.Invoke($"TCP server failed to start: {ex.Message}");
            _listener = null;
        }
    }

    public void Stop() {
        // Cancelling before stopping the listener lets the accept loop see the token as cancelled
        // and exit.
        _cts?.Cancel();
        _listener?.Stop();
        _listener = null;
        _cts?.Dispose();
        _cts = null;
    }

    private async Task AcceptClientsAsync(CancellationToken ct) {
        // Errors other than cancellation are logged and accepting resumes; the loop ends once the
        // token is cancelled or the listener is cleared.
        while (!ct.IsCancellationRequested && _listener != null) {
            try {
                TcpClient client = await _listener.AcceptTcpClientAsync(ct);
                // Each client is handled without awaiting, so one slow client does not hold up
                // further accepts.
                _ = HandleClientAsync(client, ct);
            } catch (OperationCanceledException) {
                break;
            } catch (Exception ex) {
                Log?.Invoke($"Accept error: {ex.Message}");
            }
        }
    }

    private async Task HandleClientAsync(TcpClient client, CancellationToken ct) {
        string clientIp = ((IPEndPoint?)client.Client.RemoteEndPoint)?.Address.ToString() ?? "unknown";

        try {
            using NetworkStream stream = client.GetStream();
            stream.ReadTimeout = 5000;
            stream.WriteTimeout = 5000;

            byte[] buffer = new byte[4096];
            // Only one read of up to 4096 bytes is taken, so the request must arrive in that read.
            // A closed connection (0 bytes) gets no reply.
            int bytesRead = await stream.ReadAsync(buffer, ct);
            if (bytesRead == 0) return;

            string request = Encoding.Latin1.GetString(buffer, 0, bytesRead);
            // Only %20 is decoded; other percent escapes reach the handlers as sent.
            request = request.Replace("%20", " ");

            (List<string> names, List<string> values) = ParseQueryString(request);

            int actreqIndex = names.IndexOf("actreq");
            string actreq = actreqIndex >= 0 ? values[actreqIndex] : string.Empty;
            // Observers see the action and client address before the handler runs, even when
            // actreq is empty.
            RequestReceived?.Invoke(actreq, clientIp);

            string response = ProcessRequest(actreq, names, values);
            string httpResponse = BuildHttpResponse(response);
            byte[] responseBytes = Encoding.Latin1.GetBytes(httpResponse);

            await stream.WriteAsync(responseBytes, ct);
        } catch (Exception ex) {
            Log?.Invoke($"Client {clientIp} error: {ex.Message}");
        } finally {
            // Closing in finally matches the Connection: close header and releases the socket even
            // when a handler throws.
            client.Close();
        }
    }

    private string ProcessRequest(string actreq, List<string> names, List<string> values) {
        // The first occurrence of a name wins, and a missing name reads as empty.
        string GetParam(string name) {
            int idx = names.IndexOf(name);
            return idx >= 0 ? values[idx] : string.Empty;
        }

        // Action names are matched case-sensitively. An unknown or empty actreq gets a body of one
        // space.
        return actreq switch {
            "initapp" => HandleInitApp(),
            "getlist" => HandleGetList(GetParam("selClass")),
            "getdvrdi" => HandleGetDriverDialIn(GetParam("selClass")),
            "getDvr" => HandleGetDriver(GetParam("selClass"), GetParam("selDvr")),
            "find" => HandleFind(GetParam("firstname"), GetParam("lastname")),
            "add" => HandleAdd(names, values),
            "modify" => HandleModify(names, values),
            "delete" => HandleDelete(names, values),
            "updque" => HandleUpdateQueue(names, values),
            _ => " ",
        };
    }

    private string HandleInitApp() {
        List<RaceClass> classes = _fileService.LoadClasses();
        AppConfiguration config = _database?.LoadConfiguration() ?? new AppConfiguration();

        // Class names follow selClass= bare, each ended by &: classes A and B give
        // ?actreq=initapp&selClass=A&B&custom1=...
        StringBuilder sb = new("?actreq=initapp&selClass=");
        foreach (RaceClass c in classes) {
            sb.Append($"{c.Name}&");
        }
        // Exactly seven notes, custom1 to custom7, are sent, so RegNotes must hold at least seven
        // entries.
        for (int i = 0; i < 7; i++) {
            sb.Append($"custom{i + 1}={config.RegNotes[i]}&");
        }

        return sb.ToString();
    }

    private string HandleGetList(string selClass) {
        List<Driver> drivers = _fileService.LoadDrivers();
        StringBuilder sb = new("?actreq=getlist&selDvr=");
        int count = 0;

        foreach (Driver d in drivers) {
            if (string.Equals(d.ClassName, selClass, StringComparison.OrdinalIgnoreCase)) {
                // Each driver is sent as "Number, Name", the key that getDvr, modify and delete
                // compare against. Number 12 with name Ann gives 12, Ann&.
                sb.Append($"{d.Number}, {d.Name}&");
                count++;
            }
        }
        sb.Append($"dvrCount={count}&");
        return sb.ToString();
    }

    private string HandleGetDriverDialIn(string selClass) {
        List<Driver> drivers = _fileService.LoadDrivers();
        StringBuilder sb = new("?actreq=getdvrdi&selDvr=");
        int count = 0;

        foreach (Driver d in drivers) {
            // Unlike getlist, inactive drivers are skipped, and each entry is followed by its
            // dial-in to three decimals.
            if (string.Equals(d.ClassName, selClass, StringComparison.OrdinalIgnoreCase) && d.IsActive) {
                sb.Append($"{d.Number}, {d.Name}&{d.DialIn:F3}&");
                count++;
            }
        }
        sb.Append($"dvrCount={count}&");
        return sb.ToString();
    }

    private string HandleGetDriver(string selClass, string selDvr) {
        List<Driver> drivers = _fileService.LoadDrivers();
        StringBuilder sb = new("?actreq=getDvr&");

        foreach (Driver d in drivers) {
            if (string.Equals(d.ClassName, selClass, StringComparison.OrdinalIgnoreCase) &&
                $"{d.Number}, {d.Name}" == selDvr) {
                // lastname carries Number and firstname carries Name, the same mapping that add
                // and modify use when writing.
                sb.Append($"lastname={d.Number}&firstname={d.Name}&index={d.DialIn:F3}&");
                // status is the first Active character. points is the second one, or Y when Active
                // has only one character.
                sb.Append($"comments={d.Flag1}&status={d.Active[0]}&points={(d.Active.Length > 1 ? d.Active[1] : 'Y')}&");
                sb.Append($"custom1={d.Custom1}&custom2={d.Custom2}&custom3={d.Custom3}&");
                sb.Append($"custom4={d.Custom4}&custom5={d.Custom5}&custom6={d.Custom6}&custom7={d.Custom7}&");
                break;
            }
        }
        return sb.ToString();
    }

    private string HandleFind(string firstName, string lastName) {
        List<Driver> drivers = _fileService.LoadDrivers();
        StringBuilder sb = new("?actreq=findDvr");

        foreach (Driver d in drivers) {
            bool match = false;
            // firstname is a prefix test on Name and lastname is a prefix test on Number. With
            // both set both must match; with neither set nothing matches, giving ?actreq=findDvr&.
            if (!string.IsNullOrEmpty(firstName) && string.IsNullOrEmpty(lastName)) {
                match = d.Name.StartsWith(firstName, StringComparison.OrdinalIgnoreCase);
            } else if (string.IsNullOrEmpty(firstName) && !string.IsNullOrEmpty(lastName)) {
                match = d.Number.StartsWith(lastName, StringComparison.OrdinalIgnoreCase);
            } else if (!string.IsNullOrEmpty(firstName) && !string.IsNullOrEmpty(lastName)) {
                match = d.Name.StartsWith(firstName, StringComparison.OrdinalIgnoreCase) &&
                        d.Number.StartsWith(lastName, StringComparison.OrdinalIgnoreCase);
            }

            // Each hit is appended as &Class - Number, Name.
            if (match) sb.Append($"&{d.ClassName} - {d.Number}, {d.Name}");
        }
        sb.Append('&');
        return sb.ToString();
    }

    private string HandleAdd(List<string> names, List<string> values) {
        string GetP(string n) { int i = names.IndexOf(n); return i >= 0 ? values[i] : string.Empty; }

        string selClass = GetP("selClass");
        // A missing class gets the bare dataMissing body rather than an ?actreq reply.
        if (string.IsNullOrEmpty(selClass)) return "dataMissing";

        List<Driver> drivers = _fileService.LoadDrivers();
        // A new driver starts as YY, which getDvr reports as status Y and points Y. Dial-in is 0
        // when index does not parse in the current culture.
        Driver newDriver = new() {
            ClassName = selClass,
            Number = EncodingHelper.CheckForBadChars(GetP("lastname")),
            Name = EncodingHelper.CheckForBadChars(GetP("firstname")),
            DialIn = decimal.TryParse(GetP("index"), out decimal di) ? di : 0m,
            Flag1 = GetP("comments"),
            Active = "YY",
            Custom1 = GetP("custom1"),
            Custom2 = GetP("custom2"),
            Custom3 = GetP("custom3"),
            Custom4 = GetP("custom4"),
            Custom5 = GetP("custom5"),
            Custom6 = GetP("custom6"),
            Custom7 = GetP("custom7"),
        };
        drivers.Add(newDriver);
        // The full driver list is written back, not only the new entry.
        _fileService.SaveDrivers(drivers);

        Log?.Invoke($"Remote add: {newDriver.Name} to {selClass}");
        return "?actreq=add&status=ok&";
    }

    private string HandleModify(List<string> names, List<string> values) {
        string GetP(string n) { int i = names.IndexOf(n); return i >= 0 ? values[i] : string.Empty; }

        string selClass = GetP("selClass");
        string selDvr = GetP("selDvr");
        if (string.IsNullOrEmpty(selClass) || string.IsNullOrEmpty(selDvr)) return "dataMissing";

        List<Driver> drivers = _fileService.LoadDrivers();
        Driver? driver = drivers.FirstOrDefault(d =>
            string.Equals(d.ClassName, selClass, StringComparison.OrdinalIgnoreCase) &&
            $"{d.Number}, {d.Name}" == selDvr);

        // An empty selector and an unmatched driver both answer dataMissing.
        if (driver == null) return "dataMissing";

        string first = GetP("firstname");
        string last = GetP("lastname");
        // Empty fields leave stored values unchanged, so no field can be cleared through this
        // call. The dial-in changes only when index parses.
        if (!string.IsNullOrEmpty(first)) driver.Name = EncodingHelper.CheckForBadChars(first);
        if (!string.IsNullOrEmpty(last)) driver.Number = EncodingHelper.CheckForBadChars(last);
        if (decimal.TryParse(GetP("index"), out decimal di)) driver.DialIn = di;
        if (!string.IsNullOrEmpty(GetP("custom1"))) driver.Custom1 = GetP("custom1");
        if (!string.IsNullOrEmpty(GetP("custom2"))) driver.Custom2 = GetP("custom2");
        if (!string.IsNullOrEmpty(GetP("custom3"))) driver.Custom3 = GetP("custom3");
        if (!string.IsNullOrEmpty(GetP("custom4"))) driver.Custom4 = GetP("custom4");
        if (!string.IsNullOrEmpty(GetP("custom5"))) driver.Custom5 = GetP("custom5");
        if (!string.IsNullOrEmpty(GetP("custom6"))) driver.Custom6 = GetP("custom6");
        if (!string.IsNullOrEmpty(GetP("custom7"))) driver.Custom7 = GetP("custom7");

        _fileService.SaveDrivers(drivers);
        Log?.Invoke($"Remote modify: {driver.Name}");
        return "?actreq=modify&status=ok&";
    }

    private string HandleDelete(List<string> names, List<string> values) {
        string GetP(string n) { int i = names.IndexOf(n); return i >= 0 ? values[i] : string.Empty; }

        string selClass = GetP("selClass");
        string selDvr = GetP("selDvr");
        if (string.IsNullOrEmpty(selClass) || string.IsNullOrEmpty(selDvr)) return "dataMissing";

        List<Driver> drivers = _fileService.LoadDrivers();
        Driver? driver = drivers.FirstOrDefault(d =>
            string.Equals(d.ClassName, selClass, StringComparison.OrdinalIgnoreCase) &&
            $"{d.Number}, {d.Name}" == selDvr);

        if (driver == null) return "dataMissing";

        // Only the first row matching both class and "Number, Name" is removed.
        drivers.Remove(driver);
        _fileService.SaveDrivers(drivers);
        Log?.Invoke($"Remote delete: {driver.Name} from {selClass}");
        return "?actreq=delete&status=ok&";
    }

    private string HandleUpdateQueue(List<string> names, List<string> values) {
        string GetP(string n) { int i = names.IndexOf(n); return i >= 0 ? values[i] : string.Empty; }

        StagingQueue queue = new();
        // Five blank slots are created first, so any slot the request leaves out is saved blank.
        for (int i = 0; i < 5; i++) queue.Slots.Add(new StagingEntry());
        for (int i = 1; i <= 5; i++) {
            string lClass = GetP($"class{i}L");
            // A slot is filled only when its left class is set. class{i}R is never read, so both
            // lanes share the left class.
            if (!string.IsNullOrEmpty(lClass)) {
                queue.Slots[i - 1] = new StagingEntry {
                    ClassName = lClass,
                    LeftDriver = GetP($"name{i}L"),
                    RightDriver = GetP($"name{i}R"),
                    LeftDialIn = decimal.TryParse(GetP($"idx{i}L"), out decimal l) ? l : 0m,
                    RightDialIn = decimal.TryParse(GetP($"idx{i}R"), out decimal r) ? r : 0m,
                };
            }
        }

        _fileService.SaveStagingQueue(queue);
        Log?.Invoke("Remote queue update");

        // The reply echoes all five slots, with the shared class for both lanes and dial-ins to
        // three decimals.
        StringBuilder sb = new("?actreq=updque");
        for (int i = 1; i <= 5; i++) {
            StagingEntry entry = queue.Slots[i - 1];
            sb.Append($"&class{i}L={entry.ClassName}&class{i}R={entry.ClassName}");
            sb.Append($"&name{i}L={entry.LeftDriver}&name{i}R={entry.RightDriver}");
            sb.Append($"&idx{i}L={entry.LeftDialIn:F3}&idx{i}R={entry.RightDialIn:F3}");
        }
        sb.Append('&');
        return sb.ToString();
    }

    /// <summary>
    /// Example: GET /?actreq=find&amp;firstname=Jo HTTP/1.1 yields names [actreq, firstname] and
    /// values [find, Jo].
    /// </summary>
    private static (List<string> names, List<string> values) ParseQueryString(string message) {
        List<string> names = [];
        List<string> values = [];

        int queryStart = message.IndexOf('?');
        // Without a ?, the whole message is treated as the query.
        string query = queryStart >= 0 ? message[(queryStart + 1)..] : message;

        // Strip HTTP request line suffix
        int httpIdx = query.IndexOf(" HTTP");
        if (httpIdx > 0) query = query[..httpIdx];

        string[] pairs = query.Split('&', StringSplitOptions.RemoveEmptyEntries);
        foreach (string pair in pairs) {
            int eq = pair.IndexOf('=');
            // Pairs without =, or with an empty name, are dropped. The value is everything after
            // the first =, and a trailing = gives an empty value.
            if (eq > 0) {
                names.Add(pair[..eq]);
                values.Add(eq < pair.Length - 1 ? pair[(eq + 1)..] : string.Empty);
            }
        }

        return (names, values);
    }

    private static string BuildHttpResponse(string body) {
        string date = DateTime.Now.ToString("ddd, dd MMM yyyy HH:mm:ss");
        StringBuilder sb = new();
        // Every body, including dataMissing and the one-space reply, is sent with status 200.
        sb.Append("HTTP/1.1 200 OK\r\n");
        sb.Append($"Date: {date}\r\n");
        sb.Append("Server: WelriLix\r\n");
        sb.Append("Connection: close\r\n");
        // This counts characters, which equals bytes because the caller encodes with Latin1 at one
        // byte per character.
        sb.Append($"Content-Length: {body.Length}\r\n");
        sb.Append("Content-Type: text/plain\r\n");
        sb.Append("\r\n");
        sb.Append(body);
        return sb.ToString();
    }

    public void Dispose() {
        // Disposing goes through Stop, which cancels the token and closes the listener.
        Stop();
        GC.SuppressFinalize(this);
    }
}
