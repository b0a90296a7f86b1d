/*
 * Holds every application setting as a mutable property, each starting from a built-in default,
 * plus two ways of checking them. Validate only reads the properties and returns one message per
 * bad value. Sanitize writes corrected values back onto the same object and returns one message
 * per change. Both use the shared range constants, the COM-port regex and the NoComPort marker.
 * Sanitize does not touch hosts, IdleLogoutMinutes or an empty enabled webhook URL, so running
 * Validate after Sanitize can still report those.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace WelriLix.Models
{
    public class AppConfiguration
    {
        /// <summary>
        /// Sanitize cuts Heading1–Heading4 to 39 characters; Validate does not check heading
        /// length.
        /// </summary>
        public string Heading1 { get; set; } = string.Empty;
        public string Heading2 { get; set; } = string.Empty;
        /// <summary>
        /// "- none -" is the same text as NoComPort, which both checks treat as an unset port. Any
        /// other value must match COM followed by digits.
        /// </summary>
        public string DataCommPort { get; set; } = "- none -";
        public string PrinterCommPort { get; set; } = "- none -";
        public string DataCommPort2 { get; set; } = "- none -";
        /// <summary>
        /// 9750 is also the value Sanitize puts back when the port falls outside 1–65535.
        /// </summary>
        public int ServerPort { get; set; } = 9750;
        public string LocalPrinter { get; set; } = string.Empty;
        public string Text60 { get; set; } = "60 Ft";
        public string Text330 { get; set; } = "330 Ft";
        public string Text660 { get; set; } = "660 Ft";
        public string Text1000 { get; set; } = "1000 Ft";
        /// <summary>
        /// Each refresh default here is the fallback Sanitize passes to ClampRefresh for the same
        /// property. All refresh values must lie within 1–3600 seconds.
        /// </summary>
        public int RefreshLadderElims { get; set; } = 30;
        public int RefreshSingleElims { get; set; } = 30;
        public int RefreshScoreboard { get; set; } = 5;
        public int RefreshAnnouncer { get; set; } = 10;
        public int RefreshChicago { get; set; } = 10;
        public int RefreshPractice { get; set; } = 10;
        public int RefreshQualify { get; set; } = 10;
        public int RefreshStaging { get; set; } = 10;
        public string Expansion2 { get; set; } = "N";
        /// <summary>
        /// Seven default labels, each within the 15-character limit Sanitize enforces per element.
        /// </summary>
        public string[] RegNotes { get; set; } = new[] { "City", "State", "Model", "Make", "Engine", "Sponsor", "Designer" };
        public string Heading3 { get; set; } = string.Empty;
        public string Heading4 { get; set; } = string.Empty;
        /// <summary>
        /// Default 1 lies inside the accepted 0–2 range, and 1 is also the value Sanitize restores.
        /// </summary>
        public int TrapDistance { get; set; } = 1;
        public string LogoImageFile { get; set; } = string.Empty;
        public string DialInCommPort { get; set; } = "- none -";
        public int ScoreboardHoldTime { get; set; } = 10;
        /// <summary>
        /// The default equals MaxTrackRaceLength, so a reset by Sanitize lands on the same 1320 a
        /// new object starts with.
        /// </summary>
        public int TrackRaceLength { get; set; } = 1320;
        public string ApiBaseUrl { get; set; } = string.Empty;
        public string ApiKey { get; set; } = string.Empty;
        public string ApiTrackId { get; set; } = string.Empty;
        public string TrackName { get; set; } = string.Empty;
        public string TrackStreetAddress { get; set; } = string.Empty;
        public string TrackCity { get; set; } = string.Empty;
        public string TrackState { get; set; } = string.Empty;
        public string TrackPostalCode { get; set; } = string.Empty;
        public string TrackCountry { get; set; } = string.Empty;
        public string TrackPhone { get; set; } = string.Empty;
        public string TrackEmail { get; set; } = string.Empty;
        public string TrackWebsite { get; set; } = string.Empty;
        public string TrackType { get; set; } = string.Empty;
        public string TrackLength { get; set; } = string.Empty;
        public string TrackDirectorName { get; set; } = string.Empty;
        public string TrackTechInspectorName { get; set; } = string.Empty;
        public string TrackElevationFt { get; set; } = string.Empty;
        public string TrackTimeZone { get; set; } = string.Empty;
        public string TrackSanctioningBody { get; set; } = string.Empty;
        public string TrackNotes { get; set; } = string.Empty;
        public int VideoDelay { get; set; } = 30;
        public string VideoFilePath { get; set; } = string.Empty;
        /// <summary>
        /// Must be one of five model strings, compared exactly and case-sensitively. Sanitize falls
        /// back to this P2750 default.
        /// </summary>
        public string TimerModel { get; set; } = "P2750";
        /// <summary>
        /// Serial, TcpEthernet or TcpDual. Both TCP values make EthernetHost and EthernetPort
        /// required, and TcpDual also requires EthernetHost2 and EthernetPort2.
        /// </summary>
        public string TransportKind { get; set; } = "Serial";
        public string EthernetHost { get; set; } = string.Empty;
        public int EthernetPort { get; set; } = 5000;
        public string EthernetHost2 { get; set; } = string.Empty;
        public int EthernetPort2 { get; set; } = 5000;
        /// <summary>
        /// Optional: an empty value passes. A non-empty one must parse as an absolute http or https
        /// URI, and Sanitize clears it otherwise. The race type and venue IDs below follow the same
        /// rule but must parse as GUIDs.
        /// </summary>
        public string LandavelApiBaseUrl { get; set; } = string.Empty;
        public string LandavelApiKey { get; set; } = string.Empty;
        public string LandavelApiRaceTypeId { get; set; } = string.Empty;
        public string LandavelApiVenueId { get; set; } = string.Empty;
        public bool DarkMode { get; set; } = true;

        // --- Scoreboard output ---
        public string ScoreboardOutFilePath { get; set; } = string.Empty;
        public string ScoreboardOutFileFormat { get; set; } = "Xml"; // "Xml" | "Json" | "PlainText"
        public bool ScoreboardOutRaVisionEnabled { get; set; } = true;
        public bool ScoreboardShowRT { get; set; } = true;
        public bool ScoreboardShowDialIns { get; set; } = true;
        public bool ScoreboardShowSpeed { get; set; } = true;
        public bool ScoreboardShowET { get; set; } = true;
        public bool ScoreboardBlankOnNewResults { get; set; } = true;
        public string StreamHost { get; set; } = string.Empty;
        public int StreamPort { get; set; } = 41090;
        public string ScoreboardOutSerialPort { get; set; } = "- none -";
        public int ScoreboardOutSerialBaud { get; set; } = 9600;
        /// <summary>
        /// In this regular string literal, "\\r\\n" yields backslash-r-backslash-n characters, not
        /// a carriage return and line feed.
        /// </summary>
        public string ScoreboardOutSerialFormat { get; set; } = "{LET},{RET}\\r\\n";
        /// <summary>
        /// Only VelbeTia or Accutime is accepted, case-sensitively; Sanitize resets anything else
        /// to VelbeTia.
        /// </summary>
        public string ScoreboardType { get; set; } = "VelbeTia";
        public string ScoreboardOutSerialRightPort { get; set; } = "- none -";
        public string ScoreboardOutTcpHost { get; set; } = string.Empty;
        public int ScoreboardOutTcpPort { get; set; } = 4000;
        /// <summary>
        /// While ScoreboardOutHttpEnabled is true, Validate requires a valid http/https URL here,
        /// so an empty value is then reported. Sanitize clears only non-empty invalid values.
        /// </summary>
        public string ScoreboardOutHttpUrl { get; set; } = string.Empty;
        public string QuickStartPresetKey { get; set; } = string.Empty;
        /// <summary>
        /// Only 1 or 2 lanes are accepted; Sanitize resets anything else to 2.
        /// </summary>
        public int QuickStartLanes { get; set; } = 2;
        public bool QuickStartUseReactionTime { get; set; } = true;
        public bool QuickStartScoreboardConnected { get; set; } = true;
        public string QuickStartAdminPinHash { get; set; } = string.Empty;
        /// <summary>
        /// Same text as the COM-port property defaults. SanitizeComPort returns it for blank,
        /// whitespace-only or malformed input.
        /// </summary>
        private const string NoComPort = "- none -";
        /// <summary>
        /// Inclusive bounds in feet, shared by Validate and Sanitize: 60 passes, 59 does not.
        /// </summary>
        public const int MinTrackRaceLength = 60;
        public const int MaxTrackRaceLength = 1320;

        /// <summary>
        /// Anchored and case-insensitive: "COM3" and "com12" match, but "COM", "COM3A" and an
        /// untrimmed " COM3" do not, which is why both callers trim before matching.
        /// </summary>
        private static readonly Regex ComPortRegex = new(@"^COM\d+$", RegexOptions.Compiled | RegexOptions.IgnoreCase);

        /// <summary>
        /// Starts at 0, the int default. Sanitize replaces an out-of-range value with 3, not with
        /// 0.
        /// </summary>
        public int LineFeedCount { get; set; }
        public int AutoPrint { get; set; }
        public bool ThermalPrinter { get; set; }
        public bool PerfectRT { get; set; }
        public bool EnableTowerReady { get; set; }
        public bool SensorTestMonitor { get; set; }
        public bool Show60 { get; set; }
        public bool Show330 { get; set; }
        public bool Show660 { get; set; }
        public bool Show1000 { get; set; }
        public bool HtmlLadderElims { get; set; }
        public bool HtmlSingleElims { get; set; }
        public bool HtmlScoreboard { get; set; }
        public bool HtmlAnnouncer { get; set; }
        public bool HtmlChicago { get; set; }
        public bool HtmlPractice { get; set; }
        public bool HtmlQualify { get; set; }
        public bool HtmlStaging { get; set; }
        /// <summary>
        /// Only 0 and 2 are accepted; 1 is reported by Validate and reset to 0 by Sanitize.
        /// </summary>
        public int PrestageMode { get; set; }
        /// <summary>
        /// 0 means MPH and 1 means KPH, per the messages in both checks.
        /// </summary>
        public int SpeedUnit { get; set; }
        public bool RedsEnabled { get; set; }
        public bool ColorsEnabled { get; set; }
        public int BufferSync { get; set; }
        public bool StageQueue { get; set; }
        public bool StageQueue2 { get; set; }
        public bool AutoAccept { get; set; }
        public int AutoAcceptDelay { get; set; }
        public bool LandavelDataViewerEnabled { get; set; }
        /// <summary>
        /// Validate checks the range 0–480; Sanitize leaves this property unchanged.
        /// </summary>
        public int IdleLogoutMinutes { get; set; }
        public bool RaceControlTabByLane { get; set; }
        /// <summary>
        /// When true, Validate requires ScoreboardOutFilePath to be non-blank.
        /// </summary>
        public bool ScoreboardOutFileEnabled { get; set; }
        public int ScoreboardBrightness { get; set; }
        public bool ScoreboardBlankAfter30Sec { get; set; }
        public bool StreamEnabled { get; set; }
        /// <summary>
        /// When true, Validate checks ScoreboardOutSerialPort and the baud rate. Sanitize checks
        /// both regardless of this flag.
        /// </summary>
        public bool ScoreboardOutSerialEnabled { get; set; }
        public bool ScoreboardOutTcpEnabled { get; set; }
        public bool ScoreboardOutHttpEnabled { get; set; }
        /// <summary>
        /// Sanitize sets this to false when it clears an unknown QuickStartPresetKey.
        /// </summary>
        public bool QuickStartConfigured { get; set; }

        /// <summary>
        /// Checks the settings that have a known vocabulary or range and
        /// returns a description of each invalid value. Nothing on the
        /// configuration is changed.
        /// </summary>
        public List<string> Validate()
        {
            // Errors accumulate rather than stopping at the first one, so one call lists every
            // problem. An empty list means all checked settings passed.
            var errors = new List<string>();

            // --- ports ----------------------------------------------------
            if (ServerPort is < 1 or > 65535)
                errors.Add($"Server port must be between 1 and 65535 (got {ServerPort})");
            // Blank values and "- none -" pass. Lowercase names like "com3" also pass because the
            // regex ignores case, though Sanitize would store them as "COM3".
            ValidateComPort("DataCommPort", DataCommPort, errors);
            ValidateComPort("DataCommPort2", DataCommPort2, errors);
            ValidateComPort("PrinterCommPort", PrinterCommPort, errors);
            ValidateComPort("DialInCommPort", DialInCommPort, errors);

            // --- URLs -----------------------------------------------------
            if (!string.IsNullOrWhiteSpace(ApiBaseUrl)
                && (!Uri.TryCreate(ApiBaseUrl, UriKind.Absolute, out var apiUri)
                    || (apiUri.Scheme != Uri.UriSchemeHttp && apiUri.Scheme != Uri.UriSchemeHttps)))
                errors.Add($"Results API URL must be an absolute http:// or https:// URL (got '{ApiBaseUrl}')");

            // --- enum-like choices ----------------------------------------
            if (LineFeedCount is < 0 or > 99)
                errors.Add($"Line feed count must be 0–99 (got {LineFeedCount})");
            // All numeric ranges in this method are inclusive at both ends. For example, AutoPrint
            // 9 passes and 10 is reported.
            if (AutoPrint is < 0 or > 9)
                errors.Add($"Auto-print mode must be 0–9 (got {AutoPrint})");
            if (PrestageMode != 0 && PrestageMode != 2)
                errors.Add($"Prestage mode must be 0 or 2 (got {PrestageMode})");
            if (SpeedUnit is not (0 or 1))
                errors.Add($"Speed unit must be 0 (MPH) or 1 (KPH) (got {SpeedUnit})");
            if (TrapDistance is < 0 or > 2)
                errors.Add($"Trap distance must be 0, 1, or 2 (got {TrapDistance})");
            // 1320 passes and 1321 is reported; there is no clamping here, only the message.
            if (TrackRaceLength is < MinTrackRaceLength or > MaxTrackRaceLength)
                errors.Add($"Track race length must be between {MinTrackRaceLength} and {MaxTrackRaceLength} feet (got {TrackRaceLength})");
            // These pattern checks compare strings ordinally and case-sensitively, so "p2750" is
            // reported even though it differs from P2750 only in case.
            if (TimerModel is not ("P2700" or "P2750" or "P2751" or "P2752" or "P2900XLP"))
                errors.Add($"Timer model must be P2700, P2750, P2751, P2752, or P2900XLP (got '{TimerModel}')");
            if (TransportKind is not ("Serial" or "TcpEthernet" or "TcpDual"))
                errors.Add($"Transport kind must be Serial, TcpEthernet, or TcpDual (got '{TransportKind}')");
            if (ScoreboardType is not ("VelbeTia" or "Accutime"))
                errors.Add($"Scoreboard type must be VelbeTia or Accutime (got '{ScoreboardType}')");

            // --- transport-specific required fields -----------------------
            if (TransportKind is "TcpEthernet" or "TcpDual")
            {
                // Only that a host is present is checked, not its format. TcpDual also matches
                // this block, so it is checked here and in the next block and needs two hosts.
                if (string.IsNullOrWhiteSpace(EthernetHost))
                    errors.Add("Ethernet transport selected but no host is set");
                if (EthernetPort is < 1 or > 65535)
                    errors.Add($"Ethernet port must be 1–65535 (got {EthernetPort})");
            }
            if (TransportKind == "TcpDual")
            {
                if (string.IsNullOrWhiteSpace(EthernetHost2))
                    errors.Add("Dual Ethernet transport selected but no secondary host is set");
                if (EthernetPort2 is < 1 or > 65535)
                    errors.Add($"Secondary Ethernet port must be 1–65535 (got {EthernetPort2})");
            }

            // --- LANDAVEL API -------------------------------------------------
            if (!string.IsNullOrWhiteSpace(LandavelApiBaseUrl)
                && (!Uri.TryCreate(LandavelApiBaseUrl, UriKind.Absolute, out var landavelUri)
                    || (landavelUri.Scheme != Uri.UriSchemeHttp && landavelUri.Scheme != Uri.UriSchemeHttps)))
                errors.Add($"LANDAVEL API URL must be an absolute http:// or https:// URL (got '{LandavelApiBaseUrl}')");
            // Only non-blank IDs are parsed, since blank means unset. Any text Guid.TryParse
            // rejects is reported.
            if (!string.IsNullOrWhiteSpace(LandavelApiRaceTypeId) && !Guid.TryParse(LandavelApiRaceTypeId, out _))
                errors.Add($"LANDAVEL Race Type ID must be a GUID (got '{LandavelApiRaceTypeId}')");
            if (!string.IsNullOrWhiteSpace(LandavelApiVenueId) && !Guid.TryParse(LandavelApiVenueId, out _))
                errors.Add($"LANDAVEL Venue ID must be a GUID (got '{LandavelApiVenueId}')");

            // --- quick start ----------------------------------------------
            if (QuickStartLanes is not (1 or 2))
                errors.Add($"QuickStart lanes must be 1 or 2 (got {QuickStartLanes})");
            // A blank key means no preset is chosen and passes. A non-blank key must be found by
            // QuickStartPreset.Find, where a null result means unknown.
            if (!string.IsNullOrWhiteSpace(QuickStartPresetKey)
                && QuickStartPreset.Find(QuickStartPresetKey) is null)
                errors.Add($"QuickStart event type '{QuickStartPresetKey}' is not one of the built-in presets");

            // --- numeric ranges -------------------------------------------
            if (BufferSync is < 0 or > 100)
                errors.Add($"Buffer sync must be 0–100 (got {BufferSync})");
            // AutoAcceptDelay 60 passes and 61 is reported; the other ranges in this block follow
            // the same inclusive rule.
            if (AutoAcceptDelay is < 0 or > 60)
                errors.Add($"Auto-accept delay must be 0–60 seconds (got {AutoAcceptDelay})");
            if (ScoreboardHoldTime is < 0 or > 120)
                errors.Add($"Scoreboard hold time must be 0–120 seconds (got {ScoreboardHoldTime})");
            if (IdleLogoutMinutes is < 0 or > 480)
                errors.Add($"Idle-logout minutes must be 0–480 (got {IdleLogoutMinutes})");
            if (VideoDelay is < 0 or > 600)
                errors.Add($"Video delay must be 0–600 seconds (got {VideoDelay})");

            // --- scoreboard output ----------------------------------------
            if (ScoreboardOutFileEnabled && string.IsNullOrWhiteSpace(ScoreboardOutFilePath))
                errors.Add("Scoreboard file output is enabled but no file path is set");
            // Checked even when file output is disabled, so a bad format string is reported either
            // way.
            if (ScoreboardOutFileFormat is not ("Xml" or "Json" or "PlainText"))
                errors.Add($"Scoreboard file format must be Xml, Json, or PlainText (got '{ScoreboardOutFileFormat}')");
            if (ScoreboardOutSerialEnabled)
            {
                ValidateComPort("ScoreboardOutSerialPort", ScoreboardOutSerialPort, errors);
                // 300 to 921600 baud inclusive, checked only while serial output is enabled.
                if (ScoreboardOutSerialBaud is < 300 or > 921_600)
                    errors.Add($"Scoreboard serial baud rate must be 300–921600 (got {ScoreboardOutSerialBaud})");
            }
            if (ScoreboardOutTcpEnabled)
            {
                if (string.IsNullOrWhiteSpace(ScoreboardOutTcpHost))
                    errors.Add("Scoreboard TCP output is enabled but no host is set");
                // Both the host and port checks run only while TCP output is enabled; a bad port
                // is otherwise left unreported.
                if (ScoreboardOutTcpPort is < 1 or > 65535)
                    errors.Add($"Scoreboard TCP port must be 1–65535 (got {ScoreboardOutTcpPort})");
            }
            if (ScoreboardOutHttpEnabled
                && (!Uri.TryCreate(ScoreboardOutHttpUrl, UriKind.Absolute, out var outHttpUri)
                    || (outHttpUri.Scheme != Uri.UriSchemeHttp && outHttpUri.Scheme != Uri.UriSchemeHttps)))
                errors.Add($"Scoreboard webhook URL must be an absolute http:// or https:// URL (got '{ScoreboardOutHttpUrl}')");

            // --- refresh intervals ----------------------------------------
            ValidateRefresh("RefreshLadderElims", RefreshLadderElims, errors);
            ValidateRefresh("RefreshSingleElims", RefreshSingleElims, errors);
            ValidateRefresh("RefreshScoreboard", RefreshScoreboard, errors);
            ValidateRefresh("RefreshAnnouncer", RefreshAnnouncer, errors);
            ValidateRefresh("RefreshChicago", RefreshChicago, errors);
            ValidateRefresh("RefreshPractice", RefreshPractice, errors);
            ValidateRefresh("RefreshQualify", RefreshQualify, errors);
            ValidateRefresh("RefreshStaging", RefreshStaging, errors);

            // Returns a new list on each call; the configuration itself is left as it was.
            return errors;
        }

        /// <summary>
        /// Appends at most one message. It trims before matching, but the message shows the
        /// original untrimmed value.
        /// </summary>
        private static void ValidateComPort(string fieldName, string value, List<string> errors)
        {
            // Null/empty is accepted as unset.
            if (string.IsNullOrWhiteSpace(value)) return;
            // This exact comparison runs before any trimming, so a padded "  - none -  " falls
            // through to the regex, fails, and is reported.
            if (value == NoComPort) return;
            if (!ComPortRegex.IsMatch(value.Trim()))
                errors.Add($"{fieldName} must be '{NoComPort}' or a COM port like COM3 (got '{value}')");
        }

        /// <summary>
        /// All eight refresh intervals share the same 1–3600 second window: 0 and 3601 are
        /// reported, 1 and 3600 pass.
        /// </summary>
        private static void ValidateRefresh(string fieldName, int value, List<string> errors)
        {
            if (value is < 1 or > 3600)
                errors.Add($"{fieldName} must be 1–3600 seconds (got {value})");
        }

        /// <summary>
        /// Corrects invalid values in place instead of only reporting them:
        ///
        /// - out-of-range numerics are reset to the field's default
        /// - out-of-vocabulary enum strings are reset to that field's
        ///   default (or, for QuickStartPresetKey, cleared)
        /// - un-parseable URLs/GUIDs are cleared
        /// - malformed COM-port values (not "- none -", not a COM\d+ name)
        ///   are reset to "- none -"
        /// - headings and registration notes that are too long are truncated
        ///
        /// Returns a human-readable description of each correction made.
        /// </summary>
        public List<string> Sanitize()
        {
            // Each helper below returns the value to store and adds a message only when it changes
            // something. The list therefore has one entry per correction and is empty when nothing
            // changed.
            var fixes = new List<string>();

            // --- ports ----------------------------------------------------
            ServerPort = Clamp(nameof(ServerPort), ServerPort, 1, 65535, 9750, fixes);

            // --- numeric ranges -------------------------------------------
            LineFeedCount = Clamp(nameof(LineFeedCount), LineFeedCount, 0, 99, 3, fixes);
            AutoPrint = Clamp(nameof(AutoPrint), AutoPrint, 0, 9, 0, fixes);
            BufferSync = Clamp(nameof(BufferSync), BufferSync, 0, 100, 0, fixes);
            AutoAcceptDelay = Clamp(nameof(AutoAcceptDelay), AutoAcceptDelay, 0, 60, 0, fixes);
            ScoreboardHoldTime = Clamp(nameof(ScoreboardHoldTime), ScoreboardHoldTime, 0, 120, 10, fixes);
            VideoDelay = Clamp(nameof(VideoDelay), VideoDelay, 0, 600, 30, fixes);

            // --- enum-like choices (vocabulary-constrained, reset to default)
            if (PrestageMode is not (0 or 2))
            {
                // The message is built before the assignment so it reports the old value; swapping
                // the two lines would log the new one.
                fixes.Add($"PrestageMode was {PrestageMode}, reset to 0");
                PrestageMode = 0;
            }
            if (SpeedUnit is not (0 or 1))
            {
                fixes.Add($"SpeedUnit was {SpeedUnit}, reset to 0 (MPH)");
                SpeedUnit = 0;
            }
            if (TrapDistance is < 0 or > 2)
            {
                fixes.Add($"TrapDistance was {TrapDistance}, reset to 1");
                TrapDistance = 1;
            }
            // TrackRaceLength is reset to its default, not clamped.
            if (TrackRaceLength is < MinTrackRaceLength or > MaxTrackRaceLength)
            {
                // The reset target is the maximum, not the nearest bound: a length of 40 becomes
                // 1320, not 60.
                fixes.Add($"TrackRaceLength was {TrackRaceLength}, reset to {MaxTrackRaceLength}");
                TrackRaceLength = MaxTrackRaceLength;
            }
            if (TimerModel is not ("P2700" or "P2750" or "P2751" or "P2752" or "P2900XLP"))
            {
                fixes.Add($"TimerModel was '{TimerModel}', reset to P2750");
                TimerModel = "P2750";
            }
            if (TransportKind is not ("Serial" or "TcpEthernet" or "TcpDual"))
            {
                fixes.Add($"TransportKind was '{TransportKind}', reset to Serial");
                TransportKind = "Serial";
            }
            if (ScoreboardType is not ("VelbeTia" or "Accutime"))
            {
                fixes.Add($"ScoreboardType was '{ScoreboardType}', reset to VelbeTia");
                ScoreboardType = "VelbeTia";
            }
            // Ethernet ports are corrected even when TransportKind is Serial. Hosts are not
            // touched, so a missing host remains a Validate error.
            EthernetPort = Clamp(nameof(EthernetPort), EthernetPort, 1, 65535, 5000, fixes);
            EthernetPort2 = Clamp(nameof(EthernetPort2), EthernetPort2, 1, 65535, 5000, fixes);

            // --- URLs / GUIDs (unparseable -> cleared, not re-saved verbatim)
            if (!string.IsNullOrWhiteSpace(LandavelApiBaseUrl)
                && (!Uri.TryCreate(LandavelApiBaseUrl, UriKind.Absolute, out var landavelUri)
                    || (landavelUri.Scheme != Uri.UriSchemeHttp && landavelUri.Scheme != Uri.UriSchemeHttps)))
            {
                // The URL is cleared to empty, which both checks treat as unset, so a later
                // Validate raises nothing for this field.
                fixes.Add($"LandavelApiBaseUrl '{LandavelApiBaseUrl}' is not a valid http/https URL, cleared");
                LandavelApiBaseUrl = string.Empty;
            }
            if (!string.IsNullOrWhiteSpace(LandavelApiRaceTypeId) && !Guid.TryParse(LandavelApiRaceTypeId, out _))
            {
                fixes.Add($"LandavelApiRaceTypeId '{LandavelApiRaceTypeId}' is not a valid GUID, cleared");
                LandavelApiRaceTypeId = string.Empty;
            }
            if (!string.IsNullOrWhiteSpace(LandavelApiVenueId) && !Guid.TryParse(LandavelApiVenueId, out _))
            {
                fixes.Add($"LandavelApiVenueId '{LandavelApiVenueId}' is not a valid GUID, cleared");
                LandavelApiVenueId = string.Empty;
            }

            // --- refresh intervals ----------------------------------------
            RefreshLadderElims = ClampRefresh(nameof(RefreshLadderElims), RefreshLadderElims, 30, fixes);
            RefreshSingleElims = ClampRefresh(nameof(RefreshSingleElims), RefreshSingleElims, 30, fixes);
            // Each fallback here matches the property's declared default, so a reset restores a
            // fresh object's value.
            RefreshScoreboard = ClampRefresh(nameof(RefreshScoreboard), RefreshScoreboard, 5, fixes);
            RefreshAnnouncer = ClampRefresh(nameof(RefreshAnnouncer), RefreshAnnouncer, 10, fixes);
            RefreshChicago = ClampRefresh(nameof(RefreshChicago), RefreshChicago, 10, fixes);
            RefreshPractice = ClampRefresh(nameof(RefreshPractice), RefreshPractice, 10, fixes);
            RefreshQualify = ClampRefresh(nameof(RefreshQualify), RefreshQualify, 10, fixes);
            RefreshStaging = ClampRefresh(nameof(RefreshStaging), RefreshStaging, 10, fixes);

            // --- COM ports ------------------------------------------------
            DataCommPort = SanitizeComPort(nameof(DataCommPort), DataCommPort, fixes);
            // Unlike ValidateComPort, this runs for every port field, including
            // ScoreboardOutSerialPort while serial output is off. It also normalizes valid names,
            // so "com3 " is stored as "COM3" with no message.
            DataCommPort2 = SanitizeComPort(nameof(DataCommPort2), DataCommPort2, fixes);
            PrinterCommPort = SanitizeComPort(nameof(PrinterCommPort), PrinterCommPort, fixes);
            DialInCommPort = SanitizeComPort(nameof(DialInCommPort), DialInCommPort, fixes);
            ScoreboardOutSerialPort = SanitizeComPort(nameof(ScoreboardOutSerialPort), ScoreboardOutSerialPort, fixes);

            // --- scoreboard output ----------------------------------------
            if (ScoreboardOutFileFormat is not ("Xml" or "Json" or "PlainText"))
            {
                fixes.Add($"ScoreboardOutFileFormat was '{ScoreboardOutFileFormat}', reset to Xml");
                ScoreboardOutFileFormat = "Xml";
            }
            // A baud of 100 is outside 300–921600 and becomes 9600.
            ScoreboardOutSerialBaud = Clamp(nameof(ScoreboardOutSerialBaud), ScoreboardOutSerialBaud, 300, 921_600, 9600, fixes);
            ScoreboardOutTcpPort = Clamp(nameof(ScoreboardOutTcpPort), ScoreboardOutTcpPort, 1, 65535, 4000, fixes);
            // A blank webhook URL is left as it is here, even if webhook output is enabled.
            if (!string.IsNullOrWhiteSpace(ScoreboardOutHttpUrl)
                && (!Uri.TryCreate(ScoreboardOutHttpUrl, UriKind.Absolute, out var outHttpUri)
                    || (outHttpUri.Scheme != Uri.UriSchemeHttp && outHttpUri.Scheme != Uri.UriSchemeHttps)))
            {
                fixes.Add($"ScoreboardOutHttpUrl '{ScoreboardOutHttpUrl}' is not a valid http/https URL, cleared");
                ScoreboardOutHttpUrl = string.Empty;
            }

            if (!string.IsNullOrWhiteSpace(ApiBaseUrl)
                && (!Uri.TryCreate(ApiBaseUrl, UriKind.Absolute, out var apiUri)
                    || (apiUri.Scheme != Uri.UriSchemeHttp && apiUri.Scheme != Uri.UriSchemeHttps)))
            {
                // ApiBaseUrl gets the same absolute-http/https test as the other URLs and is
                // cleared on failure.
                fixes.Add($"ApiBaseUrl '{ApiBaseUrl}' is not a valid http/https URL, cleared");
                ApiBaseUrl = string.Empty;
            }

            // --- quick start ----------------------------------------------
            if (QuickStartLanes is not (1 or 2))
            {
                fixes.Add($"QuickStartLanes was {QuickStartLanes}, reset to 2");
                QuickStartLanes = 2;
            }
            // Clearing the key also sets QuickStartConfigured to false, so the stored state no
            // longer claims a finished QuickStart setup.
            if (!string.IsNullOrWhiteSpace(QuickStartPresetKey) && QuickStartPreset.Find(QuickStartPresetKey) is null)
            {
                fixes.Add($"QuickStartPresetKey '{QuickStartPresetKey}' is not a known preset, cleared (setup will re-run)");
                QuickStartPresetKey = string.Empty;
                QuickStartConfigured = false;
            }

            // --- headings (max 39 chars) and registration notes (max 15) --
            Heading1 = TruncateIfNeeded(nameof(Heading1), Heading1, maxLen: 39, fixes);
            // The same 39-character limit applies to all four headings.
            Heading2 = TruncateIfNeeded(nameof(Heading2), Heading2, maxLen: 39, fixes);
            Heading3 = TruncateIfNeeded(nameof(Heading3), Heading3, maxLen: 39, fixes);
            Heading4 = TruncateIfNeeded(nameof(Heading4), Heading4, maxLen: 39, fixes);
            // The loop writes into the existing array elements, so any other reference to this
            // RegNotes array sees the truncated strings. A null element becomes an empty string.
            for (int i = 0; i < RegNotes.Length; i++)
                RegNotes[i] = TruncateIfNeeded($"{nameof(RegNotes)}[{i}]", RegNotes[i], maxLen: 15, fixes);

            // Returns one message per change; an empty list means the object was already in range
            // everywhere Sanitize looks.
            return fixes;
        }

        /// <summary>
        /// Despite the name, an out-of-range value is replaced by the fallback, not pulled to the
        /// nearest bound. For example, value 0 with range 1–65535 and fallback 9750 returns 9750,
        /// not 1.
        /// </summary>
        private static int Clamp(string field, int value, int min, int max, int fallback, List<string> fixes)
        {
            if (value >= min && value <= max) return value;
            fixes.Add($"{field} was {value} (outside {min}–{max}), reset to {fallback}");
            return fallback;
        }

        /// <summary>
        /// Applies the shared 1–3600 second refresh window; only the fallback differs per interval.
        /// </summary>
        private static int ClampRefresh(string field, int value, int fallback, List<string> fixes)
            => Clamp(field, value, 1, 3600, fallback, fixes);

        private static string SanitizeComPort(string field, string value, List<string> fixes)
        {
            // Blank and whitespace-only input return NoComPort without a message, since both mean
            // unset.
            if (string.IsNullOrWhiteSpace(value)) return NoComPort;
            var trimmed = value.Trim();
            if (trimmed == NoComPort) return NoComPort;
            // A valid name is returned uppercased and trimmed without a message: "com7" becomes
            // "COM7".
            if (ComPortRegex.IsMatch(trimmed)) return trimmed.ToUpperInvariant();
            // The message quotes the original, untrimmed value.
            fixes.Add($"{field} '{value}' is not a valid COM port, reset to {NoComPort}");
            return NoComPort;
        }

        /// <summary>
        /// Null returns an empty string without a message. A 45-character Heading1 returns its
        /// first 39 characters and logs "Heading1 was 45 chars (max 39), truncated". Length counts
        /// UTF-16 code units.
        /// </summary>
        private static string TruncateIfNeeded(string field, string? value, int maxLen, List<string> fixes)
        {
            if (string.IsNullOrEmpty(value) || value.Length <= maxLen) return value ?? string.Empty;
            fixes.Add($"{field} was {value.Length} chars (max {maxLen}), truncated");
            // This is reached only when Length exceeds maxLen, so the range slice always stays in
            // bounds.
            return value[..maxLen];
        }
    }
}
