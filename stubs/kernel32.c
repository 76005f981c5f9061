/* Stand-in for Windows' kernel32 GetSystemFirmwareTable, so that HardwareIdentity runs off Windows.
   The firmware is a device and is not rebuilt: for the 'RSMB' provider this serves the raw SMBIOS
   structure table read from the file that SMBIOS_TABLE names (by default
   /sys/firmware/dmi/tables/DMI, where Linux exposes the firmware's own table), behind Windows'
   8-byte RawSMBIOSData header. Like Windows it returns the size that header and table need and
   copies only into a buffer large enough; 0 for another provider or when there is no table. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

uint32_t GetSystemFirmwareTable(uint32_t provider, uint32_t table, uint8_t *buffer, uint32_t size)
{
    const char *path = getenv("SMBIOS_TABLE");
    uint8_t chunk[4096];
    uint32_t length = 0;
    size_t read;
    FILE *file;
    (void)table;
    if (provider != 0x52534D42 || !(file = fopen(path ? path : "/sys/firmware/dmi/tables/DMI", "rb")))
        return 0;
    while ((read = fread(chunk, 1, sizeof chunk, file)) > 0)
        length += read;
    if (buffer && size >= 8 + length)
    {
        /* The four version bytes are not known from the table alone and stay 0. */
        uint8_t header[8] = {0, 0, 0, 0, length, length >> 8, length >> 16, length >> 24};
        memcpy(buffer, header, 8);
        rewind(file);
        length = fread(buffer + 8, 1, length, file);
    }
    fclose(file);
    return 8 + length;
}
