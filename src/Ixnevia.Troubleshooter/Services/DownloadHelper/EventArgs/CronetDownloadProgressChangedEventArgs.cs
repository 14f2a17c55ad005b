/*
 * Pairs a percentage with byte counts; the download callbacks pass the running byte total and the
 * Content-Length value.
 */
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
        /// The percentage is stored as given, not computed from the two counts, and UserState is
        /// always null.
        /// </summary>
        public CronetDownloadProgressChangedEventArgs(int progressPercentage,
            long bytesCompleted, long bytesTotal) : base(progressPercentage, null)
        {
            this._bytesCompleted = bytesCompleted;
            this._bytesTotal = bytesTotal;
        }

        public long BytesDownloaded => this._bytesCompleted;

        public long TotalBytesToDownload => this._bytesTotal;
    }
}
