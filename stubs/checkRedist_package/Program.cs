// Stand-in for checkRedist_package.exe, the product's own check of the Visual C++ 2015-2022
// redistributable, which is not part of this code. It checks the registry for real: exit code 0
// when HKLM\SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\x64 has Installed = 1, else 1.
using System;
using Microsoft.Win32;

internal static class Program
{
    private static int Main()
    {
        using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\x64"))
        {
            var installed = key?.GetValue("Installed");
            return installed != null && Convert.ToInt32(installed) == 1 ? 0 : 1;
        }
    }
}
