/*
 * Tests the Download job and its refusals on disk images built at test time by Images. The first
 * test packs a GPT recovery image into a zip and deletes the bare image. It then serves the zip
 * once from a local HTTP server and runs ChromeOsRecoveryFetcher's download and unzip, then
 * ChromeOsMaxxAudioExtractor, so the extracted files can only have come through the download. The
 * second test reads KBL files out of a block-mapped ext2 partition, and the third expects the
 * exceptions for an image without ROOT-A and for a zip without the single expected entry.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;

namespace SoFMaxxAudioInstall.Tests;

/// <summary>The Download job: recovery zip over HTTP, its single image, and the firmware out of ROOT-A.</summary>
public sealed class DownloadTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own temporary directory,
    /// which Dispose removes with everything in it.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory().FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void DownloadsUnpacksAndExtractsTheBoardsFirmware()
    {
        var firmware = Images.Random(70_000);
        var speaker = Images.Random(3_000);
        // STATE holds a copy of the speaker file and comes first on the disk, so the test only
        // passes if the extractor picks the partition labelled ROOT-A rather than the first one or
        // any one holding the file.
        var state = Images.Ext("ext4", 4096, "STATE", new() { ["opt/waves/lindar/waves_params_speaker.bin"] = speaker });
        var root = Images.Ext("ext4", 4096, "ROOT-A", new()
        {
            ["lib/firmware/intel/sof/lindar/sof-tgl.ri"] = firmware,
            ["opt/waves/lindar/waves_params_speaker.bin"] = speaker,
        });
        var cfg = new PlatformConfig
        {
            CrosPath = "chromeos_16433.65.0_volteer_recovery_stable-channel_VolteerMPKeys-v13.bin",
            SofIntermediatePath = "lindar", SofFwName = "sof-tgl",
        };
        var served = Path.Combine(_dir, "served.zip");
        // The image is built under the name the fetcher will unzip to, so the zip entry carries
        // exactly cfg.CrosPath.
        Images.Gpt(Path.Combine(_dir, cfg.CrosPath), state, root);
        using (var zip = ZipFile.Open(served, ZipArchiveMode.Create))
        {
            zip.CreateEntryFromFile(Path.Combine(_dir, cfg.CrosPath), cfg.CrosPath);
        }

        // Removing the bare image means a recoveryBin found later must have been written by the
        // unzip step, not left over from setup.
        File.Delete(Path.Combine(_dir, cfg.CrosPath));
        // Serve answers a single request, so the fetcher must fetch the zip once.
        cfg.CrosURL = Serve(served);

        // As MainWindow's Download button joins them.
        var fetcher = new ChromeOsRecoveryFetcher();
        // Every progress value the fetcher raises is recorded, so the last ones can be checked
        // after the run.
        var download = new List<int>();
        var extract = new List<int>();
        fetcher.DownloadProgress += download.Add;
        fetcher.ExtractProgress += extract.Add;
        // Both paths sit under a work folder that does not exist yet.
        var recoveryZip = Path.Combine(_dir, "work", cfg.CrosPath + ".zip");
        var recoveryBin = Path.Combine(_dir, "work", cfg.CrosPath);
        fetcher.EnsureZipDownloaded(cfg.CrosURL, recoveryZip);
        fetcher.ExtractSingleEntryZipToBin(recoveryZip, cfg.CrosPath, recoveryBin);
        new ChromeOsMaxxAudioExtractor(cfg.IsKbl, cfg.SofIntermediatePath, cfg.SofFwName)
            .Extract(recoveryBin, Path.Combine(_dir, "sof"), Path.Combine(_dir, "waves"));

        // The downloaded zip must match the served one byte for byte.
        Assert.Equal(File.ReadAllBytes(served), File.ReadAllBytes(recoveryZip));
        // The firmware lands under sof, in the SofIntermediatePath folder, named SofFwName with
        // the .ri extension.
        Assert.Equal(firmware, File.ReadAllBytes(Path.Combine(_dir, "sof", "lindar", "sof-tgl.ri")));
        Assert.Equal(speaker, File.ReadAllBytes(Path.Combine(_dir, "waves", "lindar", "waves_params_speaker.bin")));
        // Both progress streams must end by reporting 100.
        Assert.Equal(100, download.Last());
        Assert.Equal(100, extract.Last());
    }

    [Fact]
    public void ExtractsTheKblFilesFromBlockMappedExt2()
    {
        // With 1 KiB blocks, 300 KB reaches past the single indirect block into the double one.
        var waves = Images.Random(5_000);
        // Twelve direct 1 KiB blocks plus 256 single-indirect ones hold 274,432 bytes, so the last
        // 25,568 bytes of this file need the double-indirect map.
        var lib = Images.Random(300_000);
        var mod = Images.Random(20_000);
        const string skl = "lib/firmware/intel/avs/skl/";
        var image = Path.Combine(_dir, "kbl.bin");
        // A lone ROOT-A partition of ext2 has no extent trees, so every read goes through the
        // block map.
        Images.Gpt(image, Images.Ext("ext2", 1024, "ROOT-A", new()
        {
            ["opt/google/waves/wavesdata.bin"] = waves,
            [skl + "dsp_lib_waves5_9_spt_release.bin"] = lib,
            [skl + "dsp_lib_waves5_9_spt_release_B489C2DE-0F96-42E1-8A2D-C25B5091EE49.bin"] = mod,
        }));

        // The KBL extractor gets no firmware name. Its waves file lands directly under waves, and
        // both DSP files land under sof in the skl folder.
        new ChromeOsMaxxAudioExtractor(true, "skl", null).Extract(image, Path.Combine(_dir, "sof"), Path.Combine(_dir, "waves"));

        Assert.Equal(waves, File.ReadAllBytes(Path.Combine(_dir, "waves", "wavesdata.bin")));
        Assert.Equal(lib, File.ReadAllBytes(Path.Combine(_dir, "sof", "skl", "dsp_lib_waves5_9_spt_release.bin")));
        Assert.Equal(mod, File.ReadAllBytes(Path.Combine(_dir, "sof", "skl",
            "dsp_lib_waves5_9_spt_release_B489C2DE-0F96-42E1-8A2D-C25B5091EE49.bin")));
    }

    [Fact]
    public void RefusesAnImageWithoutRootAAndAZipWithoutTheSingleExpectedEntry()
    {
        // A bare ext4 file system labelled STATE, with no partition table and no ROOT-A.
        var image = Path.Combine(_dir, "state.bin");
        File.WriteAllBytes(image, Images.Ext("ext4", 4096, "STATE", new() { ["opt/waves/x.bin"] = [1] }));
        Assert.Throws<InvalidOperationException>(() =>
            new ChromeOsMaxxAudioExtractor(false, "lindar", "sof-tgl").Extract(image, Path.Combine(_dir, "sof"), Path.Combine(_dir, "waves")));

        var fetcher = new ChromeOsRecoveryFetcher();
        // A zip with two entries is refused even though one of them has the expected name.
        Assert.Throws<InvalidDataException>(() =>
            fetcher.ExtractSingleEntryZipToBin(Zip("two.zip", "a.bin", "b.bin"), "a.bin", Path.Combine(_dir, "a.bin")));
        // A zip whose single entry has another name is refused as well.
        Assert.Throws<InvalidDataException>(() =>
            fetcher.ExtractSingleEntryZipToBin(Zip("other.zip", "other.bin"), "a.bin", Path.Combine(_dir, "a.bin")));
    }

    /// <summary>
    /// Builds a zip in the test directory whose entries each hold one byte, and returns its path.
    /// </summary>
    private string Zip(string name, params string[] entries)
    {
        var path = Path.Combine(_dir, name);
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var entry in entries)
        {
            using var stream = zip.CreateEntry(entry).Open();
            stream.WriteByte(1);
        }

        return path;
    }

    /// <summary>Serves the file once over HTTP on 127.0.0.1 and returns its URL.</summary>
    private static string Serve(string file)
    {
        // Binding a TCP listener to port 0 makes the system pick a free port, which is read back
        // and released so HttpListener can take it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var listener = new HttpListener();
        // A prefix ending in the root path matches any request path, so the file name in the
        // returned URL is never checked.
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        // The listener answers one request with the whole file and its Content-Length, then stops.
        // The task is not awaited, so the caller downloads while it runs.
        _ = Task.Run(async () =>
        {
            var context = await listener.GetContextAsync();
            var data = await File.ReadAllBytesAsync(file);
            context.Response.ContentLength64 = data.Length;
            await context.Response.OutputStream.WriteAsync(data);
            context.Response.Close();
            listener.Stop();
        });
        return $"http://127.0.0.1:{port}/recovery.bin.zip";
    }
}
