namespace VelbeTia.Contracts;

/// <summary>Public-safe receipt returned to the registrant after submission.</summary>
public record RegistrationReceiptDto(
    Guid RegistrationId,
    string ConfirmationCode,
    string Status,
    string EventName,
    string TrackName,
    string ClassName);
