/*
 * WPF window that detects the platform, fetches and unpacks the matching Chrome OS recovery image,
 * extracts MaxxAudio firmware from it and installs or uninstalls that firmware. recheckStatus is
 * the single place that reads the filesystem and decides which of three states to show (download,
 * install or installed) and which buttons are enabled. The download button runs fetch, unzip and
 * extraction on a BackgroundWorker, and each step is skipped when its output is already present.
 * Progress from the fetcher and status changes from the worker are marshalled back to the UI
 * thread through the Dispatcher. Every button handler ends in recheckStatus so the UI reflects the
 * new state on disk.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;

namespace SoFMaxxAudioInstall
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The detector supplies the platform config, speaker and mapped SMBIOS value; the
        /// installer does the install and uninstall.
        /// </summary>
        private readonly PlatformDetector _detector =
            new PlatformDetector();

        private readonly ChromeOsRecoveryFetcher _fetcher =
            new ChromeOsRecoveryFetcher();

        private readonly MaxxAudioInstaller _installer =
            new MaxxAudioInstaller();

        /// <summary>
        /// Set by each recheckStatus call; null means the device is unsupported, and every button
        /// handler returns early in that case.
        /// </summary>
        private PlatformConfig _cfg;

        private readonly Storyboard
            _progressBarFadeInStoryboard;

        /// <summary>
        /// A new worker is created on every download click and replaces the previous reference.
        /// </summary>
        private BackgroundWorker downloadWork;

        public MainWindow()
        {
            InitializeComponent();

            // The cast throws during construction if the grid has no resource under this key or it
            // is not a Storyboard.
            _progressBarFadeInStoryboard =
                (Storyboard)mainGrid.Resources
                    ["ProgressBarFadeInStoryboard"];

            // The fetcher raises these events from the worker thread, so the controls are updated
            // through BeginInvoke rather than touched directly.
            _fetcher.DownloadProgress +=
                p =>
                {
                    Dispatcher.BeginInvoke(
                        new Action(() =>
                        {
                            progressBar.Value =
                                p;

                            statusLabel.Content =
                                "Downloading Chrome OS... " +
                                p +
                                "%";
                        }));
                };

            _fetcher.ExtractProgress +=
                p =>
                {
                    Dispatcher.BeginInvoke(
                        new Action(() =>
                        {
                            progressBar.Value =
                                p;

                            statusLabel.Content =
                                "Extracting Chrome OS... " +
                                p +
                                "%";
                        }));
                };

            // Runs once at startup so the window opens in the right state before any click.
            recheckStatus();
        }

        // ================================================================
        // Helpers
        // ================================================================

        private ImageSource okImg()
        {
            return new BitmapImage(
                new Uri(
                    "checkmark.png",
                    UriKind.Relative));
        }

        private ImageSource errImg()
        {
            return new BitmapImage(
                new Uri(
                    "error.png",
                    UriKind.Relative));
        }

        /// <summary>
        /// Resolves against the process's current working directory, which is where the zip, image,
        /// sof and waves folders are all read and written.
        /// </summary>
        private static string cwd(string relative)
        {
            return Path.Combine(
                Directory.GetCurrentDirectory(),
                relative);
        }

        private static bool exists(string path)
        {
            return File.Exists(path);
        }

        /// <summary>
        /// Safe to call from the worker thread because it dispatches; it resets the bar to 0 so
        /// each new phase starts its progress from empty.
        /// </summary>
        private void setStatus(string text)
        {
            Dispatcher.BeginInvoke(
                new Action(() =>
                {
                    statusLabel.Content =
                        text;

                    progressBar.Value =
                        0;
                }));
        }

        // ================================================================
        // UI state
        // ================================================================

        private void setAllButtonsEnabled(bool enabled)
        {
            // Enables or disables only; visibility is handled separately by the Show methods
            // below.
            downloadButton.IsEnabled = enabled;
            installMaxxAudio.IsEnabled = enabled;
            uninstallMaxxAudio.IsEnabled = enabled;
        }

        /// <summary>
        /// Each of the three Show methods leaves exactly one action button visible and keeps the
        /// progress bar hidden.
        /// </summary>
        private void ShowDownloadUI()
        {
            downloadButton.Visibility =
                Visibility.Visible;

            progressBar.Visibility =
                Visibility.Hidden;

            installMaxxAudio.Visibility =
                Visibility.Hidden;

            uninstallMaxxAudio.Visibility =
                Visibility.Hidden;
        }

        private void ShowInstallUI()
        {
            downloadButton.Visibility =
                Visibility.Hidden;

            progressBar.Visibility =
                Visibility.Hidden;

            installMaxxAudio.Visibility =
                Visibility.Visible;

            uninstallMaxxAudio.Visibility =
                Visibility.Hidden;
        }

        private void ShowInstalledUI()
        {
            downloadButton.Visibility =
                Visibility.Hidden;

            progressBar.Visibility =
                Visibility.Hidden;

            installMaxxAudio.Visibility =
                Visibility.Hidden;

            uninstallMaxxAudio.Visibility =
                Visibility.Visible;
        }

        private void recheckStatus()
        {
            // Buttons are enabled up front and then narrowed below; on an unsupported device all
            // three end up disabled.
            progressBar.Value = 0;

            setAllButtonsEnabled(true);

            _cfg = _detector.Detect();

            if (_cfg == null)
            {
                isModelSupported.Source =
                    errImg();

                setAllButtonsEnabled(false);

                statusLabel.Content =
                    "Unsupported device.";

                return;
            }

            isModelSupported.Source =
                okImg();

            // The image is stored under CrosPath and its zip under CrosPath plus ".zip", the same
            // names the download worker uses.
            var recoveryZip = cwd(
                _cfg.CrosPath + ".zip");

            var recoveryBin =
                cwd(_cfg.CrosPath);

            bool recoveryZipExists =
                File.Exists(recoveryZip);

            bool recoveryBinExists =
                File.Exists(recoveryBin);

            bool files = false;
            bool installed = false;

            if (_cfg.IsKbl)
            {
                // Ready when all three files written by the KBL extraction path exist under the
                // working directory.
                files =
                    exists(
                        cwd(
                            @"waves\wavesdata.bin"))
                    &&
                    exists(
                        cwd(
                            @"sof\skl\dsp_lib_waves5_9_spt_release.bin"))
                    &&
                    exists(
                        cwd(
                            @"sof\skl\dsp_lib_waves5_9_spt_release_B489C2DE-0F96-42E1-8A2D-C25B5091EE49.bin"));

                // Installed when all three KBL target files exist in the system DRIVERS folder.
                installed =
                    exists(
                        @"C:\Windows\System32\DRIVERS\waves_params_speaker.bin")
                    &&
                    exists(
                        @"C:\Windows\System32\DRIVERS\dsp_lib_kbl_waves.bin")
                    &&
                    exists(
                        @"C:\Windows\System32\DRIVERS\dsp_mod_kbl_waves.bin");
            }
            else
            {
                string speaker =
                    _detector.GetSpeaker();

                string mappedSmbios =
                    _detector.MapSmbios(
                        _cfg.Smbios);

                // The waves parameters may sit in a folder named after the mapped SMBIOS value
                // alone or in one named "mapped.speaker"; either one counts.
                var wavesRoot =
                    cwd(
                        Path.Combine(
                            "waves",
                            mappedSmbios));

                var wavesSpk =
                    cwd(
                        Path.Combine(
                            "waves",
                            mappedSmbios +
                            "." +
                            speaker));

                string wavesRootParams =
                    Path.Combine(
                        wavesRoot,
                        "waves_params_speaker.bin");

                string wavesSpkParams =
                    Path.Combine(
                        wavesSpk,
                        "waves_params_speaker.bin");

                bool wavesDir =
                    exists(wavesRootParams) || exists(wavesSpkParams);

                // An empty firmware name counts as no SOF file, and otherwise the check looks for
                // the .ri file that the non-KBL extraction writes under sof.
                bool sofFile =
                    !string.IsNullOrEmpty(
                        _cfg.SofFwName)
                    &&
                    exists(
                        cwd(
                            Path.Combine(
                                "sof",
                                _cfg.SofIntermediatePath,
                                _cfg.SofFwName + ".ri")));

                files = wavesDir && sofFile;

                // The installed check uses the unmapped Smbios value and SofDstFwName, not the
                // mapped value or SofFwName used for the extracted files.
                installed =
                    exists(
                        @"C:\Windows\System32\DRIVERS\waves_params_" +
                        _cfg.Smbios +
                        "_speaker.bin")
                    &&
                    exists(
                        @"C:\Windows\System32\DRIVERS\" +
                        _cfg.SofDstFwName +
                        "-waves.ri");
            }

            // Download stays available in every supported state so files can be fetched again;
            // install needs extracted files and no existing installation.
            downloadButton.IsEnabled = true;
            installMaxxAudio.IsEnabled =
                files && !installed;

            uninstallMaxxAudio.IsEnabled =
                installed;

            // Installed takes priority over files present, which takes priority over the download
            // view.
            if (installed)
            {
                ShowInstalledUI();

                statusLabel.Content =
                    "Installed.";
            }
            else if (files)
            {
                ShowInstallUI();

                statusLabel.Content =
                    "Ready to install.";
            }
            else
            {
                ShowDownloadUI();

                // The message reflects how far the download got, since a leftover image or zip
                // lets the next download click skip those steps.
                if (recoveryBinExists)
                {
                    statusLabel.Content =
                        "ChromeOS image ready. Click Download to extract firmware.";
                }
                else if (recoveryZipExists)
                {
                    statusLabel.Content =
                        "ChromeOS zip ready. Click Download to extract.";
                }
                else
                {
                    statusLabel.Content =
                        "Click Download to fetch required files.";
                }
            }
        }

        // ================================================================
        // Buttons
        // ================================================================

        private void downloadButton_Click(
            object sender,
            RoutedEventArgs e)
        {
            if (_cfg == null)
            {
                return;
            }

            // Everything is disabled and hidden while the worker runs so no second job or install
            // can start alongside it.
            downloadButton.IsEnabled = false;
            installMaxxAudio.IsEnabled = false;
            uninstallMaxxAudio.IsEnabled = false;

            uninstallMaxxAudio.Visibility =
                Visibility.Hidden;

            installMaxxAudio.Visibility =
                Visibility.Hidden;

            downloadButton.Visibility =
                Visibility.Hidden;

            progressBar.Visibility =
                Visibility.Visible;

            // Stopping first makes the fade-in restart from the beginning on a repeated click.
            _progressBarFadeInStoryboard.Stop();
            _progressBarFadeInStoryboard.Begin(mainGrid);

            downloadWork =
                new BackgroundWorker();

            downloadWork.DoWork +=
                (s, args) =>
                {
                    try
                    {
                        var recoveryZip =
                            cwd(
                                _cfg.CrosPath +
                                ".zip");

                        var recoveryBin =
                            cwd(_cfg.CrosPath);

                        // Each step runs only when its output is missing, so a later click resumes
                        // after a partial failure instead of starting over.
                        if (!File.Exists(recoveryZip))
                        {
                            setStatus("Downloading Chrome OS...");

                            _fetcher.EnsureZipDownloaded(
                                _cfg.CrosURL,
                                recoveryZip);
                        }

                        if (!File.Exists(recoveryBin))
                        {
                            setStatus("Extracting Chrome OS...");

                            _fetcher.ExtractSingleEntryZipToBin(
                                recoveryZip,
                                _cfg.CrosPath,
                                recoveryBin);

                            // The zip is removed only after a successful unzip; a failed delete is
                            // ignored and only leaves the zip in place.
                            try
                            {
                                File.Delete(recoveryZip);
                            }
                            catch
                            {
                            }
                        }

                        setStatus("Extracting firmware from image...");

                        // Extract wipes and refills the sof and waves folders in the working
                        // directory from the unpacked image.
                        new ChromeOsMaxxAudioExtractor(
                                _cfg.IsKbl,
                                _cfg.SofIntermediatePath,
                                _cfg.SofFwName)
                            .Extract(
                                recoveryBin,
                                cwd("sof"),
                                cwd("waves"));

                        // The image is deleted only after successful extraction, so a failed
                        // extraction keeps it for the next attempt.
                        try
                        {
                            File.Delete(recoveryBin);
                        }
                        catch
                        {
                        }
                    }
                    catch (Exception ex)
                    {
                        // The exception is put in Result rather than rethrown so the completion
                        // handler can report it.
                        args.Result = ex;
                    }
                };

            // The worker was created on the UI thread, so this handler runs there and may touch
            // controls directly.
            downloadWork.RunWorkerCompleted +=
                (s, args) =>
                {
                    // Both branches end in recheckStatus, which resets visibility and button state
                    // from what is now on disk.
                    if (args.Result is Exception ex)
                    {
                        statusLabel.Content =
                            "Error.";

                        downloadButton.IsEnabled =
                            true;

                        progressBar.Visibility =
                            Visibility.Hidden;

                        MessageBox.Show(
                            ex.ToString());

                        recheckStatus();
                    }
                    else
                    {
                        progressBar.Value =
                            100;

                        statusLabel.Content =
                            "Ready.";

                        downloadButton.IsEnabled =
                            true;

                        progressBar.Visibility =
                            Visibility.Hidden;

                        recheckStatus();
                    }
                };

            downloadWork.RunWorkerAsync();
        }

        private void installMaxxAudio_Click(
            object sender,
            RoutedEventArgs e)
        {
            if (_cfg == null)
            {
                return;
            }

            try
            {
                // Install runs synchronously on the UI thread, so the window does not respond
                // until the installer returns.
                string speaker =
                    _detector.GetSpeaker();

                string mappedSmbios =
                    _detector.MapSmbios(
                        _cfg.Smbios);

                statusLabel.Content =
                    "Installing...";

                _installer.Install(
                    _cfg,
                    speaker,
                    mappedSmbios);

                statusLabel.Content =
                    "Installed. Restart Windows Audio to apply changes.";

                MessageBox.Show(
                    "Waves MaxxAudio firmware is now installed! Restart Windows Audio to apply changes.");
            }
            catch (Exception ex)
            {
                statusLabel.Content =
                    "Install failed.";

                MessageBox.Show(
                    ex.ToString());
            }

            // Runs after success or failure so the buttons match the files now present.
            recheckStatus();
        }

        private void uninstallMaxxAudio_Click(
            object sender,
            RoutedEventArgs e)
        {
            if (_cfg == null)
            {
                return;
            }

            try
            {
                statusLabel.Content =
                    "Uninstalling...";

                // Uninstall also runs on the UI thread, and only the config is passed, with no
                // speaker or mapped SMBIOS value.
                _installer.Uninstall(
                    _cfg);

                statusLabel.Content =
                    "Uninstalled. Restart Windows Audio to apply changes.";

                MessageBox.Show(
                    "Waves MaxxAudio firmware has been uninstalled! Restart Windows Audio to apply changes.");
            }
            catch (Exception ex)
            {
                statusLabel.Content =
                    "Uninstall failed.";

                MessageBox.Show(
                    ex.ToString());
            }

            recheckStatus();
        }
    }
}
