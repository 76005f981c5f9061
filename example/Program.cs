// The library's flow: the client identifies this computer and asks to activate; the service's part
// checks the request and answers with a signed seven-day lease; the client verifies it.
using System.Security.Cryptography;
using System.Text.Json;
using Hive.Licensing;

var now = DateTimeOffset.UtcNow;
// Each side gets its own P-256 key; the device key signs requests and the service key signs
// leases, and the client only receives the service's public PEM.
using var device = ECDsa.Create(ECCurve.NamedCurves.nistP256);
using var service = ECDsa.Create(ECCurve.NamedCurves.nistP256);
var servicePem = service.ExportSubjectPublicKeyInfoPem();

// Client
var hardware = HardwareIdentity.GetId();
// The request carries the device's public key and a signature over its fields, stamped with the
// same now used later for verification.
var request = LicenseProtocol.CreateRequest(device, "Hive.Example", hardware, Environment.MachineName, "Example Customer", "activate", now);

// Service
using var requester = ECDsa.Create();
// The service rebuilds the device key from the request itself, so the signature proves possession
// of that key; a mismatch throws before any lease exists.
requester.ImportSubjectPublicKeyInfo(Convert.FromBase64String(request.PublicKey), out _);
if (!requester.VerifyData(LicenseProtocol.RequestBytes(request), Convert.FromBase64String(request.Signature), HashAlgorithmName.SHA256))
    throw new InvalidDataException("The request's signature is invalid.");
// The lease is bound to the application, the hardware id and a hash of the device's public key,
// and is valid for seven days from now.
var issued = new LicenseLease(1, "example-license", request.ApplicationId, request.HardwareId,
    LicenseProtocol.KeyHash(request.PublicKey), request.Customer, now, now.AddDays(7), null);
// The same LicenseProtocol.Json options serialize and deserialize the reply, so both sides see the
// same field names.
var json = JsonSerializer.Serialize(new LicenseReply("active", "Activated.", LicenseProtocol.Sign(issued, service)), LicenseProtocol.Json);

// Client
LicenseLease Receive(SignedLease signed) =>
    LicenseProtocol.Verify(signed, servicePem, "Hive.Example", hardware, LicenseProtocol.KeyHash(request.PublicKey), now);
// Verify checks the service signature, the application, hardware and key hash, and the time, and
// throws InvalidDataException on refusal.
var lease = Receive(JsonSerializer.Deserialize<LicenseReply>(json, LicenseProtocol.Json)!.Lease!);
Console.WriteLine($"Hardware id: {hardware}");
Console.WriteLine($"Licensed to {lease.Customer} until {lease.ValidUntil:u}");
// The Revision 2 copy is verified first; ValidateUpdate then throws unless it counts as newer than
// the current lease.
LicenseProtocol.ValidateUpdate(lease, Receive(LicenseProtocol.Sign(issued with { Revision = 2 }, service)));
Console.WriteLine("Revision 2 accepted as an update.");
