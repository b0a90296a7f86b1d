using System.Text.Json;

namespace CalneRel;

/// <summary>Admin-side key issuance. The private key never ships in this library.</summary>
public static class LicenseSigner
{
    public static string Issue(LicensePayload payload, byte[] pkcs8PrivateKey)
    {
        // The signature covers these exact UTF-8 bytes, which the key carries unchanged to the
        // verifier.
        var json = JsonSerializer.SerializeToUtf8Bytes(payload);
        var sig = LicenseCrypto.Sign(json, pkcs8PrivateKey);
        return LicenseKeyCodec.Encode(json, sig);
    }
}
