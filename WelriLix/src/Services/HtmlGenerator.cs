/*
 * Builds HTML pages and small JSON responses for a local web server, reading all data from the
 * shared MainViewModel at request time. GeneratePage maps a lowercased route to a page builder and
 * passes each page a refresh interval taken from SystemSettings.Config, with a fixed default when
 * Config is null. Most pages are snapshots framed by PageHeader and PageFooter and reloaded by a
 * meta refresh. The scoreboard and announcer pages instead use PageHeaderLive and PageFooterLive:
 * they render empty cells plus a script that opens an EventSource and hands each parsed message to
 * the page's onUpdate function. The track staging page is a standalone script app that calls
 * HandleApiPost to list drivers and to add, remove or poll entries in _main.Staging.Queue, and the
 * handlers call NotifyNextUp after each change.
 */
using System.Globalization;
using System.Text;
using WelriLix.Branding;
using WelriLix.Data;
using WelriLix.Models;
using WelriLix.ViewModels;

namespace WelriLix.Services;

/// <summary>
/// Generates HTML pages from the app's ViewModels.
/// </summary>
public class HtmlGenerator
{
    /// <summary>
    /// Every builder and API handler reads through this view model when a request arrives, so each
    /// response reflects the state it holds at that moment.
    /// </summary>
    private readonly MainViewModel _main;

    /// <summary>
    /// Stores the view model as given; every later call dereferences it.
    /// </summary>
    public HtmlGenerator(MainViewModel main)
    {
        _main = main;
    }

    /// <summary>
    /// Routes URL requests to the appropriate page generator.
    /// </summary>
    public string GeneratePage(string route)
    {
        // Matching is exact after ToLowerInvariant, so "/Scoreboard.HTML" routes to the
        // scoreboard, while any extra suffix such as a query string matches no case and gets the
        // 404 page. Each refresh value falls back to its default when Config is null; for example
        // a null Config gives the scoreboard 5 seconds and the ladder 30. "/stage.html" takes no
        // interval because that page polls on its own timer.
        return route.ToLowerInvariant() switch
        {
            "/" or "/index.html" => GenerateIndex(),
            "/scoreboard.html" => GenerateScoreboard(_main.SystemSettings.Config?.RefreshScoreboard ?? 5),
            "/announcer.html" => GenerateAnnouncer(_main.SystemSettings.Config?.RefreshAnnouncer ?? 10),
            "/practice.html" => GenerateStandings("Practice", _main.PracticeStandings, _main.SystemSettings.Config?.RefreshPractice ?? 10),
            "/qualify.html" => GenerateStandings("Qualifying", _main.QualifyStandings, _main.SystemSettings.Config?.RefreshQualify ?? 10),
            "/ladder.html" => GenerateLadder(_main.SystemSettings.Config?.RefreshLadderElims ?? 30),
            "/noladder.html" => GenerateNoLadder(_main.SystemSettings.Config?.RefreshSingleElims ?? 30),
            "/chicago.html" => GenerateChicago(_main.SystemSettings.Config?.RefreshChicago ?? 10),
            "/staging.html" => GenerateStaging(_main.SystemSettings.Config?.RefreshStaging ?? 10),
            "/stage.html" => GenerateTrackStaging(),
            _ => Generate404(route)
        };
    }

    /// <summary>
    /// Routes POST requests from the track staging page.
    /// </summary>
    public string HandleApiPost(string route, string body)
    {
        // Uses the same lowercased exact matching as GeneratePage. An unknown route gets a JSON
        // error object rather than an exception, and both handlers catch their own parse and
        // lookup failures, so every path returns a JSON string.
        return route.ToLowerInvariant() switch
        {
            "/api/stage" => HandleStageDriver(body),
            "/api/drivers" => HandleGetDrivers(body),
            _ => "{\"error\":\"unknown endpoint\"}"
        };
    }

    // ================================================================
    // HTML Page Templates
    // ================================================================

    private static string PageHeader(string title, int refreshSeconds)
    {
        // Emits the document head, shared stylesheet, page title, h1 and navigation bar, and
        // leaves body open. Callers append their content and then PageFooter, which closes body
        // and html, so the three must be used in that order. The meta refresh makes the browser
        // reload the whole page on its own; nothing is pushed to it.
        var sb = new StringBuilder();
        sb.AppendLine("<!DOCTYPE html><html><head>");
        sb.AppendLine("<meta charset=\"utf-8\">");
        // The interval is written verbatim; for example 10 becomes content="10", and the browser
        // reloads every ten seconds.
        sb.AppendLine($"<meta http-equiv=\"refresh\" content=\"{refreshSeconds}\">");
        // The same title also appears in the h1 below. Callers in this class pass literal text or
        // brand names.
        sb.AppendLine($"<title>{title} — {BrandInfo.AppName}</title>");
        sb.AppendLine("<style>");
        // This stylesheet is repeated rule for rule in PageHeaderLive, so a style change must be
        // made in both places for static and live pages to match. Classes such as .win, .redlight
        // and .breakout are also referenced by markup that the live page scripts build.
        sb.AppendLine("body { font-family: 'Segoe UI', Arial, sans-serif; background: #0e0e20; color: #cccccc; margin: 0; padding: 20px; }");
        sb.AppendLine("h1 { color: #ffffff; font-size: 24px; margin: 0 0 5px 0; }");
        sb.AppendLine("h2 { color: #aaaacc; font-size: 18px; margin: 20px 0 10px 0; }");
        sb.AppendLine(".subtitle { color: #888899; font-size: 12px; margin-bottom: 20px; }");
        sb.AppendLine("table { border-collapse: collapse; width: 100%; max-width: 900px; }");
        sb.AppendLine("th { background: #2d2d44; color: #cccccc; padding: 8px 12px; text-align: left; font-size: 13px; }");
        sb.AppendLine("td { padding: 6px 12px; border-bottom: 1px solid #2d2d44; font-size: 14px; }");
        sb.AppendLine("tr:hover { background: #1a1a30; }");
        sb.AppendLine(".win { color: #00ff00; font-weight: bold; }");
        sb.AppendLine(".redlight { color: #ff4444; font-weight: bold; }");
        sb.AppendLine(".breakout { color: #ff8800; font-weight: bold; }");
        sb.AppendLine(".value { font-family: 'Consolas', monospace; font-size: 16px; }");
        sb.AppendLine(".big { font-size: 36px; font-weight: bold; color: #00ff00; }");
        sb.AppendLine(".label { color: #888899; font-size: 12px; }");
        sb.AppendLine(".lane { display: inline-block; width: 45%; vertical-align: top; padding: 15px; margin: 5px; background: #16162b; border-radius: 8px; }");
        sb.AppendLine(".lane-title { font-size: 16px; font-weight: bold; color: #cccc00; margin-bottom: 10px; }");
        sb.AppendLine(".field { margin: 4px 0; }");
        sb.AppendLine(".field .label { display: inline-block; width: 80px; }");
        sb.AppendLine(".winner-banner { text-align: center; font-size: 20px; color: #00ff00; background: #003300; padding: 8px; border-radius: 4px; margin-top: 8px; }");
        sb.AppendLine(".margin-display { text-align: center; font-size: 18px; color: #cccc00; margin: 15px 0; }");
        sb.AppendLine(".custom-field { color: #aaaaaa; font-size: 13px; }");
        sb.AppendLine(".nav { margin-bottom: 15px; }");
        sb.AppendLine(".nav a { color: #6688cc; text-decoration: none; margin-right: 15px; font-size: 13px; }");
        sb.AppendLine(".nav a:hover { color: #88aaff; text-decoration: underline; }");
        sb.AppendLine(".status { color: #666688; font-size: 11px; margin-top: 20px; }");
        sb.AppendLine(".section { background: #16162b; border-radius: 8px; padding: 15px; margin: 10px 0; }");
        sb.AppendLine(".col3 { display: inline-block; width: 30%; vertical-align: top; padding: 10px; margin: 5px; background: #16162b; border-radius: 8px; }");
        sb.AppendLine(".col3 h3 { color: #cccc00; font-size: 14px; margin: 0 0 8px 0; }");
        sb.AppendLine(".entry { padding: 3px 0; font-size: 13px; }");
        sb.AppendLine("</style></head><body>");

        // Every page that uses this header gets the same navigation list, so a new route in
        // GeneratePage needs a link added here and in PageHeaderLive.
        sb.AppendLine($"<h1>{title}</h1>");
        sb.AppendLine("<div class=\"nav\">");
        sb.AppendLine("<a href=\"/scoreboard.html\">Scoreboard</a>");
        sb.AppendLine("<a href=\"/announcer.html\">Announcer</a>");
        sb.AppendLine("<a href=\"/practice.html\">Practice</a>");
        sb.AppendLine("<a href=\"/qualify.html\">Qualifying</a>");
        sb.AppendLine("<a href=\"/ladder.html\">Ladder</a>");
        sb.AppendLine("<a href=\"/noladder.html\">No-Ladder</a>");
        sb.AppendLine("<a href=\"/chicago.html\">Chicago Shootout</a>");
        // Two links are written by one call, separated by a newline inside the string.
        sb.AppendLine("<a href=\"/staging.html\">Staging</a>\n<a href=\"/stage.html\">Track Staging (iPad)</a>");
        sb.AppendLine("</div>");

        // The returned HTML ends inside an open body element.
        return sb.ToString();
    }

    private static string PageFooter(int refreshSeconds)
    {
        // Displays the interval passed in; builders pass the same value they gave PageHeader, so
        // this text matches the actual meta refresh.
        return $"<div class=\"status\">Auto-refresh: {refreshSeconds}s &bull; {BrandInfo.TimingSystemName} &bull; {BrandInfo.AppName}</div></body></html>";
    }

    // ================================================================
    // Live-Updating HTML (SSE-based)
    // ================================================================

    /// <summary>
    /// Live-updating page: shows timing data on first load, then connects to the
    /// SSE stream for instant push updates. No full-page refresh — data changes
    /// in place while the user is reading.
    /// </summary>
    private static string PageHeaderLive(string title, string sseChannel)
    {
        // Same head, stylesheet and navigation as PageHeader but with no meta refresh, so the page
        // is never reloaded and only its script changes content. It adds styles for a status dot,
        // and its h1 holds the span with id sse-status that the script in PageFooterLive looks up
        // by id and recolors.
        var sb = new StringBuilder();
        sb.AppendLine("<!DOCTYPE html><html><head>");
        sb.AppendLine("<meta charset=\"utf-8\">");
        sb.AppendLine($"<title>{title} — {BrandInfo.AppName}</title>");
        sb.AppendLine("<style>");
        sb.AppendLine("body { font-family: 'Segoe UI', Arial, sans-serif; background: #0e0e20; color: #cccccc; margin: 0; padding: 20px; }");
        sb.AppendLine("h1 { color: #ffffff; font-size: 24px; margin: 0 0 5px 0; }");
        sb.AppendLine("h2 { color: #aaaacc; font-size: 18px; margin: 20px 0 10px 0; }");
        sb.AppendLine(".subtitle { color: #888899; font-size: 12px; margin-bottom: 20px; }");
        sb.AppendLine("table { border-collapse: collapse; width: 100%; max-width: 900px; }");
        sb.AppendLine("th { background: #2d2d44; color: #cccccc; padding: 8px 12px; text-align: left; font-size: 13px; }");
        sb.AppendLine("td { padding: 6px 12px; border-bottom: 1px solid #2d2d44; font-size: 14px; }");
        sb.AppendLine("tr:hover { background: #1a1a30; }");
        sb.AppendLine(".win { color: #00ff00; font-weight: bold; }");
        sb.AppendLine(".redlight { color: #ff4444; font-weight: bold; }");
        sb.AppendLine(".breakout { color: #ff8800; font-weight: bold; }");
        sb.AppendLine(".value { font-family: 'Consolas', monospace; font-size: 16px; }");
        sb.AppendLine(".big { font-size: 36px; font-weight: bold; color: #00ff00; }");
        sb.AppendLine(".label { color: #888899; font-size: 12px; }");
        sb.AppendLine(".lane { display: inline-block; width: 45%; vertical-align: top; padding: 15px; margin: 5px; background: #16162b; border-radius: 8px; }");
        sb.AppendLine(".lane-title { font-size: 16px; font-weight: bold; color: #cccc00; margin-bottom: 10px; }");
        sb.AppendLine(".field { margin: 4px 0; }");
        sb.AppendLine(".field .label { display: inline-block; width: 80px; }");
        sb.AppendLine(".winner-banner { text-align: center; font-size: 20px; color: #00ff00; background: #003300; padding: 8px; border-radius: 4px; margin-top: 8px; }");
        sb.AppendLine(".margin-display { text-align: center; font-size: 18px; color: #cccc00; margin: 15px 0; }");
        sb.AppendLine(".custom-field { color: #aaaaaa; font-size: 13px; }");
        sb.AppendLine(".nav { margin-bottom: 15px; }");
        sb.AppendLine(".nav a { color: #6688cc; text-decoration: none; margin-right: 15px; font-size: 13px; }");
        sb.AppendLine(".nav a:hover { color: #88aaff; text-decoration: underline; }");
        sb.AppendLine(".status { color: #666688; font-size: 11px; margin-top: 20px; }");
        sb.AppendLine(".section { background: #16162b; border-radius: 8px; padding: 15px; margin: 10px 0; }");
        sb.AppendLine(".col3 { display: inline-block; width: 30%; vertical-align: top; padding: 10px; margin: 5px; background: #16162b; border-radius: 8px; }");
        sb.AppendLine(".col3 h3 { color: #cccc00; font-size: 14px; margin: 0 0 8px 0; }");
        sb.AppendLine(".entry { padding: 3px 0; font-size: 13px; }");
        // The dot is grey until the script assigns the class connected (green) or error (red).
        sb.AppendLine("#sse-status { display: inline-block; width: 8px; height: 8px; border-radius: 50%; background: #666; margin-left: 8px; vertical-align: middle; }");
        sb.AppendLine("#sse-status.connected { background: #00cc00; }");
        sb.AppendLine("#sse-status.error { background: #cc4444; }");
        sb.AppendLine("</style></head><body>");

        // The span id must stay "sse-status"; the footer script calls getElementById with that
        // exact id and would fail on a null element without it.
        sb.AppendLine($"<h1>{title} <span id=\"sse-status\" title=\"Live connection\"></span></h1>");
        sb.AppendLine("<div class=\"nav\">");
        sb.AppendLine("<a href=\"/scoreboard.html\">Scoreboard</a>");
        sb.AppendLine("<a href=\"/announcer.html\">Announcer</a>");
        sb.AppendLine("<a href=\"/practice.html\">Practice</a>");
        sb.AppendLine("<a href=\"/qualify.html\">Qualifying</a>");
        sb.AppendLine("<a href=\"/ladder.html\">Ladder</a>");
        sb.AppendLine("<a href=\"/noladder.html\">No-Ladder</a>");
        sb.AppendLine("<a href=\"/chicago.html\">Chicago Shootout</a>");
        sb.AppendLine("<a href=\"/staging.html\">Staging</a>\n<a href=\"/stage.html\">Track Staging (iPad)</a>");
        sb.AppendLine("</div>");

        return sb.ToString();
    }

    /// <summary>
    /// Footer for live pages — includes the SSE client JavaScript that
    /// consumes events and updates the DOM without reloading.
    /// onDataFunction is the name of the JS function that handles each event.
    /// </summary>
    private static string PageFooterLive(string sseChannel, string onDataFunction)
    {
        // Closes the live page with a status line and the client script. The page body must define
        // a global function named onDataFunction before this script runs, because each incoming
        // message is passed to that name. The text span id sse-status-text is paired with the
        // header's dot.
        var sb = new StringBuilder();
        // "connecting..." is the text shown until the EventSource opens or fails.
        sb.AppendLine($"<div class=\"status\">Live push updates <span id=\"sse-status-text\">connecting...</span> &bull; {BrandInfo.TimingSystemName} &bull; {BrandInfo.AppName}</div>");
        sb.AppendLine("<script>");
        // The wrapping function keeps es, dot and txt out of the global scope, leaving onUpdate as
        // the only global the script relies on.
        sb.AppendLine("(function() {");
        // The stream URL is "/events/" plus the channel; in this class the channel is "scoreboard"
        // or "announcer".
        sb.AppendLine($"  var es = new EventSource('/events/{sseChannel}');");
        sb.AppendLine("  var dot = document.getElementById('sse-status');");
        sb.AppendLine("  var txt = document.getElementById('sse-status-text');");
        // Browsers reconnect an EventSource on their own after an error, so onerror only marks the
        // dot red and shows "reconnecting...", and onopen turns it green again when the connection
        // returns.
        sb.AppendLine("  es.onopen = function() { dot.className = 'connected'; txt.textContent = 'connected'; };");
        sb.AppendLine("  es.onerror = function() { dot.className = 'error'; txt.textContent = 'reconnecting...'; };");
        sb.AppendLine("  es.onmessage = function(e) {");
        // The doubled braces are C# interpolation escapes and become single JavaScript braces.
        // Each message's data is parsed as JSON and passed to the handler. A parse error or an
        // exception in the handler is swallowed, so one bad event leaves the display as it was and
        // later events still apply.
        sb.AppendLine($"    try {{ var d = JSON.parse(e.data); {onDataFunction}(d); }} catch(ex) {{}}");
        sb.AppendLine("  };");
        sb.AppendLine("})();");
        sb.AppendLine("</script>");
        sb.AppendLine("</body></html>");
        return sb.ToString();
    }

    // ================================================================
    // Page Builders
    // ================================================================

    /// <summary>Index page — links to all available display pages.</summary>
    private string GenerateIndex()
    {
        // The index page always uses a fixed 30-second refresh rather than a configured value.
        var sb = new StringBuilder(PageHeader(BrandInfo.TimingSystemName, 30));
        sb.AppendLine("<div class=\"subtitle\">Select a page from the navigation above</div>");
        sb.AppendLine("<div class=\"section\">");
        sb.AppendLine("<p>This web server provides live race data accessible from any device on the local network.</p>");
        sb.AppendLine("<p>Open any page above in a browser on your announcer laptop, phone, or tablet.</p>");
        sb.AppendLine("</div>");

        // Show current mode info
        var rc = _main.RaceControl;
        // Mode, class and hardware status are read from RaceControl each time the page is built.
        sb.AppendLine("<div class=\"section\">");
        sb.AppendLine($"<p><strong>Mode:</strong> {rc.OperatingMode}</p>");
        sb.AppendLine($"<p><strong>Class:</strong> {rc.CurrentClassName}</p>");
        // Chip revision and system type are shown only while IsConnected is true; otherwise the
        // line reads "Not connected".
        sb.AppendLine($"<p><strong>Hardware:</strong> {(rc.IsConnected ? $"{rc.ChipRevision} ({rc.SystemType})" : "Not connected")}</p>");
        sb.AppendLine("</div>");

        // Passes the same 30 seconds as the header so the footer text matches the meta refresh.
        sb.AppendLine(PageFooter(30));
        return sb.ToString();
    }

    /// <summary>
    /// Scoreboard page — the big screen display.
    /// This is the current run: driver names, RT, ET, speed, winner indicator.
    /// </summary>
    private string GenerateScoreboard(int refresh)
    {
        // The server renders only the subtitle and empty table cells; every timing value, name and
        // result arrives later through onUpdate. Until the first event arrives the cells stay
        // blank.
        var rc = _main.RaceControl;
        var sb = new StringBuilder(PageHeaderLive("Live Scoreboard", "scoreboard"));

        // Class / mode subtitle — updates on each push
        sb.AppendLine($"<div class=\"subtitle\" id=\"subtitle\">{rc.OperatingMode} — {rc.CurrentClassName}</div>");

        // Lane comparison table
        sb.AppendLine("<table>");
        // The first and third columns hold the row labels for the left and right lanes, so the
        // header cells above them are left empty.
        sb.AppendLine("<tr><th></th><th style=\"text-align:center;\">LEFT LANE</th><th></th><th style=\"text-align:center;\">RIGHT LANE</th></tr>");
        // lName and rName are filled by onUpdate with the car number and driver name.
        sb.AppendLine("<tr><td></td><td id=\"lName\" style=\"text-align:center; font-size:18px; font-weight:bold; color:white;\"></td>");
        sb.AppendLine("<td></td><td id=\"rName\" style=\"text-align:center; font-size:18px; font-weight:bold; color:white;\"></td></tr>");

        // Each row creates two spans whose ids (here lRT and rRT) must match keys in the id map
        // inside onUpdate, or that row is never filled.
        AppendLiveTimingRow(sb, "RT", "lRT", "rRT");
        // Dial-in is drawn in yellow instead of the default green.
        AppendLiveTimingRow(sb, "Dial-In", "lDI", "rDI", false, "#cccc00");
        AppendLiveTimingRow(sb, "60 ft", "l60", "r60");
        AppendLiveTimingRow(sb, "330 ft", "l330", "r330");
        AppendLiveTimingRow(sb, "660 ET", "l660", "r660");
        AppendLiveTimingRow(sb, "660 MPH", "l660S", "r660S", false, "#88cc88");
        AppendLiveTimingRow(sb, "1000 ET", "l1000", "r1000");
        AppendLiveTimingRow(sb, "1000 MPH", "l1000S", "r1000S", false, "#88cc88");
        // Only the quarter-mile ET is drawn large and bold (24px); all other rows use 16px normal
        // weight.
        AppendLiveTimingRow(sb, "1320 ET", "lET", "rET", true);
        AppendLiveTimingRow(sb, "1320 MPH", "lSpd", "rSpd", false, "#88cc88");

        // lResult and rResult show the redlight, breakout or win badge, and the middle cell holds
        // the margin between lanes.
        sb.AppendLine("<tr><td style=\"text-align:right; color:#888; font-size:12px; padding-right:8px;\">Result</td><td id=\"lResult\" style=\"text-align:center;\"></td>");
        sb.AppendLine("<td id=\"margin\" style=\"text-align:center;\"></td><td id=\"rResult\" style=\"text-align:center;\"></td></tr>");
        sb.AppendLine("</table>");

        // Update function — the SSE footer calls onUpdate(dataObject) for each event.
        sb.AppendLine("<script>");
        // Receives each parsed event object; the function name must equal the onDataFunction
        // argument passed to PageFooterLive below.
        sb.AppendLine("function onUpdate(d) {");
        sb.AppendLine("  var $ = function(id) { return document.getElementById(id); };");
        sb.AppendLine("  $('subtitle').textContent = (d.mode||'') + ' \\u2014 ' + (d.className||'');");
        // Prefixes "#" and the number only when the number is truthy; for example 12 and "Driver"
        // give "#12 Driver", while an empty number gives just "Driver".
        sb.AppendLine("  function withCar(num, name) { return (num ? '#'+num+' ' : '') + (name||''); }");
        sb.AppendLine("  $('lName').textContent = withCar(d.leftCarNumber, d.leftDriver);");
        sb.AppendLine("  $('rName').textContent = withCar(d.rightCarNumber, d.rightDriver);");
        // Maps each element id to the event property it displays, such as lET to leftET.
        sb.AppendLine("  var m = { lRT:'leftRT', rRT:'rightRT', lDI:'leftDialIn', rDI:'rightDialIn',");
        sb.AppendLine("    l60:'left60', r60:'right60', l330:'left330', r330:'right330',");
        sb.AppendLine("    l660:'left660', r660:'right660', l660S:'left660Speed', r660S:'right660Speed',");
        sb.AppendLine("    l1000:'left1000', r1000:'right1000', l1000S:'left1000Speed', r1000S:'right1000Speed',");
        sb.AppendLine("    lET:'leftET', rET:'rightET', lSpd:'leftSpeed', rSpd:'rightSpeed' };");
        // Writes textContent, so values are never parsed as markup; a missing or falsy value
        // (including 0) shows as empty. The if(el) check skips ids that have no element on the
        // page.
        sb.AppendLine("  for (var id in m) { var el = $(id); if(el) el.textContent = d[m[id]]||''; }");
        // Precedence is redlight, then breakout, then win. The first two flags count only when
        // they equal the string 'YES', while the winner flag is any truthy value.
        sb.AppendLine("  function res(rl,bo,win) {");
        sb.AppendLine("    if(rl==='YES') return '<span class=\"redlight\">REDLIGHT</span>';");
        sb.AppendLine("    if(bo==='YES') return '<span class=\"breakout\">BREAKOUT</span>';");
        sb.AppendLine("    if(win) return '<span class=\"win\">WIN</span>';");
        sb.AppendLine("    return '';");
        sb.AppendLine("  }");
        // innerHTML is used here because res returns span markup carrying the colour classes from
        // the stylesheet.
        sb.AppendLine("  $('lResult').innerHTML = res(d.leftRedLight, d.leftBreakout, d.leftWinner);");
        sb.AppendLine("  $('rResult').innerHTML = res(d.rightRedLight, d.rightBreakout, d.rightWinner);");
        // The margin is shown in yellow when present and cleared when falsy, so the previous run's
        // margin disappears.
        sb.AppendLine("  $('margin').innerHTML = d.margin ? '<span style=\"color:#cccc00\">'+d.margin+'</span>' : '';");
        sb.AppendLine("}");
        sb.AppendLine("</script>");

        // The channel and function name tie this page to the "scoreboard" stream and the onUpdate
        // defined above.
        sb.AppendLine(PageFooterLive("scoreboard", "onUpdate"));
        return sb.ToString();
    }

    /// <summary>
    /// Announcer page — everything on the scoreboard plus class labels
    /// and custom data fields (marketing text, country, etc.).
    /// Updated via SSE push — class names and custom fields are
    /// refreshed on every run.
    /// </summary>
    private string GenerateAnnouncer(int refresh)
    {
        // Like the scoreboard, only the subtitle is rendered from server state; every other field
        // is filled by onUpdate from the "announcer" stream.
        var rc = _main.RaceControl;
        var ann = _main.Announcer;
        var sb = new StringBuilder(PageHeaderLive("Announcer", "announcer"));

        // Rendered with the current mode and class, then overwritten on each event.
        sb.AppendLine($"<div class=\"subtitle\" id=\"subtitle\">{rc.OperatingMode} — {rc.CurrentClassName}</div>");

        // Result status banner — OVER TOP SPEED in green / UNDER DIAL in red.
        // Hidden when blank. Updated via SSE on every new timing read.
        sb.AppendLine("<div id=\"statusBanner\" style=\"text-align:center; padding:8px; margin:0 0 12px 0; border-radius:4px; font-size:18px; font-weight:bold; color:white; display:none;\"></div>");

        // Timing table (same as scoreboard)
        sb.AppendLine("<table style=\"margin-bottom:15px;\">");
        // Uses the same element ids as the scoreboard table, so the same id-to-property map in
        // onUpdate fills it.
        sb.AppendLine("<tr><th></th><th style=\"text-align:center;\">LEFT LANE</th><th></th><th style=\"text-align:center;\">RIGHT LANE</th></tr>");
        sb.AppendLine("<tr><td></td><td id=\"lName\" style=\"text-align:center; font-size:18px; font-weight:bold; color:white;\"></td>");
        sb.AppendLine("<td></td><td id=\"rName\" style=\"text-align:center; font-size:18px; font-weight:bold; color:white;\"></td></tr>");
        AppendLiveTimingRow(sb, "RT", "lRT", "rRT");
        AppendLiveTimingRow(sb, "Dial-In", "lDI", "rDI", false, "#cccc00");
        AppendLiveTimingRow(sb, "60 ft", "l60", "r60");
        AppendLiveTimingRow(sb, "330 ft", "l330", "r330");
        AppendLiveTimingRow(sb, "660 ET", "l660", "r660");
        AppendLiveTimingRow(sb, "660 MPH", "l660S", "r660S", false, "#88cc88");
        AppendLiveTimingRow(sb, "1000 ET", "l1000", "r1000");
        AppendLiveTimingRow(sb, "1000 MPH", "l1000S", "r1000S", false, "#88cc88");
        AppendLiveTimingRow(sb, "1320 ET", "lET", "rET", true);
        AppendLiveTimingRow(sb, "1320 MPH", "lSpd", "rSpd", false, "#88cc88");
        sb.AppendLine("<tr><td style=\"text-align:right; color:#888; font-size:12px; padding-right:8px;\">Result</td><td id=\"lResult\" style=\"text-align:center;\"></td>");
        // The margin cell here uses a smaller 12px font than on the scoreboard.
        sb.AppendLine("<td id=\"margin\" style=\"text-align:center; font-size:12px;\"></td><td id=\"rResult\" style=\"text-align:center;\"></td></tr>");
        sb.AppendLine("</table>");

        // Class info + custom fields — side by side
        sb.AppendLine("<div>");
        // Two panels, one per lane, each holding the lane's class name and its custom field lines.
        sb.AppendLine("<div class=\"lane\"><div class=\"lane-title\" id=\"lClass\"></div><div id=\"lCustom\"></div></div>");
        sb.AppendLine("<div class=\"lane\"><div class=\"lane-title\" id=\"rClass\"></div><div id=\"rCustom\"></div></div>");
        sb.AppendLine("</div>");

        sb.AppendLine("<script>");
        sb.AppendLine("function onUpdate(d) {");
        sb.AppendLine("  var $ = function(id) { return document.getElementById(id); };");
        sb.AppendLine("  $('subtitle').textContent = (d.mode||'') + ' \\u2014 ' + (d.className||'');");

        // Result banner — OVER TOP SPEED (green) or UNDER DIAL (red)
        sb.AppendLine("  var ban = $('statusBanner');");
        // Any truthy resultStatus shows the banner. The background is green only when
        // resultStatusColor is exactly 'Green'; any other value, including a missing one, gives
        // red.
        sb.AppendLine("  if (d.resultStatus) {");
        sb.AppendLine("    ban.textContent = d.resultStatus;");
        sb.AppendLine("    ban.style.display = 'block';");
        sb.AppendLine("    ban.style.background = d.resultStatusColor === 'Green' ? '#006600' : '#880000';");
        // Hiding the banner on events with no status clears a banner left over from the previous
        // run.
        sb.AppendLine("  } else { ban.style.display = 'none'; }");

        // Driver names + car numbers
        sb.AppendLine("  function withCar(num, name) { return (num ? '#'+num+' ' : '') + (name||''); }");
        // Same car-number prefixing as on the scoreboard.
        sb.AppendLine("  $('lName').textContent = withCar(d.leftCarNumber, d.leftDriver);");
        sb.AppendLine("  $('rName').textContent = withCar(d.rightCarNumber, d.rightDriver);");

        // Timing values
        sb.AppendLine("  var m = { lRT:'leftRT', rRT:'rightRT', lDI:'leftDialIn', rDI:'rightDialIn',");
        sb.AppendLine("    l60:'left60', r60:'right60', l330:'left330', r330:'right330',");
        sb.AppendLine("    l660:'left660', r660:'right660', l660S:'left660Speed', r660S:'right660Speed',");
        sb.AppendLine("    l1000:'left1000', r1000:'right1000', l1000S:'left1000Speed', r1000S:'right1000Speed',");
        sb.AppendLine("    lET:'leftET', rET:'rightET', lSpd:'leftSpeed', rSpd:'rightSpeed' };");
        // The same falsy-to-empty rule applies: a missing value blanks the cell instead of keeping
        // the old one.
        sb.AppendLine("  for (var id in m) { var el = $(id); if(el) el.textContent = d[m[id]]||''; }");

        // Winner + Margin
        sb.AppendLine("  $('lResult').innerHTML = d.leftWinner ? '<span class=\"win\">WIN</span>' : '';");
        sb.AppendLine("  $('rResult').innerHTML = d.rightWinner ? '<span class=\"win\">WIN</span>' : '';");
        sb.AppendLine("  $('margin').innerHTML = d.margin ? '<span style=\"color:#cccc00\">'+d.margin+'</span>' : '';");

        // Class names
        sb.AppendLine("  $('lClass').textContent = d.leftClassName||'';");
        sb.AppendLine("  $('rClass').textContent = d.rightClassName||'';");

        // Custom marketing fields — shown when non-blank
        sb.AppendLine("  function customs(el, prefix) {");
        sb.AppendLine("    var h = '';");
        // Values are concatenated into markup and assigned with innerHTML, so any markup inside a
        // value is rendered as HTML.
        sb.AppendLine("    for (var i = 1; i <= 7; i++) { var v = d[prefix+i]; if(v) h += '<div class=\"custom-field\">'+v+'</div>'; }");
        sb.AppendLine("    el.innerHTML = h;");
        sb.AppendLine("  }");
        sb.AppendLine("  customs($('lCustom'), 'leftCustom');");
        sb.AppendLine("  customs($('rCustom'), 'rightCustom');");
        sb.AppendLine("}");
        sb.AppendLine("</script>");

        // Connects to the "announcer" channel and routes its events to the onUpdate above.
        sb.AppendLine(PageFooterLive("announcer", "onUpdate"));
        return sb.ToString();
    }

    /// <summary>Appends a two-column timing row with specific element IDs for JS updates.</summary>
    private static void AppendLiveTimingRow(StringBuilder sb, string label,
        string leftId, string rightId, bool big = false, string color = "#00ff00")
    {
        // big switches the value font from 16px normal to 24px bold; color defaults to green
        // (#00ff00).
        var size = big ? "24px" : "16px";
        var weight = big ? "bold" : "normal";
        // One style string is shared by the left and right value spans so both lanes look the
        // same.
        var style = $"color:{color}; font-family:Consolas; font-size:{size}; font-weight:{weight};";
        // The label is written before each lane's value, so the row reads label, left value,
        // label, right value, matching the four-column header.
        sb.AppendLine($"<tr><td style=\"text-align:right; color:#888; font-size:12px; padding-right:8px;\">{label}</td>");
        // The spans start empty; only their ids matter to the page script.
        sb.AppendLine($"<td style=\"text-align:center;\"><span id=\"{leftId}\" style=\"{style}\"></span></td>");
        sb.AppendLine($"<td style=\"text-align:right; color:#888; font-size:12px; padding-right:8px;\">{label}</td>");
        sb.AppendLine($"<td style=\"text-align:center;\"><span id=\"{rightId}\" style=\"{style}\"></span></td></tr>");
    }

    /// <summary>Appends custom marketing fields if they have text.</summary>
    private static void AppendCustomFields(StringBuilder sb, params string[] fields)
    {
        // Writes one div per non-empty value in argument order and skips null or empty entries, so
        // a call with no text adds nothing.
        foreach (var f in fields)
        {
            if (!string.IsNullOrEmpty(f))
                sb.AppendLine($"<div class=\"custom-field\">{f}</div>");
        }
    }

    /// <summary>Practice or Qualifying standings page.</summary>
    private string GenerateStandings(string title, StandingsViewModel standings, int refresh)
    {
        // Calls LoadData on the view model on every request before reading FilteredResults, then
        // hands the table markup to HtmlParts.StandingsTable.
        standings.LoadData();
        // The heading is built from the caller's title; for example "Qualifying" becomes
        // "Qualifying Standings".
        var sb = new StringBuilder(PageHeader($"{title} Standings", refresh));

        // Standings table — delegates to HtmlParts.cs
        sb.Append(HtmlParts.StandingsTable(standings.FilteredResults));

        // The footer uses the same refresh value as the header.
        sb.AppendLine(PageFooter(refresh));
        return sb.ToString();
    }

    /// <summary>Ladder eliminations bracket page.</summary>
    private string GenerateLadder(int refresh)
    {
        // Every class that has at least one bracket gets its own section with its bracket drawings
        // and, for the selected class, a Did Not Qualify list.
        var lad = _main.Ladder;
        // SaveCurrentState runs on every request to this page, before ClassBrackets is read.
        lad.SaveCurrentState();

        var sb = new StringBuilder(PageHeader("Ladder Eliminations", refresh));

        // CSS for bracket — added after the standard PageHeader's StyleSheet
        sb.AppendLine("<style>");
        sb.AppendLine(".bracket-tabs { display: flex; gap: 4px; margin-bottom: 12px; }");
        sb.AppendLine(".bracket-tab { background: #2d2d44; color: #cccccc; padding: 6px 14px; border-radius: 4px 4px 0 0; font-size: 13px; font-weight: bold; }");
        sb.AppendLine(".bracket-container { display: flex; align-items: flex-start; gap: 0; overflow-x: auto; padding: 10px 0; }");
        sb.AppendLine(".round { display: flex; flex-direction: column; justify-content: center; min-width: 170px; }");
        sb.AppendLine(".round-label { color: #cccc00; font-size: 11px; font-weight: bold; text-align: center; padding: 4px 0 8px 0; }");
        sb.AppendLine(".matchup { display: flex; flex-direction: column; margin: 4px 0; }");
        sb.AppendLine(".slot { background: #1a1a30; border: 1px solid #333355; padding: 4px 8px; font-size: 13px; min-width: 130px; white-space: nowrap; }");
        sb.AppendLine(".slot.winner { color: #00ff00; font-weight: bold; }");
        sb.AppendLine(".slot.eliminated { color: #555566; }");
        sb.AppendLine(".slot.bye { color: #666688; font-style: italic; }");
        sb.AppendLine(".slot.empty { color: #333344; }");
        sb.AppendLine(".class-section { margin-bottom: 30px; }");
        sb.AppendLine(".elim-list { color: #cc4444; font-size: 12px; margin-top: 8px; }");
        sb.AppendLine(".elim-list span { margin-right: 12px; }");
        sb.AppendLine("</style>");

        // Loop through ALL classes with brackets — every class gets its own section
        bool anyBracket = false;
        // anyBracket becomes true only for classes with at least one bracket, so an empty
        // dictionary or one whose classes all have zero brackets leads to the fallback message
        // below.
        foreach (var kvp in lad.ClassBrackets)
        {
            var className = kvp.Key;
            var state = kvp.Value;
            // Classes with no brackets produce no section at all, not even a heading.
            if (state.Brackets.Count == 0) continue;
            anyBracket = true;

            sb.AppendLine("<div class=\"class-section\">");

            // Class header
            sb.AppendLine($"<h2>{HtmlParts.Esc(className)}</h2>");

            // Bracket tabs when a class has more than one bracket
            if (state.Brackets.Count > 1)
            {
                sb.AppendLine("<div class=\"bracket-tabs\">");
                for (int i = 0; i < state.Brackets.Count; i++)
                    sb.AppendLine($"<div class=\"bracket-tab\">{HtmlParts.Esc(state.Brackets[i].Label)} ({state.Brackets[i].Size})</div>");
                sb.AppendLine("</div>");
            }

            // Draw each bracket — structure from HtmlParts.cs
            foreach (var bracket in state.Brackets)
                sb.Append(HtmlParts.Bracket(bracket));

            // Did Not Qualify list — only for current class
            if (lad.FieldLimit > 0 && className.Equals(lad.SelectedClassName, StringComparison.OrdinalIgnoreCase)
                && lad.EliminatedDrivers.Count > 0)
            {
                // Shown only when FieldLimit is above zero, the class name equals
                // SelectedClassName ignoring case, and the eliminated list is non-empty. BestET
                // uses three decimals, so 10.5 prints as "10.500".
                sb.AppendLine("<div class=\"elim-list\"><strong>Did Not Qualify:</strong> ");
                foreach (var d in lad.EliminatedDrivers)
                    sb.Append($"<span>{HtmlParts.Esc(d.Name)} ({d.BestET:F3})</span>");
                sb.AppendLine("</div>");
            }

            // Closes the class-section div opened at the top of the loop body.
            sb.AppendLine("</div>"); // end class-section
        }

        // This also covers the case where ClassBrackets itself is empty.
        if (!anyBracket)
        {
            sb.AppendLine("<p>No brackets loaded. Select a class and create a bracket in the Ladder Eliminations screen.</p>");
        }

        sb.AppendLine(PageFooter(refresh));
        return sb.ToString();
    }

    /// <summary>No-Ladder eliminations page — not yet run, advanced and eliminated drivers.</summary>
    private string GenerateNoLadder(int refresh)
    {
        // LoadClasses runs on every request, before NotYetRun, Advanced and Eliminated are read.
        _main.NoLadder.LoadClasses();
        var nl = _main.NoLadder;

        var sb = new StringBuilder(PageHeader("No-Ladder Eliminations", refresh));
        // The subtitle shows CurrentRound as the view model holds it.
        sb.AppendLine($"<div class=\"subtitle\">Round {nl.CurrentRound}</div>");

        sb.AppendLine("<div>");
        // Three side-by-side columns; each driver shows the escaped name followed by their record
        // in parentheses.
        sb.AppendLine("<div class=\"col3\"><h3>Not Yet Run</h3>");
        foreach (var d in nl.NotYetRun)
            sb.AppendLine($"<div class=\"entry\">{HtmlParts.Esc(d.DriverName)} ({d.Record})</div>");
        sb.AppendLine("</div>");

        sb.AppendLine("<div class=\"col3\"><h3>Advanced</h3>");
        // Advanced entries also get the .win class, so they appear green and bold.
        foreach (var d in nl.Advanced)
            sb.AppendLine($"<div class=\"entry win\">{HtmlParts.Esc(d.DriverName)} ({d.Record})</div>");
        sb.AppendLine("</div>");

        sb.AppendLine("<div class=\"col3\"><h3>Eliminated</h3>");
        // Eliminated entries are greyed with an inline colour.
        foreach (var d in nl.Eliminated)
            sb.AppendLine($"<div class=\"entry\" style=\"color:#666;\">{HtmlParts.Esc(d.DriverName)} ({d.Record})</div>");
        sb.AppendLine("</div>");

        sb.AppendLine("</div>");

        sb.AppendLine(PageFooter(refresh));
        return sb.ToString();
    }

    /// <summary>
    /// Chicago Shootout standings page — one section per class that has
    /// chicago rows: standings ranked by round wins, each driver's round
    /// record and their closest-to-dial.
    /// </summary>
    private string GenerateChicago(int refresh)
    {
        // LoadClasses runs on every request, before Classes is read.
        _main.Chicago.LoadClasses(); // reload — pages refresh to pick up the latest
        var sb = new StringBuilder(PageHeader("Chicago Shootout", refresh));

        // Taking a list lets the page check the count once and then loop over the same items.
        var classes = _main.Chicago.Classes.ToList();
        // With no classes, only this message appears and the loop below writes nothing.
        if (classes.Count == 0)
        {
            sb.AppendLine("<div class=\"subtitle\">No Chicago Shootout classes configured.</div>");
        }

        foreach (var c in classes)
        {
            // Each class gets its own summary built from its name.
            var summary = _main.Chicago.BuildSummaryFor(c.Name);
            // A non-empty Champion wins first; otherwise CurrentRound past Rounds means "Final";
            // otherwise the round count is shown. For example, with Rounds = 3, CurrentRound = 4
            // and no champion the heading says "Final", and with CurrentRound = 2 it says "Round 2
            // of 3".
            var title = summary.Champion.Length > 0
                ? $"{HtmlParts.Esc(c.Name)} — Champion: {HtmlParts.Esc(summary.Champion)}"
                : summary.CurrentRound > summary.Rounds
                    ? $"{HtmlParts.Esc(c.Name)} — Final"
                    : $"{HtmlParts.Esc(c.Name)} — Round {summary.CurrentRound} of {summary.Rounds}";

            sb.AppendLine($"<h2>{title}</h2>");

            // An unseeded class keeps its heading but gets a note instead of a table, and continue
            // moves on to the next class.
            if (summary.Standings.Count == 0)
            {
                sb.AppendLine("<div class=\"subtitle\">Not seeded yet.</div>");
                continue;
            }

            sb.AppendLine("<table>");
            sb.AppendLine("<tr><th>#</th><th>Car</th><th>Driver</th>" +
                          "<th>Wins / Rounds</th><th>Closest to dial</th><th></th></tr>");

            foreach (var s in summary.Standings)
            {
                // The champion's row gets the .win class, making it green and bold.
                var cls = s.IsChampion ? " class=\"win\"" : "";
                // Only the driver name is escaped; rank, car number and the display strings are
                // written as the summary provides them.
                sb.AppendLine($"<tr{cls}><td>{s.Rank}</td><td>{s.CarNumber}</td><td>{HtmlParts.Esc(s.Name)}</td>" +
                              $"<td>{s.WinsDisplay}</td><td>{s.GapDisplay}</td><td>{s.Marker}</td></tr>");
            }

            sb.AppendLine("</table>");
        }

        sb.AppendLine(PageFooter(refresh));
        return sb.ToString();
    }

    /// <summary>Staging queue page — upcoming pairs with their dial-ins.</summary>
    private string GenerateStaging(int refresh)
    {
        // The page reads Queue.Slots in order and writes one table row per slot, including empty
        // ones.
        var staging = _main.Staging;
        var sb = new StringBuilder(PageHeader("Staging Queue", refresh));

        sb.AppendLine("<table>");
        sb.AppendLine("<tr><th>Slot</th><th>Class</th><th>Left Lane</th><th>L Dial-In</th><th>Right Lane</th><th>R Dial-In</th></tr>");

        for (int i = 0; i < staging.Queue.Slots.Count; i++)
        {
            var slot = staging.Queue.Slots[i];
            // The first slot is highlighted and labelled "NEXT"; the others are numbered from
            // their 1-based position, so index 2 shows "3".
            var rowStyle = i == 0 ? " style=\"background:#1a2a1a; font-weight:bold;\"" : "";
            var slotLabel = i == 0 ? "NEXT" : $"{i + 1}";

            // A filled slot shows class, both drivers and both dial-ins to three decimals, for
            // example 8.9 as "8.900".
            if (!slot.IsEmpty)
            {
                sb.AppendLine($"<tr{rowStyle}><td>{slotLabel}</td><td>{HtmlParts.Esc(slot.ClassName)}</td>");
                sb.AppendLine($"<td>{HtmlParts.Esc(slot.LeftDriver)}</td><td class=\"value\">{slot.LeftDialIn:F3}</td>");
                sb.AppendLine($"<td>{HtmlParts.Esc(slot.RightDriver)}</td><td class=\"value\">{slot.RightDialIn:F3}</td></tr>");
            }
            else
            {
                // An empty slot still gets a row, so the numbers of later slots match their queue
                // positions.
                sb.AppendLine($"<tr><td>{slotLabel}</td><td colspan=\"5\" style=\"color:#444;\">— empty —</td></tr>");
            }
        }

        sb.AppendLine("</table>");

        sb.AppendLine(PageFooter(refresh));
        return sb.ToString();
    }

    /// <summary>404 page.</summary>
    private static string Generate404(string route)
    {
        // A standalone page without the shared header or navigation. The requested route is
        // escaped before being echoed back.
        var sb = new StringBuilder();
        sb.AppendLine("<!DOCTYPE html><html><head><title>Not Found</title>");
        sb.AppendLine("<style>body { font-family: sans-serif; background: #0e0e20; color: #cc6666; padding: 40px; }</style>");
        sb.AppendLine("</head><body>");
        sb.AppendLine($"<h1>Page Not Found</h1>");
        sb.AppendLine($"<p>The page <code>{HtmlParts.Esc(route)}</code> does not exist.</p>");
        sb.AppendLine("<p><a href=\"/\" style=\"color:#6688cc;\">Go to Home</a></p>");
        sb.AppendLine("</body></html>");
        return sb.ToString();
    }

    // ================================================================
    // TRACK STAGING PAGE — driver/announcer queue entry
    // ================================================================

    /// <summary>
    /// Serves the track staging page at /stage.html.
    /// This page lets pit crew and announcers add drivers to the
    /// staging queue from the announcer desk — on any device (iPad, laptop).
    /// Drivers pull up the queue to see who's next and which lane.
    /// </summary>
    private string GenerateTrackStaging()
    {
        // Gather classes and drivers for the queue entry form
        var db = _main.Database;
        // With no database the class list is empty and the page still renders, just without class
        // buttons.
        var classes = db?.GetClasses() ?? new List<ClassEntity>();

        // Builds a JSON array literal that is inlined as the page's classes constant. For example,
        // one class with Id 3 named Pro gives [{"id":3,"name":"Pro"}], and no classes give [].
        var classOptions = new StringBuilder("[");
        for (int i = 0; i < classes.Count; i++)
        {
            if (i > 0) classOptions.Append(',');
            // EscapeJs prepares the name for a double-quoted string inside this literal.
            classOptions.Append($"{{\"id\":{classes[i].Id},\"name\":\"{EscapeJs(classes[i].Name)}\"}}");
        }
        classOptions.Append(']');

        // In this verbatim interpolated string, doubled quotes emit one quote and doubled braces
        // emit literal braces, so JavaScript template parts like ${{x}} come out as ${x}. In the
        // page script, a class button sets selClassId and calls loadDrivers, which posts {classId}
        // to /api/drivers. filterDrivers then narrows the list by name or number and draws L and R
        // buttons that post to /api/stage. loadQueue posts {action:'queue'} to /api/drivers on
        // load and every 3000 ms, and it treats "- none -" as an empty lane. ej escapes names for
        // the single-quoted onclick arguments.
        return $@"<!DOCTYPE html><html><head>
<meta charset=""utf-8"">
<meta name=""viewport"" content=""width=device-width, initial-scale=1, user-scalable=no"">
<title>Track Staging — {BrandInfo.AppName}</title>
<style>
*{{box-sizing:border-box;margin:0;padding:0}}
body{{font-family:-apple-system,'Segoe UI',sans-serif;background:#0e0e20;color:#ccc;padding:0;-webkit-tap-highlight-color:transparent}}

/* Top queue display */
.queue-bar{{display:flex;gap:0;border-bottom:2px solid #333;min-height:44vh}}
.lane-col{{flex:1;display:flex;flex-direction:column}}
.lane-col.left{{border-right:1px solid #333}}
.lane-header{{padding:8px;font-size:15px;font-weight:bold;text-align:center}}
.lane-header.left{{background:#0a1a3a;color:#4488ff}}
.lane-header.right{{background:#2a0a0a;color:#ff6644}}
.lane-queue{{flex:1;overflow-y:auto;-webkit-overflow-scrolling:touch;padding:4px}}
.q-item{{display:flex;justify-content:space-between;align-items:center;padding:8px;margin:2px 0;background:#1a1a30;border:1px solid #2d2d44;border-radius:4px;font-size:14px}}
.q-item .cls{{color:#cccc00;font-size:11px}}
.q-item .name{{font-weight:bold}}
.q-item .num{{color:#888;font-family:monospace;font-size:12px}}
.q-remove{{background:#661111;color:#ff6666;border:none;border-radius:4px;padding:6px 10px;font-size:16px;font-weight:bold;cursor:pointer}}
.q-remove:active{{background:#881111}}
.q-empty{{color:#444;font-size:13px;text-align:center;padding:20px}}
.q-bye{{text-align:center;padding:6px;color:#666;font-style:italic;font-size:13px;background:#1a1a20;margin:2px 0;border-radius:4px}}

/* Bottom controls */
.controls{{padding:8px;max-height:56vh;display:flex;flex-direction:column}}
.class-row{{display:flex;gap:4px;flex-wrap:wrap;margin-bottom:6px}}
.class-btn{{background:#2d2d44;color:#ccc;border:2px solid #444;border-radius:6px;padding:8px 10px;font-size:13px;font-weight:bold;cursor:pointer;user-select:none}}
.class-btn.active{{background:#1a3a1a;border-color:#0c0;color:#0f0}}
.class-btn:active{{transform:scale(0.95)}}
.search-bar{{width:100%;padding:10px;font-size:16px;border:2px solid #444;border-radius:6px;background:#1a1a30;color:#fff;margin-bottom:6px}}
.search-bar::placeholder{{color:#555}}
.driver-list{{flex:1;overflow-y:auto;-webkit-overflow-scrolling:touch;display:flex;flex-direction:column;gap:2px}}
.d-row{{display:flex;align-items:center;background:#1a1a30;border:1px solid #2d2d44;border-radius:4px;padding:4px 8px}}
.d-info{{flex:1}}
.d-name{{font-size:14px;font-weight:bold}}
.d-detail{{font-size:11px;color:#888;font-family:monospace}}
.d-actions{{display:flex;gap:4px}}
.btn-left,.btn-right{{border:none;border-radius:4px;padding:10px 12px;font-size:13px;font-weight:bold;cursor:pointer;color:#fff}}
.btn-left{{background:#1a3a6a}}
.btn-left:active{{background:#2255aa}}
.btn-right{{background:#6a2a1a}}
.btn-right:active{{background:#aa4422}}
.btn-bye{{background:#333;color:#888;border:none;border-radius:4px;padding:10px 8px;font-size:12px;cursor:pointer}}

.toast{{position:fixed;bottom:60px;left:50%;transform:translateX(-50%);padding:10px 20px;border-radius:6px;font-size:15px;font-weight:bold;display:none;z-index:100}}
.toast.ok{{background:#0c0;color:#000}}
.toast.err{{background:#c44;color:#fff}}
</style>
</head><body>

<!-- TOP: Two-lane queue display -->
<div class=""queue-bar"">
  <div class=""lane-col left"">
    <div class=""lane-header left"">LEFT LANE</div>
    <div class=""lane-queue"" id=""leftQueue""><div class=""q-empty"">Empty</div></div>
  </div>
  <div class=""lane-col"">
    <div class=""lane-header right"">RIGHT LANE</div>
    <div class=""lane-queue"" id=""rightQueue""><div class=""q-empty"">Empty</div></div>
  </div>
</div>

<!-- BOTTOM: Class + driver selection -->
<div class=""controls"">
  <div class=""class-row"" id=""classRow""></div>
  <input type=""text"" class=""search-bar"" id=""search"" placeholder=""Search car # or name..."" oninput=""filterDrivers()"">
  <div class=""driver-list"" id=""driverList""></div>
</div>

<div class=""toast"" id=""toast""></div>

<script>
const classes = {classOptions};
let selClassId = null, selClassName = '';
let allDrivers = [];

// Build class buttons
const cr = document.getElementById('classRow');
classes.forEach(c => {{
  const b = document.createElement('div');
  b.className = 'class-btn';
  b.textContent = c.name;
  b.onclick = () => {{ document.querySelectorAll('.class-btn').forEach(x=>x.classList.remove('active')); b.classList.add('active'); selClassId=c.id; selClassName=c.name; loadDrivers(); }};
  cr.appendChild(b);
}});

async function loadDrivers() {{
  if (!selClassId) return;
  try {{
    const r = await fetch('/api/drivers',{{method:'POST',body:JSON.stringify({{classId:selClassId}})}});
    allDrivers = await r.json();
    filterDrivers();
  }} catch(e) {{ toast('Failed to load',true); }}
}}

function filterDrivers() {{
  const q = document.getElementById('search').value.toLowerCase();
  const list = document.getElementById('driverList');
  list.innerHTML = '';
  allDrivers.filter(d => d.name.toLowerCase().includes(q) || d.number.includes(q)).forEach(d => {{
    const div = document.createElement('div');
    div.className = 'd-row';
    div.innerHTML = `<div class=""d-info""><div class=""d-name"">#${{esc(d.number)}} ${{esc(d.name)}}</div><div class=""d-detail"">DI ${{d.dialIn.toFixed(3)}}</div></div>
      <div class=""d-actions"">
        <button class=""btn-left"" onclick=""stage('${{ej(d.name)}}',${{d.dialIn}},'Left')"">L</button>
        <button class=""btn-right"" onclick=""stage('${{ej(d.name)}}',${{d.dialIn}},'Right')"">R</button>
      </div>`;
    list.appendChild(div);
  }});
}}

async function stage(name, dialIn, lane) {{
  try {{
    const r = await fetch('/api/stage',{{method:'POST',headers:{{'Content-Type':'application/json'}},
      body:JSON.stringify({{className:selClassName,driverName:name,dialIn:dialIn,lane:lane}})}});
    const res = await r.json();
    if (res.ok) {{ toast(name+' → '+lane); loadQueue(); }}
    else toast(res.error||'Failed',true);
  }} catch(e) {{ toast('Network error',true); }}
}}

async function addBye(lane) {{
  try {{
    await fetch('/api/stage',{{method:'POST',headers:{{'Content-Type':'application/json'}},
      body:JSON.stringify({{className:selClassName||'BYE',driverName:'BYE',dialIn:0,lane:lane}})}});
    loadQueue();
  }} catch(e) {{}}
}}

async function removeFromQueue(index) {{
  try {{
    await fetch('/api/stage',{{method:'POST',headers:{{'Content-Type':'application/json'}},
      body:JSON.stringify({{action:'remove',index:index}})}});
    loadQueue();
    toast('Removed');
  }} catch(e) {{ toast('Error',true); }}
}}

async function loadQueue() {{
  try {{
    const r = await fetch('/api/drivers',{{method:'POST',body:JSON.stringify({{action:'queue'}})}});
    const q = await r.json();
    const lq = document.getElementById('leftQueue');
    const rq = document.getElementById('rightQueue');

    if (!q.length) {{
      lq.innerHTML = '<div class=""q-empty"">No cars staged</div>';
      rq.innerHTML = '<div class=""q-empty"">No cars staged</div>';
      return;
    }}

    lq.innerHTML = '';
    rq.innerHTML = '';

    q.forEach((item, i) => {{
      // Left lane
      if (item.left && item.left !== '- none -') {{
        lq.innerHTML += `<div class=""q-item""><div><div class=""cls"">${{esc(item.className)}}</div><div class=""name"">${{esc(item.left)}}</div></div><button class=""q-remove"" onclick=""removeFromQueue(${{item.index}})"">&times;</button></div>`;
      }} else {{
        lq.innerHTML += `<div class=""q-bye"">— empty —</div>`;
      }}
      // Right lane
      if (item.right && item.right !== '- none -') {{
        rq.innerHTML += `<div class=""q-item""><div><div class=""cls"">${{esc(item.className)}}</div><div class=""name"">${{esc(item.right)}}</div></div><button class=""q-remove"" onclick=""removeFromQueue(${{item.index}})"">&times;</button></div>`;
      }} else {{
        rq.innerHTML += `<div class=""q-bye"">— empty —</div>`;
      }}
    }});

    // Add bye buttons at bottom
    lq.innerHTML += `<button class=""btn-bye"" onclick=""addBye('Left')"" style=""width:100%;margin-top:4px"">+ BYE</button>`;
    rq.innerHTML += `<button class=""btn-bye"" onclick=""addBye('Right')"" style=""width:100%;margin-top:4px"">+ BYE</button>`;
  }} catch(e) {{}}
}}

function toast(msg, err) {{
  const t = document.getElementById('toast');
  t.textContent = msg;
  t.className = 'toast '+(err?'err':'ok');
  t.style.display = 'block';
  setTimeout(()=>t.style.display='none', 1500);
}}

function esc(s) {{ return s.replace(/&/g,'&amp;').replace(/</g,'&lt;').replace(/>/g,'&gt;'); }}
function ej(s) {{ return s.replace(/\\/g,'\\\\').replace(/'/g,""\\'""); }}

loadQueue();
setInterval(loadQueue, 3000);
</script>
</body></html>";
    }

    /// <summary>Handles POST /api/stage requests from the staging page.</summary>
    private string HandleStageDriver(string body)
    {
        // Handles two request shapes: {action:'remove', index} removes a queue slot, and anything
        // else stages a driver into a lane. Every failure, including malformed JSON, is caught and
        // returned as ok:false with the exception message.
        try
        {
            // Parse throws on invalid JSON; the catch below turns that into an error response.
            var doc = System.Text.Json.JsonDocument.Parse(body);
            var root = doc.RootElement;

            // The queue is changed in place on the shared staging view model, so the desktop app
            // and every page see the change.
            var staging = _main.Staging;
            var queue = staging.Queue;

            // Check for remove action
            if (root.TryGetProperty("action", out var action) && action.GetString() == "remove")
            {
                // The index is a position in Slots, empty slots included; GetQueueJson reports the
                // same unfiltered positions, so an index from the page points at the intended
                // slot. The whole slot is removed, which clears both lanes at once.
                int removeIdx = root.GetProperty("index").GetInt32();
                if (removeIdx >= 0 && removeIdx < queue.Slots.Count)
                {
                    queue.Slots.RemoveAt(removeIdx);
                    // NotifyNextUp runs after the removal so that state derived from the queue is
                    // updated.
                    staging.NotifyNextUp();
                    return $"{{\"ok\":true}}";
                }
                // An index below zero or at or past Slots.Count leaves the queue unchanged.
                return $"{{\"ok\":false,\"error\":\"Invalid index\"}}";
            }

            // GetProperty throws when a property is absent and GetDecimal throws when dialIn is
            // not a number; both reach the catch below. A JSON null name becomes an empty string.
            string className = root.GetProperty("className").GetString() ?? "";
            string driverName = root.GetProperty("driverName").GetString() ?? "";
            decimal dialIn = root.GetProperty("dialIn").GetDecimal();
            // Only the exact string "Left" selects the left lane; any other value, such as "left"
            // or "Right", fills the right lane.
            string lane = root.GetProperty("lane").GetString() ?? "Left";

            // Find or create staging slot
            StagingEntry? slot = null;
            // Only the last slot is checked: if its side for this lane is "- none -" or empty, the
            // driver pairs into it; otherwise a new slot is appended. For example, if the last
            // slot has left "A" and right "- none -", staging B Right fills that slot, and staging
            // C Left then appends a new one.
            if (queue.Slots.Count > 0)
            {
                var lastSlot = queue.Slots[queue.Slots.Count - 1];
                if (lane == "Left"
                    ? lastSlot.LeftDriver == "- none -" || string.IsNullOrEmpty(lastSlot.LeftDriver)
                    : lastSlot.RightDriver == "- none -" || string.IsNullOrEmpty(lastSlot.RightDriver))
                {
                    slot = lastSlot;
                }
            }
            if (slot == null)
            {
                // A new slot takes the requested class name right away.
                slot = new StagingEntry { ClassName = className };
                queue.Slots.Add(slot);
            }

            // A reused slot keeps its existing class unless that class is the placeholder or
            // empty, so a driver paired into a slot shows under the first driver's class.
            if (slot.ClassName == "- none -" || string.IsNullOrEmpty(slot.ClassName))
                slot.ClassName = className;

            if (lane == "Left")
            {
                slot.LeftDriver = driverName;
                slot.LeftDialIn = dialIn;
            }
            else
            {
                slot.RightDriver = driverName;
                slot.RightDialIn = dialIn;
            }

            // Runs after every successful staging so listeners see the updated queue.
            staging.NotifyNextUp();

            // The page reads only ok and error from this object and builds its own toast text, so
            // the message field is informational.
            return $"{{\"ok\":true,\"message\":\"{EscapeJs(driverName)} → {lane}\"}}";
        }
        catch (Exception ex)
        {
            // The message is escaped so the error response remains valid JSON.
            return $"{{\"ok\":false,\"error\":\"{EscapeJs(ex.Message)}\"}}";
        }
    }

    /// <summary>
    /// Handles POST /api/drivers — returns driver list for a class.
    /// Also handles POST /api/drivers with action=queue to get current staging queue.
    /// </summary>
    private string HandleGetDrivers(string body)
    {
        // Serves two request shapes: {action:'queue'} returns the staging queue, and anything else
        // must carry classId and returns that class's drivers. Any exception yields "[]", which
        // the page shows as an empty list.
        try
        {
            var doc = System.Text.Json.JsonDocument.Parse(body);
            var root = doc.RootElement;

            // Queue request
            if (root.TryGetProperty("action", out var action) && action.GetString() == "queue")
            {
                // The queue request is answered before classId is read, so queue polls need no
                // classId.
                return GetQueueJson();
            }

            // GetInt32 throws when classId is absent or not an integer; the catch returns "[]".
            int classId = root.GetProperty("classId").GetInt32();
            // With no database the result is an empty array.
            var drivers = _main.Database?.GetDriversByClass(classId) ?? new List<DriverEntity>();

            var sb = new StringBuilder("[");
            for (int i = 0; i < drivers.Count; i++)
            {
                var d = drivers[i];
                // Deleted or inactive drivers are left out of the list.
                if (d.IsDeleted || !d.IsActive) continue;
                // A comma is added only after the first emitted item; checking the builder length
                // instead of i keeps commas correct when drivers are skipped.
                if (sb.Length > 1) sb.Append(',');
                // Invariant culture keeps dialIn as a JSON number with '.' as the decimal
                // separator in every system locale. Number is emitted as a string because the page
                // calls number.includes on it.
                sb.Append(string.Create(CultureInfo.InvariantCulture,
                    $"{{\"name\":\"{EscapeJs(d.Name)}\",\"number\":\"{EscapeJs(d.Number)}\",\"dialIn\":{d.DialIn}}}"));
            }
            sb.Append(']');
            return sb.ToString();
        }
        catch
        {
            // Returning an empty array keeps the page's response.json() call from failing.
            return "[]";
        }
    }

    /// <summary>Gets current staging queue as JSON array of two-lane groups.</summary>
    private string GetQueueJson()
    {
        // Produces one object per non-empty slot with its queue index, class and both lane names;
        // a lane may read "- none -", which the page shows as empty.
        var queue = _main.Staging.Queue;
        var sb = new StringBuilder("[");
        for (int i = 0; i < queue.Slots.Count; i++)
        {
            var slot = queue.Slots[i];
            // Empty slots are skipped, but index keeps the slot's real position i; for example
            // slots [A, empty, B] report indexes 0 and 2, so a remove request for index 2 hits B.
            if (slot.IsEmpty) continue;
            // Same comma rule as the driver list: a comma is added only once the builder holds
            // more than "[".
            if (sb.Length > 1) sb.Append(',');
            sb.Append($"{{\"index\":{i},\"className\":\"{EscapeJs(slot.ClassName)}\",\"left\":\"{EscapeJs(slot.LeftDriver)}\",\"right\":\"{EscapeJs(slot.RightDriver)}\"}}");
        }
        sb.Append(']');
        return sb.ToString();
    }

    /// <summary>
    /// Backslashes are doubled first so the backslashes added for quotes and newlines are not
    /// doubled again; for example a"b becomes a\"b. The result is placed inside double-quoted JSON
    /// and JavaScript strings.
    /// </summary>
    private static string EscapeJs(string s) =>
        s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n");
}
