/*
 * Tests the signed request and lease protocol against one service key, one signed device request
 * and a seven-day lease shared by every fact. The Verify and Refused helpers fix the expected
 * application, hardware id, key hash and Now, so each case changes one field with a with
 * expression and checks the exception message.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace Hive.Licensing.Tests;

public class LicenseProtocolTests
{
    /// <summary>
    /// This one message covers a wrong binding, a bad time window, a bad revision or a bad version.
    /// </summary>
    const string Invalid = "License is invalid or belongs to another application or computer.";
    static readonly DateTimeOffset Now = DateTimeOffset.UtcNow;
    static readonly ECDsa Service = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    static readonly string ServicePem = Service.ExportSubjectPublicKeyInfoPem();
    static readonly DeviceRequest Request = LicenseProtocol.CreateRequest(ECDsa.Create(ECCurve.NamedCurves.nistP256),
        "Hive.App", LicenseProtocol.HardwareHash("test"), "desk", "Acme", "activate", Now);
    static readonly LicenseLease Lease = new(1, "L-1", Request.ApplicationId, Request.HardwareId,
        LicenseProtocol.KeyHash(Request.PublicKey), Request.Customer, Now, Now.AddDays(7), null);
    /// <summary>
    /// The offline variant has Version 2 and no ValidUntil, granted one day before Now.
    /// </summary>
    static readonly LicenseLease Offline = Lease with { Version = 2, ValidUntil = null, GrantedAt = Now.AddDays(-1) };

    static LicenseLease Verify(SignedLease signed) =>
        LicenseProtocol.Verify(signed, ServicePem, Lease.ApplicationId, Lease.HardwareId, Lease.KeyHash, Now);

    static void Refused(string message, SignedLease signed) =>
        Assert.Equal(message, Assert.Throws<InvalidDataException>(() => Verify(signed)).Message);

    /// <summary>
    /// The lease is re-signed with the real service key, so the signature passes and any refusal
    /// must come from the lease's content.
    /// </summary>
    static void Refused(LicenseLease lease) => Refused(Invalid, LicenseProtocol.Sign(lease, Service));

    [Fact]
    public void CreateRequest_SignsEveryField()
    {
        using var device = ECDsa.Create();
        device.ImportSubjectPublicKeyInfo(Convert.FromBase64String(Request.PublicKey), out _);
        // The key comes from the request's own PublicKey, the same check the service performs.
        bool Signed(DeviceRequest request) => device.VerifyData(LicenseProtocol.RequestBytes(request),
            Convert.FromBase64String(request.Signature), HashAlgorithmName.SHA256);

        Assert.True(Signed(Request));
        // Changing Action or Customer breaks the signature, which shows both are part of
        // RequestBytes.
        Assert.False(Signed(Request with { Action = "deactivate" }));
        Assert.False(Signed(Request with { Customer = "Other" }));
        Assert.Equal(Now.ToUnixTimeSeconds(), Request.Timestamp);
        // 48 lowercase hex digits are 24 bytes of nonce.
        Assert.Matches("^[0-9a-f]{48}$", Request.Nonce);
    }

    [Fact]
    public void SignedLease_VerifiesAfterJsonReply()
    {
        // The round trip goes through JSON, and record equality then compares every lease field.
        var json = JsonSerializer.Serialize(new LicenseReply("active", "", LicenseProtocol.Sign(Lease, Service)), LicenseProtocol.Json);
        Assert.Equal(Lease, Verify(JsonSerializer.Deserialize<LicenseReply>(json, LicenseProtocol.Json)!.Lease!));
        Assert.Equal(Offline, Verify(LicenseProtocol.Sign(Offline, Service)));
    }

    [Fact]
    public void Verify_RefusesBrokenOrForeignLeases()
    {
        var signed = LicenseProtocol.Sign(Lease, Service);
        var other = LicenseProtocol.Sign(Lease with { Customer = "Other" }, Service);
        // Payload and signature are each valid on their own, but swapped between two leases they
        // no longer match.
        Refused("License signature is invalid.", signed with { Payload = other.Payload });
        Refused("License signature is invalid.", signed with { Signature = other.Signature });
        // A 12,000-character customer name is refused as too large even though it is properly
        // signed.
        Refused("License is invalid or too large.", LicenseProtocol.Sign(Lease with { Customer = new string('x', 12000) }, Service));
        Refused(Lease with { ApplicationId = "Other.App" });
        Refused(Lease with { HardwareId = "other" });
        Refused(Lease with { KeyHash = "other" });
        // Seven days from Now is accepted, but one second more is not.
        Refused(Lease with { ValidUntil = Now.AddDays(7).AddSeconds(1) });
        Refused(Lease with { LicenseExpiresAt = Now.AddDays(3) });
        // An offline lease granted after Now is refused.
        Refused(Offline with { GrantedAt = Now.AddSeconds(1) });
        Refused(Lease with { IssuedAt = Now.AddMinutes(3), ValidUntil = Now.AddDays(1) });
        Refused(Lease with { Revision = 0 });
        Refused(Lease with { Version = 3 });
    }

    [Fact]
    public void Verify_ReportsRevokedAndExpired_WhileAuthenticateReturnsThem()
    {
        var revoked = Lease with { Revoked = true };
        // A ValidUntil equal to Now already counts as expired.
        var expired = Lease with { IssuedAt = Now.AddDays(-2), ValidUntil = Now };
        foreach (var (lease, message) in new[] { (revoked, "This license has been revoked."),
            (expired, "This license has expired. Import an updated license file or activate online again.") })
        {
            var signed = LicenseProtocol.Sign(lease, Service);
            Refused(message, signed);
            // Authenticate checks the signature and binding but returns revoked or expired leases
            // instead of throwing.
            Assert.Equal(lease, LicenseProtocol.Authenticate(signed, ServicePem, Lease.ApplicationId, Lease.HardwareId, Lease.KeyHash, Now));
        }
    }

    [Fact]
    public void ValidateUpdate_AcceptsOnlyNewerLeasesOfTheInstallation()
    {
        // A higher revision issued later is accepted, and so is an offline lease under a new
        // license id granted later.
        LicenseProtocol.ValidateUpdate(Lease, Lease with { Revision = 2, IssuedAt = Now.AddDays(1) });
        LicenseProtocol.ValidateUpdate(Offline, Offline with { LicenseId = "L-2", GrantedAt = Now });
        // Refused cases are a lower revision, other hardware, an earlier IssuedAt, an earlier
        // GrantedAt, and a new license id without a later GrantedAt.
        foreach (var (current, update) in new[]
        {
            (Lease with { Revision = 2 }, Lease),
            (Lease, Lease with { Revision = 2, HardwareId = "other" }),
            (Lease, Lease with { Revision = 2, IssuedAt = Now.AddSeconds(-1) }),
            (Offline, Offline with { Revision = 2, GrantedAt = Now.AddDays(-2) }),
            (Offline, Offline with { LicenseId = "L-2" }),
        })
            Assert.Throws<InvalidDataException>(() => LicenseProtocol.ValidateUpdate(current, update));
    }

    [Fact]
    public void ValidHardwareId_TakesOnlyHardwareHashForm()
    {
        var id = LicenseProtocol.HardwareHash("test");
        Assert.True(LicenseProtocol.ValidHardwareId(id));
        // Only the uppercase "HIVE1-" form at its full length passes; lowercase hex, one digit
        // short, or another prefix all fail.
        Assert.False(LicenseProtocol.ValidHardwareId("HIVE1-" + id[6..].ToLowerInvariant()));
        Assert.False(LicenseProtocol.ValidHardwareId(id[..^1]));
        Assert.False(LicenseProtocol.ValidHardwareId("HIVE2-" + id[6..]));
    }
}
