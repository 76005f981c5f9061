/*
 * Immutable records passed between device, service and licensing code. LicenseProtocol signs
 * DeviceRequest fields and serialized LicenseLease JSON, so renaming properties, or reordering
 * LicenseLease parameters, changes the signed bytes.
 */
namespace Hive.Licensing;

/// <summary>
/// Signature covers the other fields; Timestamp and Nonce let the service reject
/// replays.
/// </summary>
public sealed record DeviceRequest(string ApplicationId, string HardwareId, string PublicKey, string DeviceName,
    string Customer, string Action, long Timestamp, string Nonce, string Signature);

public sealed record LicenseLease(int Version, string LicenseId, string ApplicationId, string HardwareId,
    string KeyHash, string Customer, DateTimeOffset IssuedAt, DateTimeOffset? ValidUntil,
    DateTimeOffset? LicenseExpiresAt, bool AllowOffline = true, int Revision = 1, bool Revoked = false,
    DateTimeOffset? GrantedAt = null);
/// <summary>
/// Both values are Base64 text, which Authenticate caps at 16000 and 256 characters.
/// </summary>
public sealed record SignedLease(string Payload, string Signature);
public sealed record ServiceLeaseReply(bool Active, SignedLease? Lease = null);
public sealed record LicenseReply(string Status, string Message, SignedLease? Lease = null, string? RequestId = null);
