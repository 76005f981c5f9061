/*
 * Builds and checks the signed messages of the licensing scheme. CreateRequest signs a
 * DeviceRequest's fields, as laid out by RequestBytes, with the device's ECDSA key; Sign
 * serializes a LicenseLease and signs those bytes. Verify calls Authenticate for signature, shape
 * and installation binding, then rejects revoked or expired leases. ValidateUpdate compares an
 * installed lease with its replacement. All JSON goes through the shared Json options.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Hive.Licensing;

public static class LicenseProtocol
{
    /// <summary>
    /// RequestBytes re-serializes a request whenever its signature is checked, so signer and
    /// verifier must use identical options to get identical bytes.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Lowercase hex of SHA-256 over the Base64-decoded key, such as the PublicKey text
    /// CreateRequest produces; invalid Base64 throws FormatException.
    /// </summary>
    public static string KeyHash(string key) =>
        Convert.ToHexStringLower(SHA256.HashData(Convert.FromBase64String(key)));

    /// <summary>
    /// Always yields "HIVE1-" plus 64 uppercase hex digits, 70 characters, which is exactly the
    /// form ValidHardwareId accepts.
    /// </summary>
    public static string HardwareHash(string identity) =>
        "HIVE1-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("Hive.Hardware.v1\n" + identity)));

    /// <summary>
    /// 70 is the 6-character prefix plus 64 hex digits; lowercase hex digits fail the check.
    /// </summary>
    public static bool ValidHardwareId(string id) =>
        id is not null && id.Length == 70 && id.StartsWith("HIVE1-", StringComparison.Ordinal) &&
        id.AsSpan(6).IndexOfAnyExcept("0123456789ABCDEF".AsSpan()) < 0;

    /// <summary>
    /// Lists every field except Signature in a fixed order, so the signature covers all the other
    /// fields.
    /// </summary>
    public static byte[] RequestBytes(DeviceRequest request) =>
        JsonSerializer.SerializeToUtf8Bytes(new
        {
            request.ApplicationId, request.HardwareId, request.PublicKey, request.DeviceName,
            request.Customer, request.Action, request.Timestamp, request.Nonce
        }, Json);

    public static DeviceRequest CreateRequest(ECDsa key, string app, string hardware, string device, string customer, string action, DateTimeOffset now)
    {
        // The nonce is 24 random bytes, 48 lowercase hex characters; Signature stays empty until
        // the fields without it have been signed below.
        var unsigned = new DeviceRequest(
            app,
            hardware,
            Convert.ToBase64String(key.ExportSubjectPublicKeyInfo()),
            device,
            customer,
            action,
            now.ToUnixTimeSeconds(),
            Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(24)),
            "");
        return unsigned with { Signature = Convert.ToBase64String(key.SignData(RequestBytes(unsigned), HashAlgorithmName.SHA256)) };
    }

    public static SignedLease Sign(LicenseLease lease, ECDsa key)
    {
        // Payload carries these exact bytes as Base64, so a verifier checks them without
        // re-serializing.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(lease, Json);
        return new(Convert.ToBase64String(bytes), Convert.ToBase64String(key.SignData(bytes, HashAlgorithmName.SHA256)));
    }

    public static LicenseLease Verify(SignedLease signed, string publicKeyPem, string app, string hardware, string deviceKeyHash, DateTimeOffset now)
    {
        // Binding and authenticity are established first, so revocation and expiry are only
        // reported for a lease issued to this installation.
        var lease = Authenticate(signed, publicKeyPem, app, hardware, deviceKeyHash, now);
        if (lease.Revoked) throw new InvalidDataException("This license has been revoked.");
        // A null ValidUntil or LicenseExpiresAt makes its comparison false, so a missing date does
        // not count as expired here.
        if (lease.ValidUntil <= now || lease.LicenseExpiresAt <= now) throw new InvalidDataException("This license has expired. Import an updated license file or activate online again.");
        return lease;
    }

    // An authentic lease for this install, regardless of revocation or expiry.
    public static LicenseLease Authenticate(SignedLease signed, string publicKeyPem, string app, string hardware, string deviceKeyHash, DateTimeOffset now)
    {
        // Limits apply to the Base64 text before decoding; a null Payload or Signature also fails
        // here.
        if (signed.Payload is not { Length: > 0 and <= 16000 } || signed.Signature is not { Length: > 0 and <= 256 })
            throw new InvalidDataException("License is invalid or too large.");
        var payload = Convert.FromBase64String(signed.Payload);
        using var publicKey = ECDsa.Create();
        publicKey.ImportFromPem(publicKeyPem);
        // The signature is checked over the raw payload bytes before any JSON is parsed.
        if (!publicKey.VerifyData(payload, Convert.FromBase64String(signed.Signature), HashAlgorithmName.SHA256))
            throw new InvalidDataException("License signature is invalid.");
        var lease = JsonSerializer.Deserialize<LicenseLease>(payload, Json) ?? throw new InvalidDataException("License is empty.");
        // For version 1, a lease issued at T and valid until T plus eight days fails the seven-day
        // limit, and a null ValidUntil fails the comparisons.
        bool shapeOk = lease.Version switch
        {
            // 1: lifetime window of at most seven days, never outliving the license.
            1 => lease.ValidUntil > lease.IssuedAt && lease.ValidUntil <= lease.IssuedAt.AddDays(7) &&
                 (lease.LicenseExpiresAt is not { } e || lease.ValidUntil <= e),
            // 2: offline only; the lease is pinned to the license expiry and was
            // granted no later than it was issued.
            2 => lease.AllowOffline && lease.ValidUntil == lease.LicenseExpiresAt &&
                 lease.GrantedAt is { } granted && granted <= lease.IssuedAt,
            _ => false
        };
        // IssuedAt may run up to two minutes ahead of now, allowing for clock differences between
        // issuer and device.
        if (lease.ApplicationId != app || lease.HardwareId != hardware || lease.KeyHash != deviceKeyHash ||
            lease.IssuedAt > now.AddMinutes(2) ||
            // Revision 0 is never accepted.
            lease.Revision < 1 || !shapeOk)
            throw new InvalidDataException("License is invalid or belongs to another application or computer.");
        return lease;
    }

    // Rolling update: an already-authentic replacement for the same installation
    // that is not older than the installed one.
    public static void ValidateUpdate(LicenseLease current, LicenseLease update)
    {
        // The && binds tighter than ||, so the revision check only applies to the same LicenseId.
        // Grant-time rules only apply when the installed lease is version 2: an update for another
        // license granted at the same instant is rejected.
        if (current.ApplicationId != update.ApplicationId || current.HardwareId != update.HardwareId || current.KeyHash != update.KeyHash ||
            update.IssuedAt < current.IssuedAt ||
            // Revisions only have to grow within one license.
            current.LicenseId == update.LicenseId && update.Revision < current.Revision ||
            // Offline leases keep their grant time within one license; a lease for
            // another license must have been granted later.
            current.Version == 2 && (current.LicenseId == update.LicenseId
                ? update.GrantedAt != current.GrantedAt
                : update.GrantedAt <= current.GrantedAt))
            throw new InvalidDataException("This license update is older than the installed license or belongs to another installation.");
    }
}
