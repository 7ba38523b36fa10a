/*
 * Runs MaxxAudioInstaller's Install and Uninstall against a tree of random files written in a
 * temporary current directory. Each test lays out the waves and sof folders the Download job would
 * leave, installs with the mapping PlatformDetector gives for the board's SMBIOS name, and then
 * compares the installed copies byte for byte with their sources. The tests check board and alias
 * folders, the destination firmware name, a file that must not appear, and that uninstalling
 * removes everything, even when run twice.
 */
namespace SoFMaxxAudioInstall.Tests;

/// <summary>
/// The Install and Uninstall jobs, run from a temporary current directory: on Linux the installer's
/// Windows paths (C:\Windows\System32\DRIVERS\x.bin, waves\wavesdata.bin) are plain file names there.
/// </summary>
public sealed class InstallTests : IDisposable
{
    /// <summary>
    /// On Linux a backslash is not a separator, so Drivers plus a name is one flat file name in the
    /// current directory.
    /// </summary>
    private const string Drivers = @"C:\Windows\System32\DRIVERS\";
    /// <summary>
    /// The constructor changes the process-wide current directory, so the old one is kept for
    /// Dispose to restore.
    /// </summary>
    private readonly string _previous = Directory.GetCurrentDirectory();
    private readonly string _dir = Directory.CreateTempSubdirectory().FullName;
    private readonly MaxxAudioInstaller _installer = new();

    public InstallTests() => Directory.SetCurrentDirectory(_dir);

    public void Dispose()
    {
        // The current directory is restored before the temporary one is deleted, so later tests do
        // not run in a removed directory.
        Directory.SetCurrentDirectory(_previous);
        Directory.Delete(_dir, true);
    }

    [Fact]
    public void InstallsTheBoardFolderAndUninstallRemovesItTwice()
    {
        var cfg = new PlatformConfig { Smbios = "lindar", SofIntermediatePath = "lindar", SofFwName = "sof-tgl", SofDstFwName = "sof-tgl" };
        var speaker = Write(Path.Combine("waves", "lindar", "waves_params_speaker.bin"));
        var headphone = Write(Path.Combine("waves", "lindar", "waves_params_headphone.bin"));
        // A lindar.max98357 folder exists too, but the assertions expect lindar's own folder to be
        // used for the matching amplifier.
        Write(Path.Combine("waves", "lindar.max98357", "waves_params_speaker.bin"));
        var firmware = Write(Path.Combine("sof", "lindar", "sof-tgl.ri"));

        _installer.Install(cfg, "max98357", new PlatformDetector().MapSmbios(cfg.Smbios));

        Assert.Equal(speaker, File.ReadAllBytes(Drivers + "waves_params_lindar_speaker.bin"));
        Assert.Equal(headphone, File.ReadAllBytes(Drivers + "waves_params_lindar_headphone.bin"));
        // The firmware is installed as SofDstFwName followed by -waves.ri.
        Assert.Equal(firmware, File.ReadAllBytes(Drivers + "sof-tgl-waves.ri"));

        _installer.Uninstall(cfg);
        // A second Uninstall on files already gone must not throw.
        _installer.Uninstall(cfg);
        // With backslashes in the pattern, this search matches the flat Drivers-prefixed names in
        // the current directory.
        Assert.Empty(Directory.GetFiles(".", Drivers + "*"));
    }

    [Fact]
    public void InstallsAnAliasedBoardFromTheSpeakerFolderUnderItsOwnName()
    {
        // yaviks takes yavilla's data; Nissa's sof-adl-n is installed as sof-adl.
        var cfg = new PlatformConfig { Smbios = "yaviks", SofIntermediatePath = "pujjo", SofFwName = "sof-adl-n", SofDstFwName = "sof-adl" };
        // Only yavilla's amplifier folder exists, yet the file is installed under yaviks's own
        // name.
        var speaker = Write(Path.Combine("waves", "yavilla.max98360", "waves_params_speaker.bin"));
        var firmware = Write(Path.Combine("sof", "pujjo", "sof-adl-n.ri"));

        _installer.Install(cfg, "max98360", new PlatformDetector().MapSmbios(cfg.Smbios));

        Assert.Equal(speaker, File.ReadAllBytes(Drivers + "waves_params_yaviks_speaker.bin"));
        Assert.Equal(firmware, File.ReadAllBytes(Drivers + "sof-adl-waves.ri"));
        // The source holds no headphone file, so none may be installed.
        Assert.False(File.Exists(Drivers + "waves_params_yaviks_headphone.bin"));
    }

    [Fact]
    public void InstallsAndUninstallsTheKblFiles()
    {
        var cfg = new PlatformConfig { IsKbl = true, Smbios = "atlas", SofIntermediatePath = "skl" };
        var waves = Write(@"waves\wavesdata.bin");
        var lib = Write(@"sof\skl\dsp_lib_waves5_9_spt_release.bin");
        var mod = Write(@"sof\skl\dsp_lib_waves5_9_spt_release_B489C2DE-0F96-42E1-8A2D-C25B5091EE49.bin");

        // A KBL board is passed an unknown amplifier, and its files still install.
        _installer.Install(cfg, "unknown", new PlatformDetector().MapSmbios(cfg.Smbios));

        Assert.Equal(waves, File.ReadAllBytes(Drivers + "waves_params_speaker.bin"));
        Assert.Equal(lib, File.ReadAllBytes(Drivers + "dsp_lib_kbl_waves.bin"));
        Assert.Equal(mod, File.ReadAllBytes(Drivers + "dsp_mod_kbl_waves.bin"));

        _installer.Uninstall(cfg);
        Assert.Empty(Directory.GetFiles(".", Drivers + "*"));
    }

    private static byte[] Write(string path)
    {
        var data = Images.Random(100);
        // GetFullPath keeps the directory name from being empty for a flat name such as
        // waves\wavesdata.bin, where it resolves to the test directory itself.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        File.WriteAllBytes(path, data);
        return data;
    }
}
