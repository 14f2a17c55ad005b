using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Ixnevia.Troubleshooter.App.web_view
{
    /// <summary>
    /// The WebBrowser that raises NavigateError, which the browser reports through its
    /// DWebBrowserEvents2 events but the plain control does not expose.
    /// </summary>
    public class WebBrowserExtended : WebBrowser
    {
        private AxHost.ConnectionPointCookie _cookie;
        private WebBrowserExtendedEvents _events;

        public event WebBrowserNavigateErrorEventHandler NavigateError;

        protected override void CreateSink()
        {
            base.CreateSink();
            _events = new WebBrowserExtendedEvents(this);
            _cookie = new AxHost.ConnectionPointCookie(ActiveXInstance, _events, typeof(DWebBrowserEvents2));
        }

        protected override void DetachSink()
        {
            if (_cookie != null)
            {
                _cookie.Disconnect();
                _cookie = null;
            }

            base.DetachSink();
        }

        protected virtual void OnNavigateError(WebBrowserNavigateErrorEventArgs e)
        {
            NavigateError?.Invoke(this, e);
        }

        private class WebBrowserExtendedEvents : StandardOleMarshalObject, DWebBrowserEvents2
        {
            private readonly WebBrowserExtended _browser;

            public WebBrowserExtendedEvents(WebBrowserExtended browser)
            {
                _browser = browser;
            }

            public void NavigateError(object pDisp, ref object url, ref object frame, ref object statusCode, ref bool cancel)
            {
                var e = new WebBrowserNavigateErrorEventArgs((string)url, (string)frame, (int)statusCode, cancel);
                _browser.OnNavigateError(e);
                cancel = e.Cancel;
            }
        }
    }
}
