using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.IO;

namespace CalnoTo
{
    class Program
    {
        //Added to inport libraries
        [DllImport("kernel32.dll")]
        static extern IntPtr GetConsoleWindow();

        [DllImport("user32.dll")]
        static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        const int SW_HIDE = 0;

        static void Main(string[] args)
        {
            try
            {
                try { ShowWindow(GetConsoleWindow(), SW_HIDE); } catch (Exception) { } // no kernel32/user32 under Mono
                // Missing arguments throw here, and the empty catch ends the run silently.
                string LicenseFiles = args[0];
                string installPath = args[1];
                // The third argument must read "downgrade=true" or "downgrade=false", in any
                // letter case; any other value throws, and the outer catch then ends the run
                // before anything is copied.
                bool downgrade = Convert.ToBoolean(args[2].Replace("downgrade=", ""));

                string LicenseFilesFixed = LicenseFiles.Replace("\"", "");
                installPath = installPath.Replace("\"", "");
                // The first argument is a ';'-separated list of paths; empty entries from ";;" or
                // a trailing ';' are dropped.
                string[] files = LicenseFilesFixed.Split(';').Where(x => !string.IsNullOrEmpty(x)).ToArray();
                foreach (string file in files)
                {
                    string filename = Path.GetFileName(file);
                    if (string.IsNullOrEmpty(filename) == false && string.IsNullOrWhiteSpace(filename) == false && File.Exists(file))
                    {
                        string sourcePath = file;
                        string destinationPath = Path.Combine(installPath, filename);

                        // Copying a file onto itself would fail, so a source already in the
                        // install folder is skipped. The check compares full paths
                        // case-sensitively, so a path that differs only in letter case still
                        // reaches File.Copy.
                        if (!Path.GetFullPath(sourcePath).Equals(Path.GetFullPath(destinationPath)))
                        {
                            File.Copy(file, destinationPath, true);
                        }
                    }
                }

                if (downgrade)
                {
                    // Every .lic file in the install folder is set aside except
                    // BravaTia_Light.lic, including any licence just copied in above. The match is
                    // a substring of the full path, so any path containing that name is skipped.
                    foreach (string _licFile in Directory.GetFiles(installPath, "*.lic").Where(f => !f.Contains("BravaTia_Light.lic")).ToList())
                    {
                        string licNewFileName = Path.ChangeExtension(_licFile, ".bak");
                        if (File.Exists(licNewFileName))
                        {
                            bool searching = true;
                            int counter = 2;
                            do
                            {
                                // The backup name keeps ".bak" and appends a counter: if "a.bak"
                                // exists, the tries are "a.bak(2)", "a.bak(3)" and so on until a
                                // free name is found.
                                string oldItem = licNewFileName + "(" + Convert.ToString(counter) + ")";
                                if (!File.Exists(oldItem))
                                {
                                    searching = false;
                                    File.Move(_licFile, oldItem);
                                }
                                counter++;
                            } while (searching);
                        }
                        else File.Move(_licFile, licNewFileName);
                    }
                }

                RestartServerMService();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        ///     Restart Server and Master Services
        /// </summary>
        static void RestartServerMService()
        {
            using (ServiceController sc = new ServiceController())
            {
                sc.MachineName = ".";
                sc.ServiceName = "SeltaNo";

                try
                {
                    // Stop is only requested when the service is not already stopped, and each
                    // wait gives up after 105 seconds by throwing, which is swallowed below.
                    if (sc.Status != ServiceControllerStatus.Stopped)
                    {
                        sc.Stop();
                        sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(105));
                    }

                    // Status is read again here, so a service that failed to stop is not started a
                    // second time.
                    if (sc.Status != ServiceControllerStatus.Running)
                    {
                        sc.Start();
                        sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(105));
                    }
                }
                catch (Exception)
                {
                }
            }
        }


        /// <summary>
        ///     Rename file extension, if filterText not contains in a file name, extension file will have new ext type
        /// </summary>
        /// <param name="installLicenseFilePath">Install license File path</param>
        /// <param name="filterText">if filter conatains file name then licesense file type will be changed or other way round if filter null then all file extension wil be changed</param>
        static void ChangeExtension(string installLicenseFilePath, string filterText)
        {
            // Unlike the downgrade loop in Main, an existing .bak is never replaced or numbered;
            // that licence file is left in place.
            List<string> licFiles = new List<string>();
            var filesList = Directory.GetFiles(installLicenseFilePath, "*.lic");
            if (string.IsNullOrEmpty(filterText))
            {
                licFiles = filesList.ToList();
            }
            else
            {
                licFiles = filesList.Where(f => !f.Contains(filterText)).ToList();
            }

            foreach (string licFile in licFiles)
            {
                string licNewFileName = Path.ChangeExtension(licFile, ".bak");
                if (File.Exists(licNewFileName) == false)
                {
                    File.Move(licFile, licNewFileName);
                }
            }
        }
    }
}
