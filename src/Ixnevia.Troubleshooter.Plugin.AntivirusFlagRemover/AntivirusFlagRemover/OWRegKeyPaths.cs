/*
 * Maps each listed executable name to its Image File Execution Options registry subkey path.
 */
namespace AntivirusFlagRemover
{
    class OWRegKeyPaths
    {
        public static string[] RegExeArray = { "ow-electron.exe", "IxneviaBrowser.exe", "IxneviaHelper.exe", "IxneviaHelper64.exe" };
        /// <summary>
        /// Declared after RegExeArray because static initializers run in textual order and the
        /// builder reads it.
        /// </summary>
        public static string[] RegPathsArray = BuildRegPathsArray();

        private static string[] BuildRegPathsArray()
        {
            var retVal = new string[RegExeArray.Length];
            for (int i = 0; i < RegExeArray.Length; i++)
            {
                retVal[i] = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Image File Execution Options\" + RegExeArray[i];
            }

            return retVal;
        }
    }
}
