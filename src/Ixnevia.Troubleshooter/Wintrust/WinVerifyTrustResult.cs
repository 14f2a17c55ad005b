namespace Wintrust
{
    /// <summary>
    /// Lookup of HResult results.
    /// </summary>
    internal enum WinVerifyTrustResult : uint
    {
        /// <summary>
        /// Only zero means the signature verified; every other value is a failure.
        /// </summary>
        Success = 0,
        ProviderUnknown = 0x800B0001,
        ActionUnknown = 0x800B0002,
        SubjectFormUnknown = 0x800B0003,
        SubjectNotTrusted = 0x800B0004,

        // The point of these codes is to distinguish the
        // case where there is no signature from the case where
        // there is a signature, but it is invalid for some reason.

        FileNotSigned = 0x800B0100,
        SubjectExplicitlyDistrusted = 0x800B0111,
        /// <summary>
        /// Unlike the 0x800B codes, this one comes from the cryptography range 0x8009.
        /// </summary>
        SignatureOrFileCorrupt = 0x80096010,
        SubjectCertExpired = 0x800B0101,
        SubjectCertificateRevoked = 0x800B010C,
        UntrustedRoot = 0x800B0109,
    }
}
