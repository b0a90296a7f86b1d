namespace VelbeTia.Contracts;

/// <summary>
/// Sent by the Android client when it connects to a server. Identity is (TrackName,
/// MachineIdentifier): `TrackName` is the track label the client selected in Settings, and the
/// machine identifier is the ID the client generated on first launch. v2.3.0 — adds the
/// optional Discipline (the client's configured track discipline) and the data-driven
/// Descriptor, so any surface can title and render an installation without hard-coding
/// disciplines.
/// </summary>
public record InstallationRegistration(
    string TrackName,
    string AppVersion,
    string MachineIdentifier,
    string Discipline = "drag",
    DisciplineDescriptorDto? Descriptor = null);

/// <summary>
/// Acknowledges a registration with the persistent InstallKey assigned to this
/// (track, machine). v2.3.0 — optional Discipline: the registration response carries it too.
/// </summary>
public record InstallationResponse(Guid InstallKey, string TrackName, DateTime RegisteredAt,
                                   string Discipline = "drag");

/// <summary>
/// A request for license enrolment.
/// </summary>
public record LicenseRequestDto(
    string  Product,
    string  MachineId,               // install identity
    string  TrackName,
    string  AppVersion,
    string? Contact = null);
