namespace Wintrust
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Checks a file's Authenticode signature with WinVerifyTrust from wintrust.dll.
    /// </summary>
    internal static class WinTrust
    {
        /// <summary>
        /// WINTRUST_ACTION_GENERIC_VERIFY_V2: verify a file with the Authenticode policy.
        /// </summary>
        private static readonly Guid GenericVerifyV2 = new Guid("{00AAC56B-CD44-11d0-8CC2-00C04FC295EE}");

        private static readonly IntPtr NoWindow = new IntPtr(-1);

        [DllImport("wintrust.dll", ExactSpelling = true, SetLastError = false, CharSet = CharSet.Unicode)]
        private static extern WinVerifyTrustResult WinVerifyTrust(
            [In] IntPtr hwnd,
            [In] [MarshalAs(UnmanagedType.LPStruct)] Guid pgActionID,
            [In] WinTrustData pWVTData);

        /// <summary>
        /// True only when the embedded signature verifies.
        /// </summary>
        public static bool VerifyEmbeddedSignature(string fileName)
        {
            using (var fileInfo = new WinTrustFileInfo(fileName))
            using (var data = new WinTrustData(fileInfo))
            {
                return WinVerifyTrust(NoWindow, GenericVerifyV2, data) == WinVerifyTrustResult.Success;
            }
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private class WinTrustFileInfo : IDisposable
        {
            private uint StructSize = (uint)Marshal.SizeOf(typeof(WinTrustFileInfo));
            private IntPtr pszFilePath;
            private IntPtr hFile = IntPtr.Zero;
            private IntPtr pgKnownSubject = IntPtr.Zero;

            public WinTrustFileInfo(string filePath)
            {
                pszFilePath = Marshal.StringToCoTaskMemAuto(filePath);
            }

            public void Dispose()
            {
                if (pszFilePath != IntPtr.Zero)
                {
                    Marshal.FreeCoTaskMem(pszFilePath);
                    pszFilePath = IntPtr.Zero;
                }
            }
        }

        [StructLayout(LayoutKind.Sequential)]
        private class WinTrustData : IDisposable
        {
            private uint StructSize = (uint)Marshal.SizeOf(typeof(WinTrustData));
            private IntPtr PolicyCallbackData = IntPtr.Zero;
            private IntPtr SIPClientData = IntPtr.Zero;
            private WinTrustDataUIChoice UIChoice = WinTrustDataUIChoice.None;
            private WinTrustDataRevocationChecks RevocationChecks = WinTrustDataRevocationChecks.None;
            private WinTrustDataChoice UnionChoice = WinTrustDataChoice.File;
            private IntPtr FileInfoPtr;
            private WinTrustDataStateAction StateAction = WinTrustDataStateAction.Ignore;
            private IntPtr StateData = IntPtr.Zero;
            private string URLReference = null;
            private WinTrustDataProvFlags ProvFlags = WinTrustDataProvFlags.RevocationCheckChainExcludeRoot;
            private WinTrustDataUIContext UIContext = WinTrustDataUIContext.Execute;

            public WinTrustData(WinTrustFileInfo fileInfo)
            {
                FileInfoPtr = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(WinTrustFileInfo)));
                Marshal.StructureToPtr(fileInfo, FileInfoPtr, false);
            }

            public void Dispose()
            {
                if (FileInfoPtr != IntPtr.Zero)
                {
                    Marshal.FreeCoTaskMem(FileInfoPtr);
                    FileInfoPtr = IntPtr.Zero;
                }
            }
        }
    }
}
