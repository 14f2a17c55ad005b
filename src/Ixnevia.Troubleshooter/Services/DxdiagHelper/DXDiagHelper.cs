/*
 * Supplies a DxDiag text report at a requested path by copying a cached report, which is made
 * again when it is missing or more than seven days old. EnsureDxDiag loops: it copies the cache
 * when the cache exists, sleeps while a DxDiag process is running, and otherwise starts DxDiag.exe
 * to write the cache file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace Ixnevia.Troubleshooter.Services.DxdiagHelper
{
    using Ixnevia.Troubleshooter.Services.LogCollector;

    public static class DXDiagHelper
    {
        private const string k_DxDiagFileName = "DxDiagOutput.txt";

        private const int kWaitForDxDiagTimeoutInMilliseconds = 30 * 1000; //30 sec

        private static readonly string ixneviaAppData = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Ixnevia", "temp");

        private static readonly string loggerPath = Path.Combine(ixneviaAppData, "Log");
        
        /// <summary>
        /// Shared cached report under LocalAppData\Ixnevia\temp\Log, separate from the log folder
        /// the collector zips.
        /// </summary>
        private static string s_BaseFilename = Path.Combine(loggerPath, k_DxDiagFileName);

        /// <summary>
        /// Returns at once when the target exists and i_Overwrite is false. Otherwise it loops
        /// until the copy succeeds, and throws on the 101st pass without a copy.
        /// </summary>
        public static void EnsureDxDiag(string i_TargetFilename, bool i_Overwrite = false)
        {
            int counter = 0;
            bool copyWasCompleted = false;

            if (!i_Overwrite && File.Exists(i_TargetFilename))
            {
                copyWasCompleted = true;
            }

            if (!Directory.Exists(Path.GetDirectoryName(s_BaseFilename)))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(s_BaseFilename));
            }

            while (!copyWasCompleted)
            {
                if (File.Exists(s_BaseFilename))
                {
                    var f = new FileInfo(s_BaseFilename);
                    // A stale cache is deleted, so the next pass finds no file and starts DxDiag
                    // again.
                    if (DateTime.Now.Subtract(f.LastWriteTime).TotalDays > 7)
                    {
                        f.Delete();
                    }
                    else
                    {
                        File.Copy(s_BaseFilename, i_TargetFilename, i_Overwrite);
                        copyWasCompleted = true;
                    }
                }
                else if (isDxDiagRunning())
                {
                    Thread.Sleep(1000);
                }
                else
                {
                    // runDxDiag is async void, so the loop goes on at once. On later passes the
                    // running DxDiag process sends the loop into the one-second sleep until the
                    // cache file exists.
                    runDxDiag(s_BaseFilename);
                }

                counter++;
                // Only the sleep branch waits, so the 100-pass limit is not a fixed time. Passes
                // that start DxDiag or delete a stale cache do not pause.
                if (counter > 100)
                {
                    throw new Exception("Failed getting DxDiag after trying for some time");
                }
            }
        }

        private static async void runDxDiag(string i_OutputPath)
        {
             ProcessHelperService ph = new ProcessHelperService();
             // DxDiag's /t switch writes a text report to the path that follows it, quoted since
             // the profile path may hold spaces.
             Process process = await ph.StartAsync(new ProcessStartInfo(Path.Combine(Path.Combine( Environment.GetEnvironmentVariable("SystemRoot"),  "System32"),  "DxDiag.exe"), "/t \"" + i_OutputPath + "\""), false);

            if (process != null)
            {
                process.WaitForExit(kWaitForDxDiagTimeoutInMilliseconds);
            }
        }

        private static bool isDxDiagRunning()
        {
            foreach (Process process in Process.GetProcesses())
            {
                // Any process whose name contains DXDIAG, in any letter case, counts, including
                // one started elsewhere.
                if (process.ProcessName.ToUpper().Contains("DXDIAG"))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
