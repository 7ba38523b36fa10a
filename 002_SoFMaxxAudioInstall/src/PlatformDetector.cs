/*
 * Identifies the machine through WMI. It reads the computer model, lowercases it, and matches it
 * against four fixed name sets to build a PlatformConfig with firmware folder and names plus a URL
 * and file name. An unreadable or unlisted model yields null. GetSpeaker scans present Plug and
 * Play devices for known ACPI hardware IDs and returns a short label. MapSmbios folds two model
 * aliases into the name used for parameter folders. The public methods share no state and can be
 * called in any order.
 */
using System.Management;

namespace SoFMaxxAudioInstall;

internal sealed class PlatformDetector
{
    /// <summary>
    /// In each URL and path pair, the path is the URL's file name without the .zip suffix.
    /// </summary>
    const string crosURLKBL     = "https://dl.google.com/dl/edgedl/chromeos/recovery/chromeos_16433.65.0_atlas_recovery_stable-channel_AtlasMPKeys-v8.bin.zip";
    const string crosPathKBL    = "chromeos_16433.65.0_atlas_recovery_stable-channel_AtlasMPKeys-v8.bin";
    const string crosURLVolteer = "https://dl.google.com/dl/edgedl/chromeos/recovery/chromeos_16433.65.0_volteer_recovery_stable-channel_VolteerMPKeys-v13.bin.zip";
    const string crosPathVolteer = "chromeos_16433.65.0_volteer_recovery_stable-channel_VolteerMPKeys-v13.bin";
    const string crosURLBrya    = "https://dl.google.com/dl/edgedl/chromeos/recovery/chromeos_16433.65.0_brya_recovery_stable-channel_BryaMPKeys-v21.bin.zip";
    const string crosPathBrya   = "chromeos_16433.65.0_brya_recovery_stable-channel_BryaMPKeys-v21.bin";
    const string crosURLNissa   = "https://dl.google.com/dl/edgedl/chromeos/recovery/chromeos_16433.65.0_nissa_recovery_stable-channel_NissaMPKeys-v66.bin.zip";
    const string crosPathNissa  = "chromeos_16433.65.0_nissa_recovery_stable-channel_NissaMPKeys-v66.bin";

    public PlatformConfig? Detect()
    {
        var smbios = GetSmbios();
        // A missing or empty model is treated like an unlisted one.
        if (string.IsNullOrEmpty(smbios)) return null;

        var cfg = new PlatformConfig { Smbios = smbios };

        // Matching uses the raw model, not MapSmbios output, so aliases such as yaviks and
        // crota360 appear in the sets themselves. The sets don't overlap, so the check order
        // doesn't change the result.
        if (IsSmbiosVolteer(smbios))
        {
            cfg.CrosURL            = crosURLVolteer;
            cfg.CrosPath           = crosPathVolteer;
            cfg.SofIntermediatePath = "lindar";
            cfg.SofFwName          = "sof-tgl";
            cfg.SofDstFwName       = cfg.SofFwName;
        }
        else if (IsSmbiosBrya(smbios))
        {
            cfg.CrosURL            = crosURLBrya;
            cfg.CrosPath           = crosPathBrya;
            cfg.SofIntermediatePath = "taniks";
            cfg.SofFwName          = "sof-adl";
            cfg.SofDstFwName       = cfg.SofFwName;
        }
        else if (IsSmbiosNissa(smbios))
        {
            cfg.CrosURL            = crosURLNissa;
            cfg.CrosPath           = crosPathNissa;
            cfg.SofIntermediatePath = "pujjo";
            cfg.SofFwName          = "sof-adl-n";
            // Only Nissa has a destination firmware name that differs from its source name.
            cfg.SofDstFwName       = "sof-adl";
        }
        else if (IsSmbiosKBL(smbios))
        {
            cfg.IsKbl             = true;
            cfg.CrosURL           = crosURLKBL;
            cfg.CrosPath          = crosPathKBL;
            cfg.SofIntermediatePath = "skl";
            // The firmware names stay null because the installer's IsKbl branch copies fixed files
            // and never reads them.
            cfg.SofFwName         = null;
            cfg.SofDstFwName      = null;
        }
        else
        {
            return null;
        }

        return cfg;
    }

    public string GetSpeaker()
    {
        using var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_PnPEntity");
        // The first device in WMI enumeration order that matches wins, and each device is compared
        // only by its first hardware ID, exactly and case-sensitively.
        foreach (ManagementObject dev in searcher.Get())
        {
            var present = dev.GetPropertyValue("Present");
            // Present arrives boxed; the pattern skips both null and false.
            if (present is not true) continue;

            var ids = dev.GetPropertyValue("HardwareID") as string[];
            if (ids == null || ids.Length == 0) continue;

            switch (ids[0])
            {
                case @"ACPI\VEN_MX98&DEV_357A": return "max98357";
                case @"ACPI\VEN_MX98&DEV_360A": return "max98360";
                case @"ACPI\VEN_10EC&DEV_1019": return "alc1019";
                // Two vendor prefixes for the same device ID give the same label.
                case @"ACPI\VEN_RTL&DEV_1019":  return "alc1019";
                case @"ACPI\VEN_10EC&DEV_1015": return "alc1015";
                case @"ACPI\VEN_RTL&DEV_1015":  return "alc1015";
                case @"ACPI\VEN_10EC&DEV_1011": return "alc1011";
            }
        }
        // When nothing matches, the installer's fallback folder becomes waves\<model>.unknown.
        return "unknown";
    }

    /// <summary>
    /// Only the two listed names change, for example yaviks becomes yavilla; any other model passes
    /// through unchanged.
    /// </summary>
    public string MapSmbios(string smbios) => smbios switch
    {
        "yaviks"    => "yavilla",  // yaviks/yavilla
        "crota360"  => "crota",    // crota/crota360
        _           => smbios
    };

    static string? GetSmbios()
    {
        using var searcher = new ManagementObjectSearcher(new SelectQuery("Select * from Win32_ComputerSystem"));
        using var e = searcher.Get().GetEnumerator();
        // An empty query result gives null, which Detect turns into a null config.
        if (!e.MoveNext()) return null;
        var obj = (ManagementObject)e.Current;
        obj.Get();
        // Lowercasing lets the lowercase sets match regardless of how firmware cases the model; a
        // non-string Model gives null.
        return (obj["Model"] as string)?.ToLower();
    }

    static bool IsSmbiosKBL(string s) => s is
        "eve" or "rammus" or "leona" or "shyvana" or "nocturne" or "atlas";

    static bool IsSmbiosVolteer(string s) => s is
        "chronicler" or "lillipup" or "lindar";

    static bool IsSmbiosBrya(string s) => s is
        "crota" or "crota360" or "primus" or "taeko" or "taniks" or "tarlo" or "vell";

    static bool IsSmbiosNissa(string smbios) => smbios is
        // Domika
        "domika" or "yaviks" or "domiso" or "yavijo" or "domilly" or "yavilly" or
        // Pujjo
        "pujjo1e" or "pujjoga" or "yavilla" or "pujjolo" or
        "pujjo" or "pujjocento" or "pujjoteen5" or "pujjoflex" or
        "pujjoniru" or "pujjoteen" or "pujjogatwin" or "pujjoquince" or
        "pujjoteenlo" or "pujjoteen15w";
}
