/*
 * Pulls audio firmware files out of a Chrome OS recovery disk image and writes them into two
 * output folders. Extract checks its arguments, wipes and recreates both folders, opens the image
 * through DiscUtils and scans its logical volumes for an ext filesystem labelled ROOT-A. It then
 * takes one of two paths, chosen by the KBL flag given to the constructor. The KBL path copies
 * three fixed files. The other path copies one SOF .ri file, found from the intermediate path and
 * firmware name, and then mirrors the whole \opt\waves tree. A missing single file aborts with an
 * exception, while the tree copy skips entries it cannot read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using DiscUtils;
using DiscUtils.Ext;
using DiscUtils.Raw;
using DiscUtils.Setup;
using DiscUtils.Streams;

namespace SoFMaxxAudioInstall
{
    internal sealed class ChromeOsMaxxAudioExtractor
    {
        /// <summary>
        /// Image-side paths use backslashes and are resolved inside the ext filesystem, not on the
        /// host disk.
        /// </summary>
        private const string FsKblWavesData =
            @"\opt\google\waves\wavesdata.bin";

        private const string FsAvsSklDir =
            @"\lib\firmware\intel\avs\skl";

        private const string FsNonKblSofRoot =
            @"\lib\firmware\intel\sof";

        /// <summary>
        /// Chooses between ExtractKbl and ExtractNonKbl; the two string fields below are only read
        /// on the non-KBL path.
        /// </summary>
        private readonly bool _isKbl;
        private readonly string _sofIntermediatePath;
        private readonly string _sofFwName;

        public ChromeOsMaxxAudioExtractor(
            bool isKbl,
            string sofIntermediatePath,
            string sofFwName)
        {
            _isKbl = isKbl;
            _sofIntermediatePath = sofIntermediatePath;
            _sofFwName = sofFwName;

            // Only the non-KBL path builds image and output paths from the two strings, so only
            // that path rejects null, empty or whitespace values here, at construction rather than
            // midway through an extraction.
            if (!_isKbl)
            {
                if (string.IsNullOrWhiteSpace(_sofIntermediatePath))
                {
                    throw new ArgumentException(
                        "sofIntermediatePath is required for non-KBL extraction",
                        nameof(sofIntermediatePath));
                }

                if (string.IsNullOrWhiteSpace(_sofFwName))
                {
                    throw new ArgumentException(
                        "sofFwName is required for non-KBL extraction",
                        nameof(sofFwName));
                }
            }
        }

        public void Extract(
            string imagePath,
            string sofOut,
            string wavesOut)
        {
            if (string.IsNullOrWhiteSpace(imagePath))
            {
                throw new ArgumentException(
                    "imagePath is required",
                    nameof(imagePath));
            }

            if (string.IsNullOrWhiteSpace(sofOut))
            {
                throw new ArgumentException(
                    "sofOut is required",
                    nameof(sofOut));
            }

            if (string.IsNullOrWhiteSpace(wavesOut))
            {
                throw new ArgumentException(
                    "wavesOut is required",
                    nameof(wavesOut));
            }

            // Output folders are cleared before the image is even opened, so a failed open still
            // leaves both folders empty rather than holding files from an earlier run.
            PrepareOutputDirs(sofOut, wavesOut);
            // Registers the DiscUtils assemblies that provide raw disk and ext support; this has
            // to happen before Disk and VolumeManager are used so they can recognise the image's
            // partitions and filesystem.
            SetupHelper.RegisterAssembly(typeof(Disk).Assembly);
            SetupHelper.RegisterAssembly(typeof(ExtFileSystem).Assembly);

            using (var disk = new Disk(imagePath, FileAccess.Read))
            {
                // The helper hands ownership of the filesystem to this using block, which disposes
                // it after either branch finishes or throws.
                using (var fs = TryOpenChromeOsRootFs(disk))
                {
                    if (fs == null)
                    {
                        throw new InvalidOperationException(
                            "Could not locate a mountable ChromeOS ROOT ext4 filesystem in the image.");
                    }

                    if (_isKbl)
                    {
                        ExtractKbl(fs, sofOut, wavesOut);
                    }
                    else
                    {
                        ExtractNonKbl(fs, sofOut, wavesOut);
                    }
                }
            }
        }

        /// <summary>
        /// Tries each logical volume and returns the first readable ext filesystem
        /// labelled ROOT-A (Chrome OS root partition).
        /// </summary>
        private ExtFileSystem TryOpenChromeOsRootFs(Disk disk)
        {
            // Volumes are tried in the order VolumeManager reports them, and the first one that
            // parses as ext and carries the ROOT-A label wins.
            var volMgr = new VolumeManager(disk);
            var vols = volMgr.GetLogicalVolumes();

            foreach (var vol in vols)
            {
                Stream volStream = null;
                ExtFileSystem fs = null;

                try
                {
                    volStream = vol.Open();
                    // Partitions that are not ext make this constructor throw; the catch below
                    // disposes whatever was opened and moves on to the next volume.
                    fs = new ExtFileSystem(volStream);

                    // Only interested in the Chrome OS root partition.
                    if (!string.Equals(
                            fs.VolumeLabel,
                            "ROOT-A",
                            StringComparison.OrdinalIgnoreCase))
                    {
                        // A readable ext volume with a different label is closed straight away so
                        // that only the returned volume stays open.
                        fs.Dispose();
                        volStream.Dispose();
                        continue;
                    }

                    return fs; // caller owns disposal
                }
                catch
                {
                    if (fs != null)
                    {
                        fs.Dispose();
                    }

                    if (volStream != null)
                    {
                        volStream.Dispose();
                    }
                }
            }

            // Reached when no volume matched, including an image with no volumes at all; Extract
            // turns the null into an InvalidOperationException.
            return null;
        }

        private void ExtractKbl(
            ExtFileSystem fs,
            string sofOut,
            string wavesOut)
        {
            // wavesdata.bin goes straight into wavesOut, and the two DSP libraries go into a skl
            // subfolder of sofOut; MainWindow's recheckStatus looks for exactly these three output
            // paths.
            CopyExactFile(
                fs,
                FsKblWavesData,
                Path.Combine(wavesOut, "wavesdata.bin"));
            var outDir = Path.Combine(sofOut, "skl");
            Directory.CreateDirectory(outDir);

            CopyExactFile(
                fs,
                Path.Combine(
                    FsAvsSklDir,
                    "dsp_lib_waves5_9_spt_release.bin"),
                Path.Combine(
                    outDir,
                    "dsp_lib_waves5_9_spt_release.bin"));

            CopyExactFile(
                fs,
                Path.Combine(
                    FsAvsSklDir,
                    "dsp_lib_waves5_9_spt_release_B489C2DE-0F96-42E1-8A2D-C25B5091EE49.bin"),
                Path.Combine(
                    outDir,
                    "dsp_lib_waves5_9_spt_release_B489C2DE-0F96-42E1-8A2D-C25B5091EE49.bin"));
        }

        private void ExtractNonKbl(
            ExtFileSystem fs,
            string sofOut,
            string wavesOut)
        {
            // With intermediate path "a\b" and firmware name "fw" this reads
            // \lib\firmware\intel\sof\a\b\fw.ri and writes sofOut\a\b\fw.ri, keeping the same
            // relative layout on both sides.
            var fsSofPath = Path.Combine(
                FsNonKblSofRoot,
                _sofIntermediatePath,
                _sofFwName + ".ri");

            var outDir = Path.Combine(
                sofOut,
                _sofIntermediatePath);

            Directory.CreateDirectory(outDir);

            CopyExactFile(
                fs,
                fsSofPath,
                Path.Combine(outDir, _sofFwName + ".ri"));

            // The tree copy deletes and recreates wavesOut itself, so anything already placed
            // there is discarded.
            CopyDirectoryTreeSafe(
                fs,
                @"\opt\waves",
                wavesOut);
        }

        private static void PrepareOutputDirs(
            string sofOut,
            string wavesOut)
        {
            // Recursive delete removes files left over from a previous run or another platform, so
            // later presence checks see only this run's output.
            if (Directory.Exists(sofOut))
            {
                Directory.Delete(sofOut, recursive: true);
            }

            if (Directory.Exists(wavesOut))
            {
                Directory.Delete(wavesOut, recursive: true);
            }

            Directory.CreateDirectory(sofOut);
            Directory.CreateDirectory(wavesOut);
        }

        private static void CopyExactFile(
            ExtFileSystem fs,
            string fsPath,
            string outPath)
        {
            // A missing file throws FileNotFoundException with the image path, which stops the
            // whole extraction.
            if (!fs.FileExists(fsPath))
            {
                throw new FileNotFoundException(
                    "File not found in ChromeOS image: " + fsPath);
            }

            // Creates the parent folder in case the caller has not; File.Create then overwrites
            // any existing file at outPath.
            Directory.CreateDirectory(
                Path.GetDirectoryName(outPath)!);

            using (var s = fs.OpenFile(
                       fsPath,
                       FileMode.Open))
            using (var f = File.Create(outPath))
            {
                s.CopyTo(f);
            }
        }

        /// <summary>
        /// Normalises a path to backslash form with no leading separator, for example "/opt/waves"
        /// or "\opt\waves" both become "opt\waves"; null or empty gives "".
        /// </summary>
        private static string ToFsPath(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return "";
            }

            path = path.Replace('/', '\\');
            path = path.TrimStart('\\');
            return path;
        }

        private static void CopyDirectoryTreeSafe(
            ExtFileSystem fs,
            string srcDir,
            string dstDir)
        {
            // The source is normalised once here, and every popped or child path is normalised the
            // same way, so the prefix test and the visited set compare like with like.
            var src = ToFsPath(srcDir);

            if (!fs.DirectoryExists(src))
            {
                throw new DirectoryNotFoundException(
                    "Directory not found in ChromeOS image: " + srcDir);
            }

            if (Directory.Exists(dstDir))
            {
                Directory.Delete(dstDir, recursive: true);
            }

            Directory.CreateDirectory(dstDir);

            // Case-insensitive set of directories already processed; a directory reached twice is
            // copied only once.
            var visited = new HashSet<string>(
                StringComparer.OrdinalIgnoreCase);

            // Depth-first walk with an explicit stack instead of recursion; it starts from the
            // source root and pushes each subdirectory it finds.
            var stack = new Stack<string>();
            stack.Push(src);

            while (stack.Count > 0)
            {
                var current = ToFsPath(stack.Pop());

                if (!visited.Add(current))
                {
                    continue;
                }

                // Maps an image directory to its place under dstDir, for example src "opt\waves"
                // and current "opt\waves\x\y" give rel "x\y"; when current does not start with
                // src, the whole path is used as rel.
                string rel =
                    current.StartsWith(
                        src,
                        StringComparison.OrdinalIgnoreCase)
                        ? current.Substring(src.Length)
                            .TrimStart('\\')
                        : current;

                var localDir =
                    string.IsNullOrEmpty(rel)
                        ? dstDir
                        : Path.Combine(dstDir, rel);

                // The local folder is created before the directory is read, so a directory whose
                // listing fails below still appears as an empty folder.
                Directory.CreateDirectory(localDir);

                DiscDirectoryInfo dirInfo;

                try
                {
                    dirInfo =
                        fs.GetDirectoryInfo(current);
                }
                catch
                {
                    continue;
                }

                DiscFileSystemInfo[] fsInfos;

                try
                {
                    fsInfos =
                        dirInfo.GetFileSystemInfos();
                }
                catch
                {
                    continue;
                }

                foreach (var fsInfo in fsInfos)
                {
                    var name = fsInfo.Name;

                    // Some listings return the dot entries; skipping them keeps the walk from
                    // pushing the current or parent directory again.
                    if (name == "." || name == "..")
                    {
                        continue;
                    }

                    var childPath = ToFsPath(fsInfo.FullName);
                    bool isDir = false;

                    try
                    {
                        // Directory status is taken from the attributes first, with a
                        // DirectoryExists lookup as a fallback when the attributes cannot be read
                        // or do not show the directory flag.
                        isDir =
                            (fsInfo.Attributes &
                             FileAttributes.Directory)
                            != 0;
                    }
                    catch
                    {
                    }

                    if (!isDir)
                    {
                        try
                        {
                            isDir =
                                fs.DirectoryExists(childPath);
                        }
                        catch
                        {
                        }
                    }

                    if (isDir)
                    {
                        stack.Push(childPath);
                        continue;
                    }

                    try
                    {
                        // Entries that are neither a directory nor a regular file in the image are
                        // passed over without being copied.
                        if (!fs.FileExists(childPath))
                        {
                            continue;
                        }

                        // Each file is written under its bare name into the folder for its
                        // directory; any failure while opening or copying is swallowed, and the
                        // walk continues with the next entry.
                        using (var s =
                                   fs.OpenFile(
                                       childPath,
                                       FileMode.Open))
                        using (var f =
                                   File.Create(
                                       Path.Combine(
                                           localDir,
                                           name)))
                        {
                            s.CopyTo(f);
                        }
                    }
                    catch
                    {
                    }
                }
            }
        }
    }
}
