namespace VelbeTia.Contracts;

/// <summary>Shared HTTP header names and API version, kept in one place so the client and the
/// server agree on the wire.</summary>
public static class ApiConstants
{
    /// <summary>
    /// HTTP header names match case-insensitively, so these names must never differ only by case.
    /// </summary>
    public const string InstallKeyHeader = "X-Install-Key";
    public const string AdminKeyHeader = "X-Admin-Key";
    public const string ApiVersion = "v1";
}

/// <summary>
/// The discipline a result belongs to. Kept as string constants rather than an enum
/// so the wire format doesn't bind to a closed set — a new discipline should be an
/// additive change, not a contract revision.
/// </summary>
public static class Disciplines
{
    /// <summary>
    /// Adding a constant is additive, but changing an existing value breaks peers still sending the
    /// old text.
    /// </summary>
    public const string Drag = "drag";
    public const string RoadRace = "road-race";
    public const string Autocross = "autocross";

    public const string CircleTrack = "circle-track";
    public const string MudBog = "mud-bog";
    public const string SpeedTrap = "speed-trap";
    public const string Snowmobile = "snowmobile";

    public const string BoatRacing = "boat-racing";
    public const string DragBoat = "drag-boat";
}
