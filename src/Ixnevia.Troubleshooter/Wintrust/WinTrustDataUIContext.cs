/*
 * Unsigned codes telling trust verification whether the file is executed or installed.
 */
namespace Wintrust
{
    internal enum WinTrustDataUIContext : uint
    {
        Execute = 0,
        Install = 1,
    }
}
