namespace Wintrust
{
    using System;

    /// <summary>
    /// Specify options for signature verification
    /// </summary>
    [Flags]
    internal enum WinTrustDataProvFlags : uint
    {
        UseIe4TrustFlag = 0x00000001,
        NoIe4ChainFlag = 0x00000002,
        NoPolicyUsageFlag = 0x00000004,
        /// <summary>
        /// The revocation options are separate bits; normally only one is chosen.
        /// </summary>
        RevocationCheckNone = 0x00000010,
        RevocationCheckEndCert = 0x00000020,
        RevocationCheckChain = 0x00000040,
        RevocationCheckChainExcludeRoot = 0x00000080,
        SaferFlag = 0x00000100,
        HashOnlyFlag = 0x00000200,
        UseDefaultOsverCheck = 0x00000400,
        LifetimeSigningFlag = 0x00000800,
        CacheOnlyUrlRetrieval = 0x00001000, // affects CRL retrieval and AIA retrieval
        DisableMD2andMD4 = 0x00002000,      // Win7 SP1+: Disallows use of MD2 or MD4 in the chain except for the root
    }
}
