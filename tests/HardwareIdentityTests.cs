/*
 * Checks that GetId derives the machine id from the SMBIOS table file named by SMBIOS_TABLE. It
 * expects a hash of the system UUID, and expects a throw when the table yields none.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace Hive.Licensing.Tests;

public class HardwareIdentityTests
{
    // Environment.SetEnvironmentVariable does not reach the stand-in's getenv on Linux.
    [DllImport("libc")]
    static extern int setenv(string name, string value, int overwrite);

    /// <summary>
    /// The table goes to a temporary file and SMBIOS_TABLE is set through libc, and the file is
    /// deleted even when GetId throws.
    /// </summary>
    static string GetIdFrom(byte[] table)
    {
        var path = Path.GetTempFileName();
        File.WriteAllBytes(path, table);
        setenv("SMBIOS_TABLE", path, 1);
        try { return HardwareIdentity.GetId(); }
        finally { File.Delete(path); }
    }

    [Fact]
    public void GetId_HashesTheFirstRealSystemUuid_AndStopsAtAShortStructure()
    {
        // A random UUID keeps a match from coming from fixed bytes.
        var uuid = RandomNumberGenerator.GetBytes(16);
        byte[] strings = [0, 4, 0, 0, (byte)'A', 0, (byte)'B', 0, 0];
        byte[] zeroUuid = [1, 24, 1, 0, 0, 0, 0, 0, .. new byte[16], 0, 0];
        byte[] realUuid = [1, 24, 2, 0, 0, 0, 0, 0, .. uuid, 0, 0];
        byte[] end = [127, 4, 3, 0, 0, 0];

        // Convert.ToHexString gives uppercase hex, so the expected input is "smbios:" plus 32
        // uppercase digits.
        Assert.Equal(LicenseProtocol.HardwareHash("smbios:" + Convert.ToHexString(uuid)), GetIdFrom([.. strings, .. zeroUuid, .. realUuid, .. end]));
        // Off Windows the MachineGuid fallback has no registry to read.
        Assert.Throws<PlatformNotSupportedException>(() => GetIdFrom([0, 3, 0, 0, 0, 0, .. realUuid, .. end]));
    }
}
