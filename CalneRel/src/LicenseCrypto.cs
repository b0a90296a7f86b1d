/*
 * Signs license bytes with a private key and checks them with only the public half, so verifying
 * needs no secret.
 */
using System.Security.Cryptography;

namespace CalneRel;

/// <summary>ECDSA P-256 / SHA-256 sign & verify helpers (private half is admin-only).</summary>
public static class LicenseCrypto
{
    public static byte[] Sign(byte[] data, byte[] pkcs8PrivateKey)
    {
        using var ecdsa = ECDsa.Create();
        ecdsa.ImportPkcs8PrivateKey(pkcs8PrivateKey, out _);
        // The fixed-field format is r and s concatenated, 64 bytes for P-256, not DER; Verify must
        // use the same format or every check fails.
        return ecdsa.SignData(data, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
    }

    public static bool Verify(byte[] data, byte[] signature, byte[] spkiPublicKey)
    {
        try
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(spkiPublicKey, out _);
            return ecdsa.VerifyData(data, signature, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }
        catch (CryptographicException)
        {
            // An unreadable public key is reported as a failed check rather than thrown.
            return false;
        }
    }

    /// <summary>Generates a new P-256 key pair: (private PKCS#8, public SPKI).</summary>
    public static (byte[] privatePkcs8, byte[] publicSpki) GenerateKeyPair()
    {
        using var ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        return (ecdsa.ExportPkcs8PrivateKey(), ecdsa.ExportSubjectPublicKeyInfo());
    }
}
