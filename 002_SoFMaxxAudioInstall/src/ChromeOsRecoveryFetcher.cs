/*
 * Downloads a Chrome OS recovery zip over HTTP and unpacks its single image file, reporting
 * percentage progress through two events along the way. EnsureZipDownloaded is a blocking wrapper
 * around an async streaming download into a file. ExtractSingleEntryZipToBin then checks that the
 * zip holds exactly one entry with the expected name and copies it out. Both methods raise their
 * event only when the whole-number percentage changes, and each finishes by raising 100.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace SoFMaxxAudioInstall
{
    internal sealed class ChromeOsRecoveryFetcher
    {
        /// <summary>
        /// One client shared by all instances and calls, so connections are pooled and reused;
        /// PooledConnectionLifetime makes pooled connections get replaced after ten minutes.
        /// </summary>
        private static readonly HttpClient _http = CreateHttpClient();

        /// <summary>
        /// Both events pass a whole-number percentage from 0 to 100 and are raised on the thread
        /// doing the work, not on a UI thread.
        /// </summary>
        public event Action<int> DownloadProgress;
        public event Action<int> ExtractProgress;

        private static HttpClient CreateHttpClient()
        {
            var handler =
                new SocketsHttpHandler
                {
                    UseProxy = false,
                    Proxy = null,
                    AutomaticDecompression =
                        DecompressionMethods.None,
                    ConnectTimeout =
                        TimeSpan.FromSeconds(30),
                    PooledConnectionLifetime =
                        TimeSpan.FromMinutes(10)
                };

            // HttpClient's default 100-second timeout would cut off a long recovery-image
            // download, so the overall timeout is disabled, and only ConnectTimeout limits how
            // long connection setup may take.
            return
                new HttpClient(handler)
                {
                    Timeout =
                        Timeout.InfiniteTimeSpan
                };
        }

        public string EnsureZipDownloaded(
            string url,
            string zipOutPath)
        {
            // Blocks the caller until the download finishes and rethrows its exceptions directly;
            // it is meant to run off the UI thread.
            return EnsureZipDownloadedAsync(
                       url,
                       zipOutPath,
                       CancellationToken.None)
                .GetAwaiter()
                .GetResult();
        }

        private async Task<string> EnsureZipDownloadedAsync(
            string url,
            string zipOutPath,
            CancellationToken ct)
        {
            // Path.GetDirectoryName gives null for a bare root path, and CreateDirectory throws on
            // null, so zipOutPath needs a parent folder.
            Directory.CreateDirectory(
                Path.GetDirectoryName(zipOutPath));

            using var req =
                new HttpRequestMessage(
                    HttpMethod.Get,
                    url);

            // ResponseHeadersRead returns as soon as the headers arrive, so the body is streamed
            // to disk instead of being buffered whole in memory.
            using var resp =
                await _http.SendAsync(
                    req,
                    HttpCompletionOption
                        .ResponseHeadersRead,
                    ct)
                .ConfigureAwait(false);

            // Any non-success status throws before the output file is created.
            resp.EnsureSuccessStatusCode();

            // A missing Content-Length becomes -1, which turns off intermediate progress so only
            // the final 100 is reported.
            long total =
                resp.Content.Headers
                    .ContentLength ??
                -1;

            await using var inStream =
                await resp.Content
                    .ReadAsStreamAsync(ct)
                    .ConfigureAwait(false);

            // FileMode.Create truncates any partial file left by an earlier attempt.
            await using var outStream =
                new FileStream(
                    zipOutPath,
                    FileMode.Create,
                    FileAccess.Write,
                    FileShare.None,
                    8 * 1024 * 1024,
                    FileOptions
                        .SequentialScan);

            var buf =
                new byte[8 * 1024 * 1024];

            long done = 0;
            int lastPct = -1;
            long lastTick =
                Environment.TickCount64;

            while (true)
            {
                int read =
                    await inStream.ReadAsync(
                        buf,
                        ct)
                    .ConfigureAwait(false);

                if (read <= 0)
                {
                    break;
                }

                await outStream.WriteAsync(
                    buf.AsMemory(0, read),
                    ct)
                    .ConfigureAwait(false);

                done += read;

                if (total > 0)
                {
                    // Integer percentage, for example 250 bytes done of 1000 gives 25; done * 100
                    // is computed in long, so multi-gigabyte sizes do not overflow.
                    int pct =
                        (int)((done * 100) /
                              total);

                    long now =
                        Environment.TickCount64;

                    // A changed percentage is reported at most about every 100 ms, but 100 is
                    // always let through so the last step is never dropped by the throttle.
                    if (pct != lastPct &&
                        (now - lastTick >= 100 ||
                         pct == 100))
                    {
                        lastPct = pct;
                        lastTick = now;

                        // Exceptions thrown by a subscriber are swallowed so that a UI handler
                        // cannot abort the download.
                        try
                        {
                            DownloadProgress?.Invoke(
                                pct);
                        }
                        catch
                        {
                        }
                    }
                }
            }

            try
            {
                // Raised again unconditionally so listeners reach 100 even when the length was
                // unknown or 100 was already sent.
                DownloadProgress?.Invoke(100);
            }
            catch
            {
            }

            return zipOutPath;
        }

        public string ExtractSingleEntryZipToBin(
            string zipPath,
            string expectedBinName,
            string binOutPath)
        {
            using var zipFs =
                new FileStream(
                    zipPath,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.Read);

            using var archive =
                new ZipArchive(
                    zipFs,
                    ZipArchiveMode.Read,
                    leaveOpen: false);

            // Zero or several entries are rejected before anything is written.
            if (archive.Entries.Count != 1)
            {
                throw new InvalidDataException(
                    "Expected exactly one entry in the zip, got: " +
                    archive.Entries.Count);
            }

            var entry =
                archive.Entries[0];

            // Only the file-name part of the entry is compared, case-insensitively, so
            // "images/x.bin" matches an expected name "x.bin".
            var entryName =
                Path.GetFileName(
                    entry.FullName.Replace(
                        '/',
                        '\\'));

            if (!string.Equals(
                    entryName,
                    expectedBinName,
                    StringComparison
                        .OrdinalIgnoreCase))
            {
                throw new InvalidDataException(
                    "Zip does not contain expected ChromeOS bin.");
            }

            Directory.CreateDirectory(
                Path.GetDirectoryName(binOutPath));

            var buf =
                new byte[1024 * 1024];

            // entry.Length is the uncompressed size, which makes the percentage track bytes
            // written; when it is 0, pct stays at 0 until the final call.
            long total = entry.Length;
            long done = 0;

            int lastPct = -1;

            using (var inStream = entry.Open())
            using (var outFs =
                       new FileStream(
                           binOutPath,
                           FileMode.Create,
                           FileAccess.Write,
                           FileShare.None))
            {
                while (true)
                {
                    int read =
                        inStream.Read(
                            buf,
                            0,
                            buf.Length);

                    if (read <= 0)
                    {
                        break;
                    }

                    outFs.Write(
                        buf,
                        0,
                        read);

                    done += read;

                    int pct =
                        total > 0
                            ? (int)((done * 100) /
                                    total)
                            : 0;

                    // Unlike the download, extraction progress has no time throttle and no
                    // try/catch, so an exception from a handler propagates and ends the
                    // extraction.
                    if (pct != lastPct)
                    {
                        lastPct = pct;
                        ExtractProgress?.Invoke(pct);
                    }
                }
            }

            ExtractProgress?.Invoke(100);

            return binOutPath;
        }
    }
}
