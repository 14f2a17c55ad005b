/*
 * Holds the details of a failed navigation: URL, target frame, status code and a Cancel flag, each
 * readable and writable. WindowWebView treats a non-empty Frame as a subframe failure and only
 * logs it. For a top-level failure in a visible window it sets Cancel to true.
 */
using System;

namespace Ixnevia.Troubleshooter.App.web_view
{
    public class WebBrowserNavigateErrorEventArgs : EventArgs
    {
        private string urlValue;
        private string frameValue;
        private int statusCodeValue;
        private bool cancelValue;

        public WebBrowserNavigateErrorEventArgs(string url, string frame, int statusCode, bool cancel)
        {
            urlValue = url;
            frameValue = frame;
            statusCodeValue = statusCode;
            cancelValue = cancel;
        }

        public string Url
        {
            get
            {
                return urlValue;
            }
            set
            {
                urlValue = value;
            }
        }

        public string Frame
        {
            get
            {
                return frameValue;
            }
            set
            {
                frameValue = value;
            }
        }

        public int StatusCode
        {
            get
            {
                return statusCodeValue;
            }
            set
            {
                statusCodeValue = value;
            }
        }

        /// <summary>
        /// Starts with the value passed to the constructor; a handler may overwrite it.
        /// </summary>
        public bool Cancel
        {
            get
            {
                return cancelValue;
            }
            set
            {
                cancelValue = value;
            }
        }
    }
}
