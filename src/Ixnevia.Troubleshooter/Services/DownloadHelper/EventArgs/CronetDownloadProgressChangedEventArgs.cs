using System.ComponentModel;

namespace Ixnevia.Troubleshooter.Services.DownloadHelper.EventArgs
{
    /// <summary>
    /// Progress event carrying byte counts as well as the percentage.
    /// </summary>
    public class CronetDownloadProgressChangedEventArgs : ProgressChangedEventArgs
    {
        private readonly long _bytesCompleted;
        private readonly long _bytesTotal;

        /// <summary>
        /// The second argument ends up in BytesDownloaded and the third in TotalBytesToDownload,
        /// matching the caller's order of bytes read, then content length.
        /// </summary>
        public CronetDownloadProgressChangedEventArgs(int progressPercentage,
            long bytesTotal, long bytesCompleted) : base(progressPercentage, null)
        {
            this._bytesCompleted = bytesTotal;
            this._bytesTotal = bytesCompleted;
        }

        public long BytesDownloaded => this._bytesCompleted;

        public long TotalBytesToDownload => this._bytesTotal;
    }
}
