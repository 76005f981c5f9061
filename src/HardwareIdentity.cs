/*
 * Derives a hardware identifier for the current Windows machine. It first reads the raw SMBIOS
 * table from firmware and hashes the UUID of the first system-information structure whose UUID is
 * neither all zero bytes nor all 0xFF bytes. If no such UUID is found, it falls back to the
 * registry MachineGuid. Each source goes through LicenseProtocol.HardwareHash with its own prefix,
 * so the two sources never hash the same input string.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Hive.Licensing;

[SupportedOSPlatform("windows")]
public static class HardwareIdentity
{
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint GetSystemFirmwareTable(uint provider, uint table, [Out] byte[]? buffer, uint size);

    public static string GetId()
    {
        // With a null buffer and zero size the call reports the needed size; a size of 8 or less,
        // or of 1 MiB or more, goes straight to the registry fallback.
        var size = GetSystemFirmwareTable(0x52534D42, 0, null, 0);
        if (size is > 8 and < 1 << 20)
        {
            var firmware = new byte[size];
            if (GetSystemFirmwareTable(0x52534D42, 0, firmware, size) == size)
                for (var offset = 8; offset + 4 <= firmware.Length; offset += 2)
                {
                    // Each structure starts with a type byte and a length byte that counts only
                    // its formatted part; the walk begins after the first 8 bytes of the returned
                    // data.
                    var kind = firmware[offset];
                    var length = firmware[offset + 1];
                    if (length < 4 || offset + length > firmware.Length) break;
                    if (kind == 1 && length >= 24)
                    {
                        // The 16-byte UUID starts 8 bytes into the structure; an all-zero or
                        // all-0xFF value counts as unset and the walk continues.
                        var uuid = firmware.AsSpan(offset + 8, 16);
                        if (uuid.IndexOfAnyExcept((byte)0) >= 0 && uuid.IndexOfAnyExcept((byte)0xff) >= 0)
                            return LicenseProtocol.HardwareHash("smbios:" + Convert.ToHexString(uuid));
                    }
                    if (kind == 127) break;
                    // Skips the formatted part and then the trailing strings up to their double
                    // zero; the loop's own += 2 then steps past that terminator.
                    offset += length;
                    while (offset + 1 < firmware.Length && (firmware[offset] != 0 || firmware[offset + 1] != 0)) offset++;
                }
        }
        // Registry64 reads the 64-bit view even when the process is 32-bit.
        using var hive = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64);
        using var cryptography = hive.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography")
            ?? throw new InvalidOperationException("This computer has no readable hardware identity. Contact the administrator.");
        if (cryptography.GetValue("MachineGuid") is string machine && Guid.TryParse(machine, out var guid))
            return LicenseProtocol.HardwareHash("windows:" + guid.ToString("D"));
        throw new InvalidOperationException("This computer has no readable hardware identity. Contact the administrator.");
    }
}
