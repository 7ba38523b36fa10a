/*
 * Stand-in for the native GenLicenseLib.dll, which cannot be had here. It names the two licence
 * files and writes the unsigned request (this machine's product name, CPU name and system disk
 * serial). It has no signing key: ValidateLicense refuses every licence, so the licence check
 * stays in force. The functions return int, as GenLicenseW marshals bool as a 4-byte Win32 BOOL.
 */
#include <stdio.h>
#include <windows.h>

#define EXPORT __declspec(dllexport)

EXPORT const char *__cdecl UnsignedFileName(void)
{
    return "DriverLicenseRequest.bin";
}

/* Also the name that the licence gets in the drivers folder. */
EXPORT const char *__cdecl SignedFileName(void)
{
    return "DriverLicense.bin";
}

static void ReadMachineString(const char *key, const char *value, char *out, DWORD size)
{
    out[0] = '\0';
    RegGetValueA(HKEY_LOCAL_MACHINE, key, value, RRF_RT_REG_SZ, NULL, out, &size);
}

EXPORT int __cdecl GenerateLicense(const char *fileName)
{
    char product[256], cpu[256], windows[MAX_PATH], root[] = "C:\\";
    DWORD serial = 0;
    FILE *file;
    int written;

    ReadMachineString("HARDWARE\\DESCRIPTION\\System\\BIOS", "SystemProductName", product, sizeof product);
    ReadMachineString("HARDWARE\\DESCRIPTION\\System\\CentralProcessor\\0", "ProcessorNameString", cpu, sizeof cpu);
    /* The system disk is the volume that holds the Windows folder. */
    if (GetWindowsDirectoryA(windows, sizeof windows) > 0)
        root[0] = windows[0];
    GetVolumeInformationA(root, NULL, 0, &serial, NULL, NULL, NULL, 0);

    file = fopen(fileName, "wb");
    if (file == NULL)
        return 0;
    written = fprintf(file, "product=%s\ncpu=%s\ndisk=%08lX\n", product, cpu, (unsigned long)serial) > 0;
    return fclose(file) == 0 && written;
}

EXPORT int __cdecl ValidateLicense(const char *fileName, int validateFlags)
{
    (void)fileName;
    (void)validateFlags;
    return 0;
}
