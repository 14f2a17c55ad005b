/*
 * Each call builds and starts its own Cronet engine, hands it to a WebClientCronet, and turns the
 * client's completion event into a TaskCompletionSource whose task the caller awaits. Nothing is
 * returned until that event fires, and the handler disposes the client once the result is set.
 */
using CronetSharp;
using CronetSharp.Cronet;
using CronetSharp.Cronet.Bin;
using Ixnevia.Troubleshooter.Plugin;
using Ixnevia.Troubleshooter.Plugin.Services;
using Ixnevia.Troubleshooter.Services.Analytics;
using Ixnevia.Troubleshooter.Services.DownloadHelper.EventArgs;
using System;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;

namespace Ixnevia.Troubleshooter.Services.DownloadHelper
{
    /// <summary>
    /// Downloads one file per call through a new Cronet engine, reporting failures to Sentry and
    /// analytics.
    /// </summary>
    public class DownloadHelperService : IDownloadHelper
    {
        private readonly IIxneviaServiceProvider _serviceProvider;
        private readonly IAnalyticsService _trackingService;

        public DownloadHelperService()
        {
            this._serviceProvider = ServiceProviderBootstrap.ServiceProvider;
            // Null when no service provider has been bootstrapped.
            this._trackingService = this._serviceProvider?.Resolve<IAnalyticsService>();
        }

        public Task<bool> DownloadFile(Uri downloadURL, string downloadPath)
        {
            // Task.Run unwraps the inner task, so the result completes only when the download
            // completes, with true on success.
            return Task.Run(
                () =>
                    {
                        var tcs = new TaskCompletionSource<bool>();

                        var engine = new CronetEngine(new CronetEngineParams()
                                                      {
                                                          UserAgent = "ixnevia-troubleshooter/" + this.getVersion(),
                                                          BrotliEnabled = true,
                                                          Http2Enabled = true
                                                      });
                        // Started before the client is built, because the client creates its
                        // request from this engine.
                        engine.Start();

                        var wc = new WebClientCronet(engine);

                        // Subscribed before the download starts, so a request that completes
                        // quickly on the executor still reaches this handler.
                        wc.DownloadFileCompleted += delegate(object sender, AsyncCompletedEventArgs args)
                            {
                                if (args.Error != null)
                                {
                                    SentryReporter.Instance.Capture(args.Error);
                                    // Prefers the inner message; spaces become '-' and dots '_',
                                    // so "Connection timed out." is sent as
                                    // "Connection-timed-out_".
                                    var errorMsg = (args.Error.InnerException?.Message ?? args.Error.Message) ?? "";
                                    errorMsg = errorMsg.Replace(' ', '-');
                                    errorMsg = errorMsg.Replace('.', '_');
                                    this._trackingService.SendAnalytics((int)TrackingKinds.SetupDownloadFailed, errorMsg, true);
                                }

                                var result = args.Error == null;
                                // Reached once per download, since the callbacks skip the
                                // completion of a cancel that follows a reported failure; a second
                                // SetResult would throw.
                                tcs.SetResult(result);

                                wc.Dispose();
                            };

                        // An invalid path throws here, inside Task.Run, so the returned task
                        // faults instead of the caller's thread throwing.
                        wc.DownloadFileAsync(downloadURL, new FileInfo(downloadPath));

                        return tcs.Task;
                    });
        }

        private string getVersion()
        {
            return Assembly.GetEntryAssembly().GetName().Version.ToString();
        }
    }
}
