/*
 * Hosts the window for a license workflow built on a native library. On startup it queries WMI for
 * the BIOS manufacturer and exits unless every reported BIOS is coreboot. One button opens the
 * portal page in the browser. Another asks for a save path and has the native GenerateLicense
 * write an unsigned file there. The load button checks a chosen signed file through
 * ValidateLicense with successive flags, reports the first check that fails, and on full success
 * copies the file into the Windows drivers folder under the name SignedFileName supplies. Both
 * file handlers catch any exception, native load failures included, and show the same
 * redistributable message.
 */
using System;
using System.Diagnostics;
using System.Management;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using Microsoft.Win32;

namespace GenLicenseW
{
    public partial class MainWindow
    {
        /// <summary>
        /// Returns a pointer to a native ANSI string holding the suggested unsigned file name;
        /// callers convert it with Marshal.PtrToStringAnsi.
        /// </summary>
        [DllImport("GenLicenseLib.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr UnsignedFileName();

        [DllImport("GenLicenseLib.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr SignedFileName();

        /// <summary>
        /// The path is marshalled as ANSI, and a false result is shown as a failed save.
        /// </summary>
        [DllImport("GenLicenseLib.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern bool GenerateLicense(string fileName);

        [DllImport("GenLicenseLib.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern bool ValidateLicense(string fileName, int validateFlags);

        public MainWindow()
        {
            // Set before InitializeComponent so XAML bindings without an explicit source resolve
            // against this window.
            DataContext = this;

            InitializeComponent();

            // Any failure of the WMI query is swallowed, leaving the window open.
            try
            {
                var searcher = new ManagementObjectSearcher("SELECT Manufacturer FROM Win32_BIOS");
                foreach (var biosObj in searcher.Get())
                {
                    string bios_manufacturer = (string)biosObj["Manufacturer"];
                    // The comparison ignores case through ToLower, and a single non-coreboot entry
                    // is enough to end the process with exit code 0.
                    if (bios_manufacturer.ToLower() != "coreboot")
                    {
                        MessageBox.Show("This utility is only supported on Chromebooks. Exiting");
                        Environment.Exit(0);
                    }
                }
            }
            catch (Exception ex)
            {
            }
        }

        private void Portal_Click(object sender, RoutedEventArgs e)
        {
            Process.Start("explorer", "https://licensing-portal.example/chromebook/driverlicense");
        }

        private void SaveUnsigned_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var saveDialog = new SaveFileDialog();
                saveDialog.Filter = "Binary Data|*.bin";
                saveDialog.Title = "Save unsigned license file";
                saveDialog.FileName = Marshal.PtrToStringAnsi(MainWindow.UnsignedFileName());

                if (saveDialog.ShowDialog() == true)
                {
                    if (!GenerateLicense(saveDialog.FileName))
                    {
                        MessageBox.Show("Failed to save unsigned license!");
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to run required function. Do you have the Visual C++ Redistributable installed?");
            }
        }

        private void LoadSigned_Click(object sender, RoutedEventArgs e)
        {
            try    
            {
                var loadDialog = new OpenFileDialog();
                loadDialog.Filter = "Binary Data|*.bin";
                loadDialog.Title = "Load Signed license file";
                loadDialog.FileName = Marshal.PtrToStringAnsi(MainWindow.SignedFileName());

                if (loadDialog.ShowDialog() == true)
                {
                    // Flag 0 is treated as the signature check; flags 1, 2 and 4 are then tried
                    // one at a time, so only the first mismatch is reported.
                    if (!ValidateLicense(loadDialog.FileName, 0))
                    {
                        MessageBox.Show("Failed to validate license signature!");
                    }
                    else
                    {
                        if (!ValidateLicense(loadDialog.FileName, 1))
                        {
                            MessageBox.Show("Valid License, but product type doesn't match!");
                        }
                        else if (!ValidateLicense(loadDialog.FileName, 2))
                        {
                            MessageBox.Show("Valid License, but cpu doesn't match!");
                        }
                        else if (!ValidateLicense(loadDialog.FileName, 4))
                        
                        {
                            MessageBox.Show("Valid License, but disk doesn't match!");
                        }
                        else
                        {
                            // The destination name comes from SignedFileName again, not from the
                            // picked file, and an existing file is overwritten.
                            System.IO.File.Copy(loadDialog.FileName, "C:\\Windows\\System32\\drivers\\" + Marshal.PtrToStringAnsi(MainWindow.SignedFileName()), true);
                            MessageBox.Show("License successfully installed! Reboot to activate!");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to run required function. Do you have the Visual C++ Redistributable installed?");
            }
        }
    }
}
