/*
 * Reasons a setup run can end unsuccessfully, with fixed integer values so that each reason keeps
 * a stable number.
 */
namespace Ixnevia.Troubleshooter.Services.SetupRunner
{
    /// <summary>
    /// Describes fail options
    /// </summary>
    internal enum FinishFailReasons
    {
        DownloadFailed = 0,
        UnzipFailed = 1,
        DownloadedFileNotFound = 2,
        unzipedFileNotFound = 3,
        FailedRunningSetup = 4,
        FailedObtainingURL = 5,
    }
}
