using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace Ixnevia.Troubleshooter.App.Helpers
{
    /// <summary>
    /// Describes the operating system and the .NET Framework for the log.
    /// </summary>
    public static class OSInfoHelper
    {
        public static string DotNetVersion
        {
            get
            {
                // The installed 4.x version; the running CLR's version where the key is missing.
                using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full"))
                {
                    return key?.GetValue("Version")?.ToString() ?? Environment.Version.ToString();
                }
            }
        }

        public static string GetOSInfo()
        {
            var bits = Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit";
            return $"{Environment.OSVersion.VersionString} {bits}";
        }

        /// <summary>
        /// The file version of kernel32.dll, which names the real Windows build; "unknown" where
        /// it cannot be read.
        /// </summary>
        public static string GetOsVerByKernelDllStr()
        {
            try
            {
                var kernel = Path.Combine(Environment.SystemDirectory, "kernel32.dll");
                return FileVersionInfo.GetVersionInfo(kernel).FileVersion ?? "unknown";
            }
            catch (Exception)
            {
                return "unknown";
            }
        }

        public static bool Is64BitProcess()
        {
            return Environment.Is64BitProcess;
        }
    }
}
