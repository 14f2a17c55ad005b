/*
 * Delegate type for handlers of web-browser navigation-error events.
 */
using Ixnevia.Troubleshooter.Services;

namespace Ixnevia.Troubleshooter.App.web_view
{
    public delegate void WebBrowserNavigateErrorEventHandler(object sender, WebBrowserNavigateErrorEventArgs e);
}
