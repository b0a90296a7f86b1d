/*
 * Creates the app's LicenseService from the fixed product name and base64 SPKI public key, with
 * license data kept in a DbLicenseStore over the given IDataService.
 */
using CalneRel;
using WelriLix.Data;

namespace WelriLix.Services.Licensing;

public static class AppLicense
{
    public const string Product = "WelriLix";
    public const string PublicKeySpkiBase64 = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEkirHWS71gEnP58u/9LUW/FoDyf4oG3qwLdggl6niv003cmOVi0J3jpqhjO5yxkBCvWqMwAJ/KVGyPE9JAVVuTA==";

    public static LicenseService Create(IDataService db)
        => new(Product, PublicKeySpkiBase64, new DbLicenseStore(db), null);
}
