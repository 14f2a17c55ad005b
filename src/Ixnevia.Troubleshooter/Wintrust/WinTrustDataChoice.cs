namespace Wintrust
{
    /// <summary>
    /// Determine what the memeber dwUnionChoice refers to
    /// </summary>
    internal enum WinTrustDataChoice : uint
    {
        File = 1,
        Catalog = 2,
        Blob = 3,
        Signer = 4,
        Certificate = 5,
    }
}
