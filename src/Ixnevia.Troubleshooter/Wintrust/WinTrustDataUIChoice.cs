namespace Wintrust
{
    /// <summary>
    /// Identify the type of user interface to display.
    /// </summary>
    internal enum WinTrustDataUIChoice : uint
    {
        All = 1,
        None = 2,
        NoBad = 3,
        NoGood = 4,
    }
}
