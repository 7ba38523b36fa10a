using System.Diagnostics;
using DiscUtils;
using DiscUtils.Partitions;
using DiscUtils.Streams;

namespace SoFMaxxAudioInstall.Tests;

/// <summary>Disk images made at test time, as a ChromeOS recovery image holds them.</summary>
internal static class Images
{
    /// <summary>An ext file system of the given type and block size holding the files, made by mke2fs -d.</summary>
    public static byte[] Ext(string type, int blockSize, string label, Dictionary<string, byte[]> files)
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        foreach (var (path, data) in files)
        {
            var full = Path.Combine(root, path);
            Directory.CreateDirectory(Path.GetDirectoryName(full)!);
            File.WriteAllBytes(full, data);
        }

        var image = Path.GetTempFileName();
        using var mke2fs = Process.Start(new ProcessStartInfo("mke2fs",
            ["-q", "-F", "-t", type, "-b", blockSize.ToString(), "-L", label, "-d", root, image, "4M"])
            { RedirectStandardError = true })!;
        var error = mke2fs.StandardError.ReadToEnd();
        mke2fs.WaitForExit();
        Assert.True(mke2fs.ExitCode == 0, error);
        var bytes = File.ReadAllBytes(image);
        Directory.Delete(root, true);
        File.Delete(image);
        return bytes;
    }

    /// <summary>Writes a GPT disk whose partitions hold the given file systems in order.</summary>
    public static void Gpt(string path, params byte[][] partitions)
    {
        using var file = File.Create(path);
        using var disk = DiscUtils.Raw.Disk.Initialize(file, Ownership.None, partitions.Sum(p => p.Length) + (2 << 20));
        var table = GuidPartitionTable.Initialize(disk);
        foreach (var partition in partitions)
        {
            using var stream = table[table.Create(partition.Length, WellKnownPartitionType.Linux, false)].Open();
            stream.Write(partition);
        }
    }

    public static byte[] Random(int length)
    {
        var data = new byte[length];
        System.Random.Shared.NextBytes(data);
        return data;
    }
}
