namespace VelbeTia.Contracts;

/// <summary>Anonymous form payload for a custom (per-event) registration field.</summary>
public record RegistrationExtraDto(string Key, string Value);
