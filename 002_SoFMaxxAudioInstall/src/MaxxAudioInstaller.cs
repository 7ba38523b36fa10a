/*
 * Copies speaker and headphone tuning files and DSP firmware from folders under the current
 * directory into the Windows drivers folder, overwriting older copies, and deletes those same
 * targets again. Both methods branch on cfg.IsKbl. That branch uses fixed file names. Other
 * platforms build target names from cfg.Smbios and cfg.SofDstFwName, so Uninstall needs a config
 * built the same way as the one Install used.
 */
namespace SoFMaxxAudioInstall;

internal sealed class MaxxAudioInstaller
{
    /// <summary>
    /// Resolves against the process's current directory at call time, so every source lookup misses
    /// when the program runs from another folder.
    /// </summary>
    private static string Cwd(string relative) =>
        Path.Combine(Directory.GetCurrentDirectory(), relative);

    public void Install(PlatformConfig cfg, string speaker, string mappedSmbios)
    {
        if (cfg.IsKbl)
        {
            File.Copy(Cwd(@"waves\wavesdata.bin"),
                      @"C:\Windows\System32\DRIVERS\waves_params_speaker.bin", true);
            File.Copy(Cwd(@"sof\skl\dsp_lib_waves5_9_spt_release.bin"),
                      @"C:\Windows\System32\DRIVERS\dsp_lib_kbl_waves.bin", true);
            File.Copy(Cwd(@"sof\skl\dsp_lib_waves5_9_spt_release_B489C2DE-0F96-42E1-8A2D-C25B5091EE49.bin"),
                      @"C:\Windows\System32\DRIVERS\dsp_mod_kbl_waves.bin", true);
            return;
        }

        // The waves\<mappedSmbios> folder wins; otherwise waves\<mappedSmbios>.<speaker> is used
        // without a check. For example, yavilla with alc1019 falls back to waves\yavilla.alc1019,
        // and a missing folder surfaces as File.Copy throwing.
        var wavesRoot = Cwd(Path.Combine("waves", mappedSmbios));
        var wavesSpk  = Cwd(Path.Combine("waves", mappedSmbios + "." + speaker));
        var src       = Directory.Exists(wavesRoot) ? wavesRoot : wavesSpk;

        // The target name uses the unmapped model, so yaviks still writes
        // waves_params_yaviks_speaker.bin.
        File.Copy(Path.Combine(src, "waves_params_speaker.bin"),
                  $@"C:\Windows\System32\DRIVERS\waves_params_{cfg.Smbios}_speaker.bin", true);

        var hp = Path.Combine(src, "waves_params_headphone.bin");
        if (File.Exists(hp))
            File.Copy(hp, $@"C:\Windows\System32\DRIVERS\waves_params_{cfg.Smbios}_headphone.bin", true);

        // The firmware is renamed on copy: for Nissa models, sof-adl-n.ri is installed as
        // sof-adl-waves.ri.
        File.Copy(Cwd(Path.Combine("sof", cfg.SofIntermediatePath, cfg.SofFwName + ".ri")),
                  $@"C:\Windows\System32\DRIVERS\{cfg.SofDstFwName}-waves.ri", true);
    }

    public void Uninstall(PlatformConfig cfg)
    {
        if (cfg.IsKbl)
        {
            Delete(@"C:\Windows\System32\DRIVERS\waves_params_speaker.bin");
            Delete(@"C:\Windows\System32\DRIVERS\dsp_lib_kbl_waves.bin");
            Delete(@"C:\Windows\System32\DRIVERS\dsp_mod_kbl_waves.bin");
            return;
        }

        // The headphone file is deleted unconditionally because Delete ignores absent files.
        Delete($@"C:\Windows\System32\DRIVERS\waves_params_{cfg.Smbios}_speaker.bin");
        Delete($@"C:\Windows\System32\DRIVERS\waves_params_{cfg.Smbios}_headphone.bin");
        Delete($@"C:\Windows\System32\DRIVERS\{cfg.SofDstFwName}-waves.ri");
    }

    private static void Delete(string path)
    {
        if (File.Exists(path)) File.Delete(path);
    }
}
