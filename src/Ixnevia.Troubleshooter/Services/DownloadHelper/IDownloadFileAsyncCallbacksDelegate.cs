/*
 * Declares a progress event handler type and a callback interface for an asynchronous download,
 * covering connection, progress and completion, the last through AsyncCompletedEventArgs.
 */
using System.ComponentModel;
using Ixnevia.Troubleshooter.Services.DownloadHelper.EventArgs;

namespace Ixnevia.Troubleshooter.Services.DownloadHelper
{
    public delegate void CronetDownloadProgressChangedEventHandler(object sender,
        CronetDownloadProgressChangedEventArgs e);

    internal interface IDownloadFileAsyncCallbacksDelegate
    {
        void OnConnected();

        void OnProgress(CronetDownloadProgressChangedEventArgs args);

        void OnCompleted(AsyncCompletedEventArgs args);
    }
}
