using System.Collections.Generic;

namespace Ixnevia.Troubleshooter.Plugin.Common
{
    /// <summary>
    /// Data that the plug-ins check against.
    /// </summary>
    public static class Constants
    {
        /// <summary>
        /// The product's executables, as OWRegKeyPaths.RegExeArray names them.
        /// </summary>
        public static readonly string[] ExecutableNames =
        {
            "ow-electron.exe", "IxneviaBrowser.exe", "IxneviaHelper.exe", "IxneviaHelper64.exe"
        };

        /// <summary>
        /// The hosts that the product connects to.
        /// </summary>
        public static readonly string[] Domains =
        {
            "content.example", "tracking.analytics.example", "support.example"
        };

        public static readonly string TestingDomain = "content.example";

        /// <summary>
        /// SHA-1 thumbprints of the root certificates the product's connections chain to.
        /// </summary>
        public static readonly string[] RootCertThumbprints =
        {
            "CABD2A79A1076A31F21D253635CB039D4329A5E8", // ISRG Root X1
            "DF3C24F9BFD666761B268073FE06D1CC8D4F82A4", // DigiCert Global Root G2
        };

        /// <summary>
        /// Assembly file name and its path under Microsoft.NET\assembly\GAC_MSIL.
        /// </summary>
        public static readonly Dictionary<string, string> AssemblyNames = new Dictionary<string, string>
        {
            { "System.dll", @"System\v4.0_4.0.0.0__b77a5c561934e089\System.dll" },
            { "System.Core.dll", @"System.Core\v4.0_4.0.0.0__b77a5c561934e089\System.Core.dll" },
            { "System.Xml.dll", @"System.Xml\v4.0_4.0.0.0__b77a5c561934e089\System.Xml.dll" },
            { "System.Configuration.dll", @"System.Configuration\v4.0_4.0.0.0__b03f5f7f11d50a3a\System.Configuration.dll" },
        };
    }
}
