/*
 * Acts as the delegate that web windows call back into, and as the entry point that runs the UI.
 * The constructor builds the WebViewController and logs and swallows any failure, so the
 * controller field can stay null. Run hands the main window to Application.Run, which runs the
 * message loop until that window closes.
 */
using Ixnevia.Troubleshooter.Plugin;
using Ixnevia.Troubleshooter.Plugin.Services;
using Ixnevia.Troubleshooter.Services;
using System;
using System.Collections.Specialized;
using System.Web;
using System.Windows.Forms;

namespace Ixnevia.Troubleshooter.App.web_view
{
#pragma warning disable CA1416 // Validate platform compatibility
    public class WindowManager : IWindowWebViewDelegate
    {
        private WebViewController _webViewController;
        private readonly IIxneviaServiceProvider ServiceProvider = ServiceProviderBootstrap.ServiceProvider;
        private readonly ILoggerService _logger;

        public WindowManager()
        {
            _logger = ServiceProvider.Resolve<ILoggerService>();
            InitializeWebViewController();
        }

        public void Run()
        {
            // A failed controller construction leaves the field null, and Run then returns without
            // starting a message loop.
            if (_webViewController != null)
            {
                if (_webViewController.MainWindow == null)
                {
                    _logger.Error("MainWindow null - a manifest.json issue?");
                    return;
                }
                Application.Run(_webViewController.MainWindow);
            }
        }

        private bool InitializeWebViewController()
        {
            try
            {
                _webViewController = new WebViewController(this);
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to initialize WebViewController" + ex);
                return false;
            }

            return true;
        }

        public void OpenWindow(string windowName)
        {
            // Any exception from opening a window, including one from a controller that never got
            // built, is logged here and not passed on to the caller.
            try
            {
                _webViewController.OpenWindow(windowName);
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to open window " + windowName + ex);
            }
        }

        public void OpenWindowWithParams(string windowName, string argsString)
        {
            try
            {
                // argsString is parsed as a URL query, e.g. "id=5&mode=full" gives keys id and
                // mode; the collection is later written back as a query string onto the window's
                // URL.
                NameValueCollection args = HttpUtility.ParseQueryString(argsString);
                _webViewController.OpenWindow(windowName, args);
            }
            catch (Exception ex)
            {
                _logger.Error($"Failed to open {windowName} with params {argsString} {ex}");
            }
        }

        public void OnFailedToLoadWebApp()
        {
            _logger.Error("failed to load web app - fallback to native");
        }

        /// <summary>
        /// Returns null until the controller exists; modal windows pass the result as the owner of
        /// ShowDialog.
        /// </summary>
        public WindowWebView GetMainWindow()
        {
            if (_webViewController == null)
            {
                return null;
            }

            return _webViewController.MainWindow;
        }
    }
}
