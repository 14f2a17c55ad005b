/*
 * Revocation-check choices for trust verification, stored as unsigned values.
 */
namespace Wintrust
{
    internal enum WinTrustDataRevocationChecks : uint
    {
        None = 0x00000000,
        WholeChain = 0x00000001,
    }
}
