/*
 * Streams a Cronet response body into a file and tells the delegate about connection, progress and
 * completion, with one completion per download. Redirects are followed. When the response starts,
 * the status and Content-Length are checked and the file is opened before the first read is
 * issued. Each finished read writes its bytes, reports progress and reads again into the same
 * buffer until Cronet reports success, failure or cancellation. Each of those three end callbacks
 * closes the writer, and _failureReported stops a cancel that follows a reported failure from
 * completing the download again.
 */
using System;
using System.ComponentModel;
using System.IO;
using CronetSharp;
using Ixnevia.Troubleshooter.Services.DownloadHelper.EventArgs;

namespace Ixnevia.Troubleshooter.Services.DownloadHelper
{
    internal class DownloadFileAsyncCallbacks : UrlRequestCallback
    {
        /// <summary>
        /// This is 102,400 bytes. The one buffer allocated in OnResponseStarted is reused by every
        /// later read.
        /// </summary>
        private const int kReadBufferLength = 100 * 1024;
        private readonly IDownloadFileAsyncCallbacksDelegate _delegate;
        private BinaryWriter _binaryWriter;
        private long _contentLength;
        private long _totalBytesRead;
        /// <summary>
        /// Set by each path that reports a failure before cancelling, and read only by OnCancelled.
        /// </summary>
        private bool _failureReported;

        public DownloadFileAsyncCallbacks(FileInfo fileName,
            IDownloadFileAsyncCallbacksDelegate @delegate)
        {
            this._delegate = @delegate;

            this.OnRedirectReceived = (request, info, newLocation) => { request.FollowRedirect(); };

            this.OnResponseStarted = (request, info) =>
                {
                    // A failed status is reported here; the cancel releases the request.
                    if (this.HandleFailedStatusCode(info))
                    {
                        request.Cancel();
                        return;
                    }

                    // A missing header gives 0, which leads into the failure branch below. A value
                    // that is not a number makes UInt32.Parse throw.
                    this._contentLength = UrlResponseInfoHelpers.ExtractContentLength(info);

                    if (this._contentLength <= 0)
                    {
                        var exception = new Exception("Failed to get response content length");
                        this._failureReported = true;
                        this._delegate.OnCompleted(new AsyncCompletedEventArgs(exception, false, null));
                        request.Cancel();
                        return;
                    }

                    try
                    {
                        // FileMode.Create truncates an existing file, so the download always
                        // starts from an empty file.
                        this._binaryWriter = new BinaryWriter(File.Open(fileName.FullName, FileMode.Create));
                    }
                    catch (Exception ex)
                    {
                        this._failureReported = true;
                        this._delegate.OnCompleted(new AsyncCompletedEventArgs(ex, false, null));
                        request.Cancel();
                        return;
                    }

                    this._delegate.OnConnected();

                    request.Read(ByteBuffer.Allocate(kReadBufferLength));
                };

            this.OnReadCompleted = (request, info, byteBuffer, bytesRead) =>
                {
                    this._totalBytesRead += (long)bytesRead;
                    // Example: 51,200 of 204,800 bytes gives 0.25 * 100, reported as 25. Any
                    // fraction is dropped by the int cast.
                    var progressPercentage = (int)(((double)this._totalBytesRead / this._contentLength) * 100);
                    var data = byteBuffer.GetData();
                    // Only the first bytesRead bytes of the buffer hold data from this read.
                    this._binaryWriter.Write(data, 0, (int)bytesRead);
                    var args = new CronetDownloadProgressChangedEventArgs(progressPercentage,
                        this._totalBytesRead, this._contentLength);
                    this._delegate.OnProgress(args);
                    request.Read(byteBuffer);
                };

            this.OnSucceeded = (request, info) =>
                {
                    this.Cleanup();

                    // Cleanup runs first so the file is closed even when the final status counts
                    // as a failure.
                    if (this.HandleFailedStatusCode(info))
                    {
                        return;
                    }

                    this._delegate.OnCompleted(new AsyncCompletedEventArgs(null, false, null));
                };

            this.OnFailed = (request, info, error) =>
                {
                    this.Cleanup();
                    this._delegate.OnCompleted(new AsyncCompletedEventArgs(error, false, null));
                };

            this.OnCancelled = (request, info) =>
                {
                    this.Cleanup();

                    // A cancel that follows a reported failure completes nothing a second time.
                    if (this._failureReported)
                    {
                        return;
                    }

                    this._delegate.OnCompleted(new AsyncCompletedEventArgs(null, true, null));
                };
        }

        /// <summary>
        /// Codes 200 through 399 pass. Any other code, e.g. 404, is reported once as an exception,
        /// and the caller decides whether to cancel.
        /// </summary>
        private bool HandleFailedStatusCode(UrlResponseInfo info)
        {
            if (info.HttpStatusCode >= 200 && info.HttpStatusCode < 400)
            {
                return false;
            }

            var exception = new Exception($"Failed with status code: {info.HttpStatusCode}");
            this._failureReported = true;
            this._delegate.OnCompleted(new AsyncCompletedEventArgs(exception, false, null));
            return true;
        }

        /// <summary>
        /// The writer is null when the response failed before the file was opened. Closing the
        /// writer also closes the file stream it wraps.
        /// </summary>
        private void Cleanup()
        {
            if (this._binaryWriter == null)
            {
                return;
            }

            this._binaryWriter.Close();
            this._binaryWriter.Dispose();
        }
    }
}
