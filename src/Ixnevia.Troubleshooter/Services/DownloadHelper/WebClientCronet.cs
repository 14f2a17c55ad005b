/*
 * Wraps a CronetEngine in a WebClient-like API that downloads one file at a time.
 * DownloadFileAsync checks its arguments and IsBusy, copies Headers into the request parameters
 * and starts a GET through a new Executor, with a DownloadFileAsyncCallbacks object as the Cronet
 * callback. The callbacks report back through this class's explicit delegate methods. Those
 * methods raise DownloadProgressChanged and DownloadFileCompleted and clear IsBusy, so a new
 * download can start only after a completion has been reported.
 */
using CronetSharp;
using Ixnevia.Troubleshooter.Services.DownloadHelper.EventArgs;
using Ionic.Zip;
using System;
using System.ComponentModel;
using System.IO;
using System.Net;
using CronetSharp.Cronet;
using CronetSharp.Cronet.Bin;
using Ixnevia.Troubleshooter.Plugin;


namespace Ixnevia.Troubleshooter.Services.DownloadHelper
{
    public class WebClientCronet : IDisposable, IDownloadFileAsyncCallbacksDelegate
    {
        private CronetEngine _cronetEngine;

        private UrlRequest _urlRequest;

        public WebClientCronet(CronetEngine cronetEngine)
        {
            // CronetLoader.Load is called on every construction, before the engine is used.
            new CronetLoader().Load(null);
            this._cronetEngine = cronetEngine;
            this.IsBusy = false;
        }

        public event AsyncCompletedEventHandler DownloadFileCompleted;

        public event CronetDownloadProgressChangedEventHandler DownloadProgressChanged;

        public bool IsBusy { get; private set; }

        public WebHeaderCollection Headers { get; set; }

        public void Dispose()
        {
        }

        void IDownloadFileAsyncCallbacksDelegate.OnConnected()
        {
        }

        void IDownloadFileAsyncCallbacksDelegate.OnProgress(CronetDownloadProgressChangedEventArgs args)
        {
            this.DownloadProgressChanged?.Invoke(this, args);
        }

        void IDownloadFileAsyncCallbacksDelegate.OnCompleted(AsyncCompletedEventArgs args)
        {
            // IsBusy is cleared before the event is raised, so a handler can start the next
            // download.
            this.IsBusy = false;
            this.DownloadFileCompleted?.Invoke(this, args);
        }

        public void DownloadFileAsync(Uri address, FileInfo fileName)
        {
            if (address == null)
            {
                throw new ArgumentNullException("address");
            }

            if (fileName == null)
            {
                throw new ArgumentNullException("fileName");
            }

            // IsBusy is set before Start, since the request can complete on the executor before
            // Start returns, and is cleared on completion.
            if (this.IsBusy)
            {
                throw new NotSupportedException("cannot run new request before previous request completed");
            }

            var executor = new Executor();
            // Each download gets its own callbacks object, so the writer, byte counts and failure
            // flag never carry over to the next download.
            var callbacks = new DownloadFileAsyncCallbacks(fileName, this);
            var requestParams = new UrlRequestParams()
                                {
                                    HttpMethod = "GET",
                                    Priority = RequestPriority.Highest
                                };

            this.SetRequestHeaders(requestParams);

            this._urlRequest =
                this._cronetEngine.NewUrlRequest(address.ToString(), callbacks, executor, requestParams);

            // The parameters are not used after NewUrlRequest, so they are disposed here.
            requestParams.Dispose();
            this.IsBusy = true;
            this._urlRequest.Start();
        }
        

        private void SetRequestHeaders(UrlRequestParams requestParams)
        {
            if (this.Headers == null)
            {
                return;
            }

            // A header with several values is added once per value under the same name.
            for (var i = 0; i < this.Headers.Count; ++i)
            {
                var k = Headers.GetKey(i);
                var values = Headers.GetValues(i);
                foreach (var value in values)
                {
                    requestParams.AddHeader(k, value);
                }
            }
        }
    }
}
