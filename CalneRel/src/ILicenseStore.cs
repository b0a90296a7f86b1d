namespace CalneRel;

/// <summary>Where the activated license key is persisted. Each consuming app chooses the location.</summary>
public interface ILicenseStore
{
    /// <summary>
    /// A null or blank result is reported as Missing. Write only receives validated, trimmed keys.
    /// </summary>
    string? Read();

    void Write(string key);
}
