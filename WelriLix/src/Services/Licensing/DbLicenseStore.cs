using CalneRel;
using WelriLix.Data;

namespace WelriLix.Services.Licensing;

/// <summary>License persistence in the app's existing config table. Non-secret.</summary>
internal sealed class DbLicenseStore(IDataService db) : ILicenseStore
{
    private const string ConfigKey = "license.key";
    /// <summary>
    /// Returns an empty string when no key has been stored yet.
    /// </summary>
    public string Read() => db.GetConfig(ConfigKey, "");
    public void Write(string key) => db.SetConfig(ConfigKey, key, "Installed license key");
}
