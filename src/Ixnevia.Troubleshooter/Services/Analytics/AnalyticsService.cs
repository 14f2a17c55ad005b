/*
 * Builds a small JSON body from a numeric tracking kind and a caller's extra text prefixed with
 * the entry assembly's version, then POSTs it to a fixed tracking endpoint. SendAnalytics composes
 * the body, ActualSend configures the HttpWebRequest, and one of two senders writes the body and
 * reads the response. The async sender runs fire-and-forget, while the sync sender blocks the
 * caller. Failures once the request is being set up are caught and logged through the logger
 * resolved at construction rather than thrown.
 */
namespace Ixnevia.Troubleshooter.Services.Analytics
{
    using System;
    using System.Net;
    using System.Text;
    using System.Reflection;
    using Ixnevia.Troubleshooter.Plugin;
    using Ixnevia.Troubleshooter.Plugin.Services;

    internal class AnalyticsService : IAnalyticsService
    {
        private readonly ILoggerService _logger;
        private readonly IIxneviaServiceProvider _serviceProvider;

        public AnalyticsService()
        {
            _serviceProvider = ServiceProviderBootstrap.ServiceProvider;
            // If the bootstrap provider is null, the null-conditional call leaves _logger null.
            _logger = _serviceProvider?.Resolve<ILoggerService>();
        }

        /// <summary>
        /// Sends a tracking kind along with appropriate extra information.
        /// </summary>
        public void SendAnalytics(int kind, string extra, bool isAsync = true)
        {
            var jsonText = "";
            var troubleshooterVersion = Assembly.GetEntryAssembly().GetName().Version.ToString().Replace('.', '_');
            // An empty extra sends the version alone; extra "abc" becomes "1_2_3_4.abc".
            extra = extra != string.Empty ? troubleshooterVersion + "." + extra : troubleshooterVersion;
            if (extra != null && extra.Length > 0)
            {
                jsonText = string.Format("\"Kind\": {0}, \"Extra\": \"{1}\"", kind, extra);
            }
            else
            {
                jsonText = string.Format("\"Kind\": {0}", kind);
            }

            jsonText = "{ " + jsonText + " }";
            var url = "https://tracking.analytics.example/tracking/InsertStats?Stats=true";
            // Only isAsync is forwarded, so the request uses the default 10000 ms timeout and
            // i_UseHttps stays false.
            ActualSend(url, jsonText, isAsync);
        }

        /// <summary>
        /// Internal sending tracking implementation
        /// </summary>
        /// <param name="i_URL">tracking URL</param>
        /// <param name="i_Data">tracking data</param>
        /// <param name="i_Timeout">tracking request timeout</param>
        private void ActualSend(string i_URL, string i_Data, bool isAsync, int i_Timeout = 10000, int i_NumAttempts = 0,
            bool i_UseHttps = false)
        {
            try
            {
                if (i_UseHttps && !i_URL.ToLower().StartsWith("https"))
                {
                    if (i_URL.ToLower().StartsWith("http"))
                    {
                        i_URL = "https" + i_URL.Substring(4);
                    }
                    else
                    {
                        i_URL = "https://" + i_URL;
                    }
                }

                var request = WebRequest.Create(i_URL) as HttpWebRequest;
                request.Timeout = i_Timeout;
                request.Method = "POST";
                var byteArray = Encoding.UTF8.GetBytes(i_Data);
                request.ContentType = "application/json";
                // Because write buffering is turned off on the next line, the length must be known
                // up front and must equal the UTF-8 byte count that is later written.
                request.ContentLength = byteArray.Length;
                request.AllowWriteStreamBuffering = false;
                // With isAsync the call returns before the body is sent and the response is read,
                // and later errors are only logged.
                if (isAsync)
                {
                    PerformPostRequestAsync(request, byteArray);
                }
                else
                {
                    PerformPostRequest(request, byteArray);
                }
            }
            catch (Exception ex)
            {
                // This catch only sees setup errors, because both senders catch and log their own
                // write and response failures.
                _logger.Error($"Error while sending tracking event, details: {ex}");
            }
        }

        /// <summary>
        /// Perform async event sending request
        /// </summary>
        /// <param name="request">sending request</param>
        /// <param name="byteArray">event data</param>
        private async void PerformPostRequestAsync(HttpWebRequest request, byte[] byteArray)
        {
            // As an async void method, it hands control back to ActualSend at the first incomplete
            // await and gives the caller nothing to observe, so any exception has to be caught
            // here.
            try
            {
                using (var dataStream = await request.GetRequestStreamAsync())
                {
                    await dataStream.WriteAsync(byteArray, 0, byteArray.Length);
                    await dataStream.FlushAsync();
                    dataStream.Close();
                }

                // The response is read and released, so the connection goes back to the pool.
                using (await request.GetResponseAsync())
                {
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Error while performing Async get request: " + ex);
            }
        }

        /// <summary>
        /// Perform event sending request
        /// </summary>
        /// <param name="request">sending request</param>
        /// <param name="byteArray">event data</param>
        private void PerformPostRequest(HttpWebRequest request, byte[] byteArray)
        {
            // This blocks the calling thread until the body is written and the response arrives,
            // with each step bounded by the request's Timeout.
            try
            {
                using (var dataStream = request.GetRequestStream())
                {
                    dataStream.Write(byteArray, 0, byteArray.Length);
                    dataStream.Flush();
                    dataStream.Close();
                }

                // The response content is never read; only a completed round trip matters, and
                // disposing the response ends the exchange.
                using (request.GetResponse())
                {
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Error while performing get request: " + ex);
            }
        }
    }
}
