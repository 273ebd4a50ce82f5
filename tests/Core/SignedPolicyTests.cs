using System.Security.Cryptography;
using ObriVan.Core.Services;
using Xunit;

namespace Tests.Core;

// Keys are made here for the test only; the product's own licence check is exercised as it stands.
public class SignedPolicyTests
{
    static readonly ECDsa Key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    static readonly ECDsa OtherKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    static readonly string PublicPem = Key.ExportSubjectPublicKeyInfoPem();
    static readonly DateTimeOffset Now = new(2025, 3, 1, 12, 0, 0, TimeSpan.Zero);

    [Theory]
    [InlineData("valid", OfflineLicenseStatus.Valid)]
    [InlineData("blank", OfflineLicenseStatus.Missing)]
    [InlineData("garbled", OfflineLicenseStatus.Malformed)]
    [InlineData("version2", OfflineLicenseStatus.Malformed)]
    [InlineData("otherKey", OfflineLicenseStatus.InvalidSignature)]
    [InlineData("unreadablePublicKey", OfflineLicenseStatus.InvalidSignature)]
    [InlineData("otherDevice", OfflineLicenseStatus.WrongDevice)]
    [InlineData("issuedInFuture", OfflineLicenseStatus.ClockRolledBack)]
    [InlineData("olderThanLastSeen", OfflineLicenseStatus.ClockRolledBack)]
    [InlineData("offlineLapsed", OfflineLicenseStatus.Expired)]
    [InlineData("membershipLapsed", OfflineLicenseStatus.Expired)]
    public void OfflineLicense_Verify_GivesEachStatus(string scenario, OfflineLicenseStatus expected)
    {
        // A version 2 payload with a good signature must still be Malformed, not valid.
        var payload = new OfflineLicensePayload(
            scenario == "version2" ? 2 : OfflineLicense.CurrentVersion, "u1", "shop-1", "Shop", "PC-01",
            IssuedAtUtc: Now.AddDays(scenario == "issuedInFuture" ? 1 : -1),
            MembershipValidUntilUtc: scenario == "membershipLapsed" ? Now : Now.AddDays(30),
            OfflineUntilUtc: scenario == "offlineLapsed" ? Now : Now.AddDays(7));
        var license = scenario switch
        {
            "blank" => " ",
            "garbled" => "a.b.c",
            _ => OfflineLicense.Sign(payload, scenario == "otherKey" ? OtherKey : Key),
        };

        var check = OfflineLicense.Verify(
            license,
            scenario == "unreadablePublicKey" ? "not a key" : PublicPem,
            scenario == "otherDevice" ? "PC-02" : " pc-01 ",
            Now,
            scenario == "olderThanLastSeen" ? Now.AddHours(1) : Now.AddMinutes(5));

        Assert.Equal(expected, check.Status);
        Assert.Equal(expected == OfflineLicenseStatus.Valid, check.IsValid);
        // Whose licence it is stays known for the refusals that come after the signature check.
        Assert.Equal(expected is OfflineLicenseStatus.Valid or OfflineLicenseStatus.WrongDevice
            or OfflineLicenseStatus.ClockRolledBack or OfflineLicenseStatus.Expired, check.Payload == payload);
    }

    [Fact]
    public void SignedEnvelope_SealsBase64UrlAndOpensTheSameBytes()
    {
        byte[] body = [0xFB, 0xFF, 0xBF, 0x00, 0x3E];
        var envelope = SignedEnvelope.Seal(body, Key);

        // Five bytes are not a multiple of three, so standard Base64 would pad with '='; none may
        // appear.
        Assert.DoesNotContain(envelope, c => c is '+' or '/' or '=');
        Assert.Equal(SignedEnvelope.OpenResult.Opened, SignedEnvelope.TryOpen(envelope, PublicPem, out var opened));
        Assert.Equal(body, opened);
    }

    static UpdatePolicy Policy(string? minimum = null, bool paused = false, int rollout = 100) =>
        new(UpdatePolicies.CurrentFormatVersion, "2.0.0", new string('a', 64), rollout, minimum, paused,
            Now, "notes");

    [Theory]
    [InlineData("valid", true)]
    [InlineData("tampered", false)]
    [InlineData("formatVersion", false)]
    [InlineData("latestVersion", false)]
    [InlineData("sha", false)]
    [InlineData("rollout", false)]
    [InlineData("minimumVersion", false)]
    public void UpdatePolicies_Verify_AcceptsOnlyASignedWellFormedPolicy(string scenario, bool accepted)
    {
        var policy = scenario switch
        {
            "formatVersion" => Policy() with { FormatVersion = 2 },
            "latestVersion" => Policy() with { LatestVersion = "5" },
            "sha" => Policy() with { PackageSha256 = "abc" },
            "rollout" => Policy() with { RolloutPercent = 101 },
            "minimumVersion" => Policy() with { MinimumVersion = "x.y" },
            _ => Policy(),
        };
        var envelope = UpdatePolicies.Sign(policy, Key);
        if (scenario == "tampered")
            envelope = UpdatePolicies.Sign(policy with { RolloutPercent = 0 }, Key).Split('.')[0] + "." + envelope.Split('.')[1];

        var verified = UpdatePolicies.Verify(envelope, PublicPem);

        // A rejected policy gives null rather than an exception.
        Assert.Equal(accepted ? policy : null, verified);
    }

    [Theory]
    [InlineData("2.0-rc1+7", null, false, 100, false, false, "up-to-date")]
    [InlineData("1.0.0", "1.5.0", true, 0, true, true, "below-minimum-version")]
    [InlineData("1.8.0", "1.5.0", true, 100, false, false, "rollout-paused")]
    [InlineData("1.8.0", null, false, 100, true, false, "in-rollout")]
    [InlineData("1.8.0", null, false, 0, false, false, "not-yet-in-rollout")]
    public void UpdatePolicies_Evaluate_DecidesOfferAndMandatory(
        string current, string? minimum, bool paused, int rollout, bool offer, bool mandatory, string reason)
    {
        var decision = UpdatePolicies.Evaluate(Policy(minimum, paused, rollout), current, "PC-01");

        Assert.Equal(new UpdateDecision(offer, mandatory, reason), decision);
    }
}
