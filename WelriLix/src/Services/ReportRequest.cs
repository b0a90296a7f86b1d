namespace WelriLix.Services;

// ── Data record ───────────────────────────────────────────────────────────

public record ReportRequest(
    string Key,
    int? ClassId,
    string ClassName,
    string CarNumber,
    string Mode,
    string Sort);
