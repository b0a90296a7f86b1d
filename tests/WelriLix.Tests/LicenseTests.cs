/*
 * Tests the CalneRel licence code in memory, with one key pair generated for the test class, a
 * MemoryStore for storage and a fixed clock. Issue signs a payload for product APP and machine M1
 * unless told otherwise, and Check validates against those same values.
 */
using CalneRel;
using Xunit;

namespace WelriLix.Tests;

public class LicenseTests
{
    private sealed class MemoryStore : ILicenseStore
    {
        public string? Key;
        public string? Read() => Key;
        public void Write(string key) => Key = key;
    }

    private static readonly (byte[] Private, byte[] Public) Keys = LicenseCrypto.GenerateKeyPair();
    /// <summary>
    /// One fixed instant serves as both issue time and validation time, so expiry results do not
    /// depend on the clock.
    /// </summary>
    private static readonly DateTime Now = new(2026, 6, 1, 0, 0, 0, DateTimeKind.Utc);

    private static string Issue(string product = "APP", string machine = "M1", DateTime? expires = null)
        => LicenseSigner.Issue(new LicensePayload("L1", product, machine, "Track", "Pro", Now, expires, []), Keys.Private);

    private static LicenseState Check(string? key, byte[]? publicKey = null)
        => LicenseVerifier.Validate(key, "APP", "M1", publicKey ?? Keys.Public, Now).State;

    [Fact]
    public void Validate_ReportsEachState()
    {
        Assert.Equal(LicenseState.Valid, Check(Issue(expires: Now.AddDays(1))));
        Assert.Equal(LicenseState.WrongProduct, Check(Issue(product: "OTHER")));
        Assert.Equal(LicenseState.WrongMachine, Check(Issue(machine: "M2")));
        // One second past expiry already fails, while one day ahead is valid.
        Assert.Equal(LicenseState.Expired, Check(Issue(expires: Now.AddSeconds(-1))));
        // Signed with the right private key but checked against an unrelated fresh public key.
        Assert.Equal(LicenseState.BadSignature, Check(Issue(), LicenseCrypto.GenerateKeyPair().publicSpki));
        Assert.Equal(LicenseState.Malformed, Check("RACD1.not-a-key"));
        // Whitespace only counts as Missing, not Malformed.
        Assert.Equal(LicenseState.Missing, Check("  "));
        Assert.Equal(LicenseState.NotConfigured, LicenseVerifier.Validate(Issue(), "APP", "M1", null, Now).State);
    }

    [Fact]
    public void Activate_PersistsOnlyValidKeys_AndGateUsesTheStore()
    {
        var store = new MemoryStore();
        var service = new LicenseService("APP", Convert.ToBase64String(Keys.Public), store, "M1");
        var prompted = 0;

        // The store is empty, so the prompt runs once and returns IsValid, which is false, making
        // the gate refuse.
        Assert.False(LicenseGate.Ensure(service, (_, status) => { prompted++; return status.IsValid; }));
        Assert.Equal(LicenseState.WrongMachine, service.Activate(Issue(machine: "M2")).State);
        Assert.Null(store.Key);

        var key = Issue();
        // Surrounding whitespace is trimmed before validation and before the key is stored.
        Assert.True(service.Activate("  " + key + " ").IsValid);
        Assert.Equal(key, store.Key);
        // With a valid key stored the gate succeeds without calling the prompt, so prompted stays
        // at 1.
        Assert.True(LicenseGate.Ensure(service, (_, _) => { prompted++; return false; }));
        Assert.Equal(1, prompted);
    }

    [Fact]
    public void Gate_ReturnsThePromptsAnswer()
    {
        var service = new LicenseService("APP", "PLACEHOLDER", new MemoryStore(), "M1");
        Assert.True(LicenseGate.Ensure(service, (_, status) => status.State == LicenseState.NotConfigured));
        Assert.False(LicenseGate.Ensure(service, (_, _) => false));
    }
}
