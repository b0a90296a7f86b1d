/*
 * Loads and saves the program's flat data files under DataDirectory, all in Latin-1. Most files
 * are text records ended by CR; loaders also strip an LF after each CR. Every Load method returns
 * an empty or default object when its file is missing. Every Save method creates the folder first
 * and replaces the whole file. Classes and drivers are sorted the same way on load and on save.
 * The staging queue uses control-character separators, the configuration is read by record
 * position, and fileXref.dat is binary with big-endian counts.
 */
using System.IO;
using System.Text;
using WelriLix.Models;

namespace WelriLix.Services;

/// <summary>
/// The only state is the directory path. Every method resolves its file name against it at call
/// time, so changing DataDirectory redirects all later loads and saves.
/// </summary>
public class FileService
{
    private const char DC1 = '\x11';
    private const char DC4 = '\x14';
    private const char CR = '\r';
    private const char LF = '\n';
    private const char TAB = '\t';

    public string DataDirectory { get; set; }

    public FileService(string dataDirectory)
    {
        DataDirectory = dataDirectory;
    }

    /// <summary>
    /// Path.Combine returns a rooted filename unchanged, so such a name bypasses DataDirectory.
    /// </summary>
    private string FullPath(string filename) => Path.Combine(DataDirectory, filename);

    /// <summary>
    /// Called by every save, by AppendAudit and by RemoveFile so that writes succeed on a fresh
    /// folder. Loads never call it; a missing folder just yields defaults.
    /// </summary>
    private void EnsureDirectory()
    {
        if (!Directory.Exists(DataDirectory))
            Directory.CreateDirectory(DataDirectory);
    }

    // --- Classes ---

    public List<RaceClass> LoadClasses()
    {
        var classes = new List<RaceClass>();
        var path = FullPath("classes.dat");
        if (!File.Exists(path)) return classes;

        // Each record ends with CR. RemoveEmptyEntries drops the empty piece after the final CR,
        // and the TrimStart below removes an LF left by CRLF files.
        var lines = File.ReadAllText(path, Encoding.Latin1).Split('\r', StringSplitOptions.RemoveEmptyEntries);
        foreach (var raw in lines)
        {
            var line = raw.TrimStart('\n');
            // Pieces shorter than two characters after trimming, such as a stray trailing LF, are
            // skipped rather than handed to RaceClass.FromDataLine.
            if (line.Length < 2) continue;
            classes.Add(RaceClass.FromDataLine(line));
        }

        // Ordinal, case-insensitive name order, the same comparison SaveClasses uses, so a load
        // after a save keeps the saved order.
        classes.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
        return classes;
    }

    public void SaveClasses(List<RaceClass> classes)
    {
        EnsureDirectory();
        var path = FullPath("classes.dat");
        // Sorts the caller's list in place, so the caller sees the file order after saving.
        classes.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));

        // The using declaration disposes, and so flushes, the writer when the method returns.
        // Passing false replaces any existing file.
        using var writer = new StreamWriter(path, false, Encoding.Latin1);
        foreach (var cls in classes)
        {
            writer.Write(cls.ToDataLine());
            // CR alone ends each record, with no LF, matching the CR split in LoadClasses.
            writer.Write('\r');
        }
    }

    // --- Drivers ---

    public List<Driver> LoadDrivers()
    {
        var drivers = new List<Driver>();
        var path = FullPath("drivers.dat");
        if (!File.Exists(path)) return drivers;

        var lines = File.ReadAllText(path, Encoding.Latin1).Split('\r', StringSplitOptions.RemoveEmptyEntries);
        foreach (var raw in lines)
        {
            var line = raw.TrimStart('\n');
            // Unlike classes, only blank or whitespace pieces are skipped, so a one-character
            // record still reaches Driver.FromDataLine.
            if (string.IsNullOrWhiteSpace(line)) continue;
            drivers.Add(Driver.FromDataLine(line));
        }

        // Orders by class name, then by car number. Numbers compare as text, so "10" sorts before
        // "9".
        drivers.Sort((a, b) =>
        {
            var cmp = string.Compare(a.ClassName, b.ClassName, StringComparison.OrdinalIgnoreCase);
            if (cmp != 0) return cmp;
            return string.Compare(a.Number, b.Number, StringComparison.OrdinalIgnoreCase);
        });
        return drivers;
    }

    public void SaveDrivers(List<Driver> drivers)
    {
        EnsureDirectory();
        var path = FullPath("drivers.dat");
        // Same comparer as LoadDrivers; this also sorts the caller's list in place.
        drivers.Sort((a, b) =>
        {
            var cmp = string.Compare(a.ClassName, b.ClassName, StringComparison.OrdinalIgnoreCase);
            if (cmp != 0) return cmp;
            return string.Compare(a.Number, b.Number, StringComparison.OrdinalIgnoreCase);
        });

        using var writer = new StreamWriter(path, false, Encoding.Latin1);
        foreach (var driver in drivers)
        {
            writer.Write(driver.ToDataLine());
            writer.Write('\r');
        }
    }

    // --- Staging Queue ---

    public StagingQueue LoadStagingQueue()
    {
        // Slots already present in a new queue are overwritten by index below; records beyond them
        // are appended.
        var queue = new StagingQueue();
        var path = FullPath("staging.dat");
        if (!File.Exists(path)) return queue;

        var content = File.ReadAllText(path, Encoding.Latin1);
        // Content shorter than two characters is treated as no records.
        if (content.Length < 2) return queue;

        // Parse up to 5 slots from the staging file
        var remaining = content;
        // At most five records are read, matching the five-slot cap in SaveStagingQueue. Example:
        // "1Stock", DC1, "A12", TAB, "B7", TAB, "10.500", TAB, "11.250", DC4 gives class "Stock",
        // drivers A12 and B7, and dial-ins 10.5 and 11.25.
        for (int i = 0; i < 5 && remaining.Length >= 2; i++)
        {
            // Format: [sortDigit][ClassName] DC1 [LeftCar,RightCar,LeftDial,RightDial] [DC4 or CR]
            var dc1Pos = remaining.IndexOf('\x11');
            if (dc1Pos < 0) break;

            // A record ends at the first DC4. Failing that, it ends at the first CR, and failing
            // both, at the end of the text.
            var dc4Pos = remaining.IndexOf('\x14');
            if (dc4Pos < 0) dc4Pos = remaining.IndexOf('\r');
            if (dc4Pos < 0) dc4Pos = remaining.Length;

            // Data after DC1
            var sortAndClass = remaining[..dc1Pos];
            var carsDial = remaining[(dc1Pos + 1)..dc4Pos];
            // Fields are tab-separated in the order left driver, right driver, left dial-in, right
            // dial-in.
            var fields = carsDial.Split('\t');

            // Extract class name (skip the leading sort digit)
            var className = "";
            // A DC1 at position 0 leaves nothing before it, so the class becomes "- none -".
            if (dc1Pos > 0)
            {
                // Only the single leading sort digit that SaveStagingQueue writes before the class
                // name is skipped.
                int j = 0;
                if (sortAndClass[0] >= '0' && sortAndClass[0] <= '9') j++;
                // A prefix holding only the digit, as SaveStagingQueue writes for an empty slot,
                // gives j == dc1Pos and an empty name. That empty name then maps to "- none -".
                className = j < dc1Pos ? sortAndClass[j..] : "";
            }

            var entry = new StagingEntry { ClassName = string.IsNullOrEmpty(className) ? "- none -" : className };
            if (fields.Length >= 1) entry.LeftDriver = fields[0];
            if (fields.Length >= 2) entry.RightDriver = fields[1];
            // A dial-in that is missing or fails to parse keeps the entry's default. Both TryParse
            // and the "F3" format in SaveStagingQueue use the current culture.
            if (fields.Length >= 3 && decimal.TryParse(fields[2], out var ld)) entry.LeftDialIn = ld;
            if (fields.Length >= 4 && decimal.TryParse(fields[3], out var rd)) entry.RightDialIn = rd;

            // Replacing by index keeps slot order equal to record order in the file.
            if (i < queue.Slots.Count)
                queue.Slots[i] = entry;
            else
                queue.Slots.Add(entry);

            // Advance past this record
            if (dc4Pos + 1 >= remaining.Length) break;
            remaining = remaining[(dc4Pos + 1)..];
        }

        return queue;
    }

    public void SaveStagingQueue(StagingQueue queue)
    {
        EnsureDirectory();
        var path = FullPath("staging.dat");
        var sb = new StringBuilder();

        // Slots beyond the fifth are not written.
        var count = Math.Min(queue.Slots.Count, 5);
        for (int i = 0; i < count; i++)
        {
            var slot = queue.Slots[i];
            // Writes the digits '1' through '5' in slot order; LoadStagingQueue skips this digit.
            sb.Append((char)('1' + i)); // sort order digit
            // An empty slot writes only its digit before DC1, which LoadStagingQueue reads back as
            // "- none -".
            if (!slot.IsEmpty)
                sb.Append(slot.ClassName);
            sb.Append('\x11'); // DC1
            sb.Append(slot.LeftDriver);
            sb.Append('\t');
            sb.Append(slot.RightDriver);
            sb.Append('\t');
            sb.Append(slot.LeftDialIn.ToString("F3"));
            sb.Append('\t');
            sb.Append(slot.RightDialIn.ToString("F3"));

            // DC4 separates records and CR follows only the last one. LoadStagingQueue therefore
            // finds a DC4 first for every record but the final one.
            if (i < count - 1)
                sb.Append('\x14'); // DC4 between records
            else
                sb.Append('\r'); // CR ends file
        }

        // The whole queue is built in memory and written in one call, replacing the file.
        File.WriteAllText(path, sb.ToString(), Encoding.Latin1);
    }

    // --- Configuration ---

    public AppConfiguration LoadConfiguration()
    {
        var cfg = new AppConfiguration();
        var path = FullPath("xldata.cfg");
        if (!File.Exists(path)) return cfg;

        var content = File.ReadAllText(path, Encoding.Latin1);
        // Empty records are kept, so each setting is found by its position among all records; only
        // the empty tail after the final CR is dropped. Reads below must follow SaveConfiguration's
        // write order, records 1 to 36.
        var lines = content.Split('\r');
        // "A\rB\r" splits into "A", "B" and an empty piece; the empty piece, or one holding only
        // LF, is dropped here.
        if (lines[^1].TrimStart('\n').Length == 0) lines = lines[..^1];

        // Helper to get line, empty when past the end
        string Line(int index) => index < lines.Length ? lines[index] : "";

        // LFs are stripped from every record before the first Line call, so CRLF files read the
        // same as CR-only files.
        foreach (var l in lines.Index())
        {
            lines[l.Index] = l.Item.TrimStart('\n');
        }

        // idx advances by one per record read. Each read below must stay aligned with the matching
        // WL call in SaveConfiguration.
        int idx = 0;
        cfg.Heading1 = Line(idx++);
        cfg.Heading2 = Line(idx++);
        cfg.DataCommPort = Line(idx++);
        cfg.PrinterCommPort = Line(idx++);
        // A failed parse leaves the AppConfiguration default in place, but idx still advances past
        // the record.
        if (int.TryParse(Line(idx++), out var lf)) cfg.LineFeedCount = lf;
        if (int.TryParse(Line(idx++), out var ap)) cfg.AutoPrint = ap;
        if (int.TryParse(Line(idx++), out var sp)) cfg.ServerPort = sp;
        cfg.LocalPrinter = Line(idx++);
        // Only an exact "Y" sets true; anything else, including "y" or an empty record, gives
        // false.
        cfg.ThermalPrinter = Line(idx++) == "Y";
        cfg.PerfectRT = Line(idx++) == "Y";

        // TowerReady + SensorTest (line)
        var trStr = Line(idx++);
        // A record shorter than two characters leaves both flags at their defaults.
        if (trStr.Length >= 2)
        {
            cfg.EnableTowerReady = trStr[0] == 'Y';
            cfg.SensorTestMonitor = trStr[1] == 'Y';
        }

        // Footer display flags + messages (one data line)
        var footerStr = Line(idx++);
        // The first four characters are '1' or '0' display flags, and the DC1-separated messages
        // follow. The trailing DC1 written by the save adds a fifth empty piece that is ignored.
        // Example: "1010Hi" followed by four DC1s sets Show60 and Show660 and makes Text60 "Hi".
        if (footerStr.Length >= 4)
        {
            cfg.Show60 = footerStr[0] == '1';
            cfg.Show330 = footerStr[1] == '1';
            cfg.Show660 = footerStr[2] == '1';
            cfg.Show1000 = footerStr[3] == '1';

            var messages = footerStr[4..].Split('\x11');
            if (messages.Length >= 1) cfg.Text60 = messages[0];
            if (messages.Length >= 2) cfg.Text330 = messages[1];
            if (messages.Length >= 3) cfg.Text660 = messages[2];
            if (messages.Length >= 4) cfg.Text1000 = messages[3];
        }

        // HTML Refresh settings
        (cfg.HtmlLadderElims, cfg.RefreshLadderElims) = ParseHtmlRefresh(Line(idx++));
        (cfg.HtmlSingleElims, cfg.RefreshSingleElims) = ParseHtmlRefresh(Line(idx++));
        (cfg.HtmlScoreboard, cfg.RefreshScoreboard) = ParseHtmlRefresh(Line(idx++));

        // Announcer + Chicago (same data line, DC1-separated)
        var annData = Line(idx++).Split('\x11');
        (cfg.HtmlAnnouncer, cfg.RefreshAnnouncer) = ParseHtmlRefresh(annData[0]);
        // With no DC1 in the record, the Chicago settings keep their defaults.
        if (annData.Length >= 2)
            (cfg.HtmlChicago, cfg.RefreshChicago) = ParseHtmlRefresh(annData[1]);

        // Practice + Qualify (same data line, DC1-separated)
        var pracData = Line(idx++).Split('\x11');
        (cfg.HtmlPractice, cfg.RefreshPractice) = ParseHtmlRefresh(pracData[0]);
        // With no DC1 in the record, the Qualify settings keep their defaults.
        if (pracData.Length >= 2)
            (cfg.HtmlQualify, cfg.RefreshQualify) = ParseHtmlRefresh(pracData[1]);

        (cfg.HtmlStaging, cfg.RefreshStaging) = ParseHtmlRefresh(Line(idx++));

        // Expansion + RegNotes
        cfg.Expansion2 = Line(idx++);
        // Reads up to seven notes but stops at the last record, leaving any remaining notes
        // unchanged.
        for (int i = 0; i < 7 && idx < lines.Length; i++)
            cfg.RegNotes[i] = Line(idx++);

        cfg.Heading3 = Line(idx++);
        cfg.Heading4 = Line(idx++);

        // Race settings: [prestage][speed][distance]
        var raceStr = Line(idx++);
        // Each character minus '0' gives its digit value, so "213" sets PrestageMode 2, SpeedUnit
        // 1 and TrapDistance 3.
        if (raceStr.Length >= 3)
        {
            cfg.PrestageMode = raceStr[0] - '0';
            cfg.SpeedUnit = raceStr[1] - '0';
            cfg.TrapDistance = raceStr[2] - '0';
        }

        // Reds/Colors
        var colorStr = Line(idx++);
        if (colorStr.Length >= 2)
        {
            cfg.RedsEnabled = colorStr[0] == 'Y';
            cfg.ColorsEnabled = colorStr[1] == 'Y';
        }

        // Record 31; a non-number keeps the default BufferSync.
        if (int.TryParse(Line(idx++), out var sync)) cfg.BufferSync = sync;

        // Stage Queue flags
        var stageStr = Line(idx++);
        // Example: "YNY5" sets StageQueue true, StageQueue2 false, AutoAccept true and
        // AutoAcceptDelay 5. The delay is everything from the fourth character on.
        if (stageStr.Length >= 2)
        {
            cfg.StageQueue = stageStr[0] == 'Y';
            cfg.StageQueue2 = stageStr[1] == 'Y';
            if (stageStr.Length >= 3) cfg.AutoAccept = stageStr[2] == 'Y';
            if (stageStr.Length > 3 && int.TryParse(stageStr[3..], out var delay))
                cfg.AutoAcceptDelay = delay;
        }

        cfg.LogoImageFile = Line(idx++);

        // Optional remaining fields (may not exist in all configs)
        if (idx < lines.Length) cfg.DialInCommPort = Line(idx++);
        // Records 34 to 36 are read only if the file holds them; otherwise their defaults stay.
        if (idx < lines.Length)
        {
            if (int.TryParse(Line(idx++), out var vd)) cfg.VideoDelay = vd;
        }
        if (idx < lines.Length) cfg.VideoFilePath = Line(idx++);

        return cfg;
    }

    public void SaveConfiguration(AppConfiguration cfg)
    {
        EnsureDirectory();
        var path = FullPath("xldata.cfg");

        // One \r-terminated record per setting
        using var writer = new StreamWriter(path, false, Encoding.Latin1);

        // Every value becomes one record. A CR inside any value would start an extra record and
        // shift every later position; only PadCenter removes CR and LF.
        void WL(string text) { writer.Write(text); writer.Write('\r'); }

        // Headings are centered to a fixed 39 characters; see PadCenter.
        WL(PadCenter(cfg.Heading1, 39));                                                                    //  1
        WL(PadCenter(cfg.Heading2, 39));                                                                    //  2
        WL(cfg.DataCommPort);                                                                               //  3
        WL(cfg.PrinterCommPort);                                                                            //  4
        WL(cfg.LineFeedCount.ToString());                                                                   //  5
        WL(cfg.AutoPrint.ToString());                                                                       //  6
        WL(cfg.ServerPort.ToString());                                                                      //  7
        WL(cfg.LocalPrinter);                                                                               //  8
        WL(cfg.ThermalPrinter ? "Y" : "N");                                                                 //  9
        WL(cfg.PerfectRT ? "Y" : "N");                                                                      // 10
        WL((cfg.EnableTowerReady ? "Y" : "N") + (cfg.SensorTestMonitor ? "Y" : "N"));                       // 11
        WL((cfg.Show60 ? "1" : "0") + (cfg.Show330 ? "1" : "0") + (cfg.Show660 ? "1" : "0") + (cfg.Show1000 ? "1" : "0") +
            cfg.Text60 + "\x11" + cfg.Text330 + "\x11" + cfg.Text660 + "\x11" + cfg.Text1000 + "\x11");     // 12 (DC1 after last msg too)
        WL(FormatHtmlRefresh(cfg.HtmlLadderElims, cfg.RefreshLadderElims));                                  // 13
        WL(FormatHtmlRefresh(cfg.HtmlSingleElims, cfg.RefreshSingleElims));                                  // 14
        WL(FormatHtmlRefresh(cfg.HtmlScoreboard, cfg.RefreshScoreboard));                                    // 15
        WL(FormatHtmlRefresh(cfg.HtmlAnnouncer, cfg.RefreshAnnouncer) + "\x11" +
           FormatHtmlRefresh(cfg.HtmlChicago, cfg.RefreshChicago));                                          // 16
        WL(FormatHtmlRefresh(cfg.HtmlPractice, cfg.RefreshPractice) + "\x11" +
           FormatHtmlRefresh(cfg.HtmlQualify, cfg.RefreshQualify));                                          // 17
        WL(FormatHtmlRefresh(cfg.HtmlStaging, cfg.RefreshStaging));                                          // 18
        WL(cfg.Expansion2);                                                                                  // 19
        // Always writes seven records so positions 27 to 36 stay fixed. Missing notes are written
        // empty, and longer ones are cut to 15 characters.
        for (int i = 0; i < 7; i++)                                                                          // 20-26
        {
            var note = i < cfg.RegNotes.Length ? cfg.RegNotes[i] : "";
            if (note.Length > 15) note = note[..15];
            WL(note);
        }
        WL(PadCenter(cfg.Heading3, 39));                                                                     // 27
        WL(PadCenter(cfg.Heading4, 39));                                                                     // 28
        // LoadConfiguration reads one character per value, so each value must be a single digit to
        // round-trip.
        WL($"{cfg.PrestageMode}{cfg.SpeedUnit}{cfg.TrapDistance}");                                          // 29
        WL((cfg.RedsEnabled ? "Y" : "N") + (cfg.ColorsEnabled ? "Y" : "N"));                                // 30
        WL(cfg.BufferSync.ToString());                                                                       // 31
        // The delay's digits follow the three flag letters and are parsed back from the fourth
        // character on.
        WL((cfg.StageQueue ? "Y" : "N") + (cfg.StageQueue2 ? "Y" : "N") +
           (cfg.AutoAccept ? "Y" : "N") + cfg.AutoAcceptDelay.ToString());                                   // 32
        WL(cfg.LogoImageFile);                                                                               // 33
        WL(cfg.DialInCommPort);                                                                              // 34
        WL(cfg.VideoDelay.ToString());                                                                       // 35
        WL(cfg.VideoFilePath);                                                                               // 36
    }

    private static (bool enabled, int refresh) ParseHtmlRefresh(string value)
    {
        // Empty input gives (false, 10). Otherwise "Y30" gives (true, 30), and "N" or "Nxx" keeps
        // the default refresh of 10.
        if (string.IsNullOrEmpty(value)) return (false, 10);
        var enabled = value[0] == 'Y';
        var refresh = 10;
        if (value.Length > 1 && int.TryParse(value[1..], out var r)) refresh = r;
        return (enabled, refresh);
    }

    private static string FormatHtmlRefresh(bool enabled, int refresh)
        => (enabled ? "Y" : "N") + refresh.ToString();

    private static string PadCenter(string text, int width)
    {
        // CR and LF are removed because either would break the record layout of the configuration
        // file.
        text = text.Replace("\r", "").Replace("\n", "");
        // An empty heading becomes a single space so the record is never empty. LoadConfiguration
        // reads every field by its position, so each record keeps its place.
        if (string.IsNullOrEmpty(text)) text = " ";
        // Text at or beyond the width is cut to exactly width characters.
        if (text.Length >= width) return text[..width];
        // Extra space goes to the right. For width 39, "ABC" gets 18 spaces on each side, while
        // "AB" gets 18 on the left and 19 on the right.
        var leftPad = (width - text.Length) / 2;
        return text.PadLeft(text.Length + leftPad).PadRight(width);
    }

    // --- Window Layout ---

    public WindowLayout LoadWindowPositions()
    {
        var layout = new WindowLayout();
        var path = FullPath("xlpos.cfg");
        if (!File.Exists(path)) return layout;

        // Unlike the CR-record files, this file is split by ReadAllLines on CR, LF or CRLF,
        // matching the WriteLine calls in SaveWindowPositions.
        var lines = File.ReadAllLines(path, Encoding.Latin1);
        foreach (var line in lines)
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            var parts = line.Split('\t');
            // A line needs a name and four integers separated by tabs. Any other line is skipped
            // without error.
            if (parts.Length >= 5 &&
                int.TryParse(parts[1], out var left) &&
                int.TryParse(parts[2], out var top) &&
                int.TryParse(parts[3], out var width) &&
                int.TryParse(parts[4], out var height))
            {
                layout.SetPosition(parts[0], left, top, width, height);
            }
        }

        return layout;
    }

    public void SaveWindowPositions(WindowLayout layout)
    {
        EnsureDirectory();
        var path = FullPath("xlpos.cfg");

        using var writer = new StreamWriter(path, false, Encoding.Latin1);
        foreach (var kvp in layout.Positions)
        {
            var p = kvp.Value;
            // One line per window: its name, then the four stored values, in the order
            // LoadWindowPositions passes them to SetPosition.
            writer.WriteLine($"{kvp.Key}\t{p[0]}\t{p[1]}\t{p[2]}\t{p[3]}");
        }
    }

    // --- FileXref ---

    public List<FileXrefEntry> LoadFileXref()
    {
        var entries = new List<FileXrefEntry>();
        var path = FullPath("fileXref.dat");
        if (!File.Exists(path)) return entries;

        // The reader does not parse the header. It scans the raw bytes for tab-bearing text runs,
        // each ended by a zero byte.
        var data = File.ReadAllBytes(path);
        int pos = 0;

        while (pos < data.Length)
        {
            // Scan for next printable ASCII run (start of a name)
            int textStart = -1;
            // The last byte cannot start a run.
            for (int i = pos; i < data.Length - 1; i++)
            {
                // A run may start at any printable byte that IsTextRun accepts.
                if (data[i] >= 0x20 && data[i] <= 0x7E && IsTextRun(data, i))
                {
                    textStart = i;
                    break;
                }
            }
            if (textStart < 0) break;

            // Find end of text (null terminator)
            int textEnd = textStart;
            // A run ends at its zero byte, or at end of file if no zero byte follows.
            while (textEnd < data.Length && data[textEnd] != 0)
                textEnd++;
            // A printable low length byte just before the name is not part of it.
            if (textStart > 0 && ((data[textStart - 1] << 8) | data[textStart]) == textEnd - textStart - 1)
                textStart++;

            // Example for the check above: a 65-byte segment has length bytes 0x00 0x41. Because
            // 0x41 is printable, the scan may start on it. The run is then 66 bytes long, and 65
            // equals 66 minus 1, so the start moves past that byte.
            var fields = Encoding.Latin1.GetString(data, textStart, textEnd - textStart)
                                          .Split('\t');

            // Runs with fewer than two fields are dropped. Missing value fields keep their "0"
            // defaults.
            if (fields.Length >= 2)
            {
                var entry = new FileXrefEntry
                {
                    ClassName = fields[0],
                    FileBase = fields[1]
                };
                if (fields.Length >= 3) entry.Value1 = fields[2];
                if (fields.Length >= 4) entry.Value2 = fields[3];
                if (fields.Length >= 5) entry.Value3 = fields[4];
                entries.Add(entry);
            }

            // The next scan resumes just past the zero byte.
            pos = textEnd + 1;
        }

        return entries;
    }

    private static bool IsTextRun(byte[] data, int start)
    {
        // Check if the next bytes (up to 20, before a null) hold at least 3 printable bytes and a tab
        int printable = 0;
        bool hasTab = false;
        // Looks at no more than 20 bytes and stops early at a zero byte.
        for (int i = start; i < Math.Min(start + 20, data.Length) && data[i] != 0; i++)
        {
            if (data[i] >= 0x20 && data[i] <= 0x7E) printable++;
            if (data[i] == 9) hasTab = true;
        }
        // A candidate start is accepted only if a tab lies within its 20-byte window and at least
        // three printable bytes precede the zero byte.
        return printable >= 3 && hasTab;
    }

    public void SaveFileXref(List<FileXrefEntry> entries)
    {
        EnsureDirectory();
        var path = FullPath("fileXref.dat");

        using var ms = new MemoryStream();
        // A fixed four-byte prefix starts the file.
        ms.Write(new byte[] { 0, 1, 0, 4 });

        // Each entry becomes five tab-separated fields, in the order LoadFileXref maps them back.
        var segments = entries
            .Select(e => string.Join('\t', e.ClassName, e.FileBase, e.Value1, e.Value2, e.Value3))
            .ToList();

        // Header: total segment length, a null word, entry count
        var totalLength = segments.Sum(s => s.Length + 8);
        WriteInt32BE(ms, totalLength);
        WriteInt32BE(ms, 0);
        WriteInt32BE(ms, entries.Count);

        foreach (var segment in segments)
        {
            var segmentData = Encoding.Latin1.GetBytes(segment);

            // Four big-endian 16-bit words precede each segment. The last is the segment's byte
            // length, which LoadFileXref's length check relies on.
            WriteInt16BE(ms, 1);
            WriteInt16BE(ms, 0);
            WriteInt16BE(ms, 3);
            WriteInt16BE(ms, (short)segmentData.Length);
            ms.Write(segmentData);
            // The zero byte ends the segment's text for LoadFileXref.
            ms.WriteByte(0);
        }

        File.WriteAllBytes(path, ms.ToArray());
    }

    private static void WriteInt32BE(MemoryStream ms, int value)
    {
        // The unsigned shift keeps the bytes correct for negative values. The most significant
        // byte comes first, so 258 is written as 00 00 01 02.
        ms.WriteByte((byte)((value >>> 24) & 0xFF));
        ms.WriteByte((byte)((value >>> 16) & 0xFF));
        ms.WriteByte((byte)((value >>> 8) & 0xFF));
        ms.WriteByte((byte)((value >>> 0) & 0xFF));
    }

    private static void WriteInt16BE(MemoryStream ms, short value)
    {
        // For example, 300 is written as 01 2C.
        ms.WriteByte((byte)((value >>> 8) & 0xFF));
        ms.WriteByte((byte)((value >>> 0) & 0xFF));
    }

    // --- No Ladder Entries ---

    public List<NoLadderEntry> LoadNoLadderEntries(string filename)
    {
        var entries = new List<NoLadderEntry>();
        var path = FullPath(filename);
        if (!File.Exists(path)) return entries;

        // Uses the same CR-record split as classes, reading whichever file name the caller
        // supplies.
        var lines = File.ReadAllText(path, Encoding.Latin1).Split('\r', StringSplitOptions.RemoveEmptyEntries);
        foreach (var raw in lines)
        {
            var line = raw.TrimStart('\n');
            // Pieces shorter than three characters after the LF trim are skipped.
            if (line.Length < 3) continue;
            entries.Add(NoLadderEntry.FromDataLine(line));
        }

        return entries;
    }

    public void SaveNoLadderEntries(string filename, List<NoLadderEntry> entries)
    {
        EnsureDirectory();
        var path = FullPath(filename);

        using var writer = new StreamWriter(path, false, Encoding.Latin1);
        foreach (var entry in entries)
        {
            writer.Write(entry.ToDataLine());
            writer.Write('\r');
        }
    }

    // --- Audit Log ---

    public void AppendAudit(string message)
    {
        EnsureDirectory();
        var path = FullPath("audit.dat");
        // Local time as month/day/two-digit year, two spaces, then 12-hour time with the culture's
        // AM/PM designator.
        var timestamp = DateTime.Now.ToString("MM/dd/yy  hh:mm:ss tt");
        // A tab separates the timestamp from the message, and CR ends the record as in the other
        // data files.
        var line = $"{timestamp}\t{message}\r";
        // Appends, creating the file if needed, so earlier entries are kept.
        File.AppendAllText(path, line, Encoding.Latin1);
    }

    // --- File Utilities ---

    public void RemoveFile(string filename)
    {
        // Leaves an empty file in place of any old one, so File.Exists stays true while
        // FileExistsWithContent returns false.
        EnsureDirectory();
        var path = FullPath(filename);
        if (File.Exists(path))
            File.Delete(path);
        // Create empty file
        File.WriteAllText(path, "", Encoding.Latin1);
    }

    public bool FileExistsWithContent(string filename)
    {
        var path = FullPath(filename);
        // A zero-length file counts the same as a missing one.
        return File.Exists(path) && new FileInfo(path).Length > 0;
    }
}

/// <summary>
/// One record of fileXref.dat. The value fields default to "0", so unset values are saved as "0".
/// </summary>
public class FileXrefEntry
{
    public string ClassName { get; set; } = "";
    public string FileBase { get; set; } = "";
    public string Value1 { get; set; } = "0";
    public string Value2 { get; set; } = "0";
    public string Value3 { get; set; } = "0";
}
