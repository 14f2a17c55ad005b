/*
 * Implements the page's control API over a MainPluginsController and also acts as that
 * controller's event sink and as the closing controller for its window. Events are delivered by
 * calling a global script function of the same name in the hosted browser on the UI thread. A
 * handler whose window text is "summary" is built with the main window's handler and forwards
 * events, retest requests and its own closing to it, which keeps the main page in step with the
 * summary page. The first-test flag starts true and is cleared on any retest request.
 */
using System.Linq;
using Newtonsoft.Json;
using Ixnevia.Troubleshooter.App.Helpers;
using Ixnevia.Troubleshooter.App.Plugins;
using Ixnevia.Troubleshooter.App.web_view.web_app.api.delegates;
using Ixnevia.Troubleshooter.Plugin;
using Ixnevia.Troubleshooter.Services;
using Ixnevia.Troubleshooter.Plugin.Services;
using System.Windows.Forms;

namespace Ixnevia.Troubleshooter.App.web_view.web_app.api.delegate_handlers
{
    public class ScriptingObjectControlDelegateHandler : IScriptingObjectControlDelegate, IJSCallbackDelegate, IWindowClosingController
    {
        private const string kJSCallbackError = "OWTROUBELSHOOTER_EVENT_ERROR";
        private const string kJSCallbackRetestRequested = "EVENT_RETEST_ISSUES";
        private const string kEventSummaryWindowClosed = "EVENT_QUERY_CLOSE_WINDOW";
        /// <summary>
        /// When this handler belongs to the summary window, this holds the main window's handler.
        /// </summary>
        private readonly IJSCallbackDelegate _mainControl;
        private readonly WebBrowser _webBrowser;
        private readonly WindowBase _window;
        private MainPluginsController _pluginsController;
        private readonly IIxneviaServiceProvider _serviceProvider = ServiceProviderBootstrap.ServiceProvider;
        private bool _firstTimeTest = true;
        private ILogCollectorService _logCollector;
        private IAnalyticsService _analyticsService;
        private ILoggerService _logger;

        /* just let track if callback with user questioning is disabled */
        private bool _disableUserQueryOnClosing = false;

        public bool IsFirstTimeTest
        {
            get { return _firstTimeTest; }
            set { _firstTimeTest = value; }
        }

        public ScriptingObjectControlDelegateHandler(WindowBase window, WebBrowser webBrowser, MainPluginsController mainPluginController, ScriptingObjectControlDelegateHandler mainController = null)
        {
	        _logger = _serviceProvider?.Resolve<ILoggerService>();
			_logCollector = _serviceProvider?.Resolve<ILogCollectorService>();
			_analyticsService = _serviceProvider?.Resolve<IAnalyticsService>();
			this._pluginsController = mainPluginController;
            // Registering here makes this handler the controller's only callback target and
            // replaces any handler registered earlier with the same controller.
            _pluginsController.Delegate = this;
            this._webBrowser = webBrowser;
            this._mainControl = mainController;
            this._window = window;
        }

        public void OnEvent(string eventName, object[] args)
        {
            // A summary window forwards the event to the main handler first and still delivers it
            // to its own page below.
            if (_window.Text == "summary")
            {
                _mainControl.OnEvent(eventName, args);
            }

            // A missing, disposed or handle-less browser cannot take Invoke, so the event is
            // dropped without logging.
            if (this._webBrowser == null || this._webBrowser.IsDisposed || !this._webBrowser.IsHandleCreated)
            {
                return;
            }

            try
            {
                // Invoke runs the call on the browser's UI thread and blocks the caller until it
                // finishes; InvokeScript calls the page function named eventName with args as its
                // arguments. Errors inside or around the marshalled call are logged, not rethrown.
                _webBrowser.Invoke((MethodInvoker)(() =>
                    {
                        try
                        {
                            // Once closing app, the document goes as null, but have few reports about error while sending it
                            // meaning document wasn't null during the is check but went as null before sending the script.
                            if (_webBrowser.Document == null)
                            {
                                return;
                            }

                            _webBrowser.Document.InvokeScript(eventName, args);
                        }
                        catch (System.Exception e)
                        {
                            _logger.Error($"Error while invoking browser script {e}");
                        }
                    }));
            }
            catch (System.Exception e)
            {
                _logger.Error($"Error while invoking browser script {e}");
            }
        }

        public void OnError(int errorCode, System.Collections.Generic.Dictionary<string, string> extra = null)
        {
            // Only the error code reaches the page; extra is not used.
            OnEvent(kJSCallbackError, new object[] { errorCode });
        }

        public bool OnQueryClosing(out bool queryUser)
        {
            // This method returns true on every path, so it never vetoes closing. queryUser stays
            // true unless user queries on closing are disabled, in which case the window closes
            // without asking the page.
            queryUser = true;

            if (_disableUserQueryOnClosing)
            {
                queryUser = false;
            }

            return true;
        }

        public void OnBeforeClosing()
        {
            // Only a modal summary window tells the main handler that it closed, using the same
            // event name the window handler uses to ask a page about closing.
            if (_window.Modal && _window.Text == "summary")
            {
                _mainControl.OnEvent(kEventSummaryWindowClosed, new object[] { });
            }
        }

        public void SendLogs()
        {
            // Log collection runs on the thread pool and this returns at once; the task is not
            // awaited, so failures are not seen here.
            System.Threading.Tasks.Task.Run(() =>
            {
                _logCollector.CollectLogs(false);
            });
        }

        public string GetPlugins()
        {
            // Plugins is enumerated twice, once for the size and once in the loop; both walk the
            // same list, so the array is filled exactly.
            var plugins = new object[_pluginsController.Plugins.Count()];
            var idCounter = 0;

            foreach (var plugin in this._pluginsController.Plugins)
            {
                // The postfix increment stores the current index as id before advancing, so with
                // two plugins the ids are 0 and 1 and match the array positions.
                plugins[idCounter] = new
                {
                    id = idCounter++,
                    name = plugin.Plugin.Name,
                    description = plugin.Plugin.Description,
                    selected = plugin.IsSelected,
                    requiresFix = plugin.RequiresFix,
                    fixable = plugin.Fixable,
                    order = plugin.Order,
                    tested = plugin.Tested,
                    result = plugin.Result,
                    fixPerformed = plugin.FixPerformed,
                    fixSuccess = plugin.FixSuccess
                };
            }

            return JsonConvert.SerializeObject(plugins);
        }

        public void TestForIssues()
        {
            // MainPluginsController.TestForIssues is async void, so this returns before the tests
            // finish; the page learns the outcome from the job-finished event.
            this._pluginsController.TestForIssues();
        }

        public void FixIssues()
        {
            this._pluginsController.FixSelectedIssues();
        }

        public void AddToSelection(string pluginName)
        {
            this._pluginsController.AddToSelection(pluginName);
        }

        public void RemoveFromSelection(string pluginName)
        {
            this._pluginsController.RemoveFromSelection(pluginName);
        }

        public void RetestForIssues()
        {
            _analyticsService.SendAnalytics(AnalyticsEventIds.RETEST_CLICKED, "", true);
            // Clears the flag both here and, for a summary window, on the main handler, so both
            // pages report a retest.
            _firstTimeTest = false;
            // The main window's own handler has no main control.
            if (_mainControl != null)
            {
                _mainControl.IsFirstTimeTest = false;
            }

            if (_window.Text == "summary")
            {
                // Asks the main page to start the retest; the arguments are null, so the script
                // function receives none.
                _mainControl.OnEvent(kJSCallbackRetestRequested, null);
            }
        }

        public void LaunchElectronApp(string exePath)
        {
            try
            {
                // Starts the process only for a non-empty path to an existing file. Otherwise, or
                // if starting throws, the failure is logged and the call returns normally.
                if (!string.IsNullOrEmpty(exePath) && System.IO.File.Exists(exePath))
                {
                    _logger.Info("LaunchElectronApp: " + exePath);
                    System.Diagnostics.Process.Start(exePath);
                }
                else
                {
                    _logger.Error("LaunchElectronApp: path not found: " + exePath);
                }
            }
            catch (System.Exception ex)
            {
                _logger.Error($"LaunchElectronApp failed: {ex}");
            }
        }

        public void ReportFinishResult(bool success)
        {
            // The analytics value is "Success" or "Fail".
            var result = success ? "Success" : "Fail";
            _analyticsService.SendAnalytics(AnalyticsEventIds.FINALIZED_TEST, result, true);
        }
    }
}
