/*
 * Builds the web-view application. It loads plugins and logs machine, process and account details.
 * It then reads the window list from the app manifest, creates the main window bound to its
 * scripting object, and later opens further windows by name. Each window gets a scripting object
 * made of utils, control and window delegate handlers. A secondary window's control handler also
 * receives the main window's control handler, so the main one must exist first. Failure to set up
 * the main window comes out of the constructor as an exception.
 */
using Newtonsoft.Json.Linq;
using Ixnevia.Troubleshooter.App.Plugins;
using Ixnevia.Troubleshooter.App.web_view.web_app.api;
using Ixnevia.Troubleshooter.App.web_view.web_app.api.delegate_handlers;
using Ixnevia.Troubleshooter.App.web_view.web_app.api.delegates;
using Ixnevia.Troubleshooter.App.web_view.web_app.manifest;
using Ixnevia.Troubleshooter.App.Helpers;
using Ixnevia.Troubleshooter.Plugin;
using Ixnevia.Troubleshooter.Plugin.Services;
using Ixnevia.Troubleshooter.Services;
using System;
using System.Collections.Specialized;
using System.Collections.Generic;
using System.Security.Principal;
using System.Linq;
using Ixnevia.Troubleshooter.App.Properties;

namespace Ixnevia.Troubleshooter.App.web_view
{
    public class WebViewController
    {
        private readonly AppManifest _manifest;
        private WindowWebView _mainWindow;
        private readonly IWindowWebViewDelegate _webViewDelegate;
        private readonly IIxneviaServiceProvider _serviceProvider;
        private readonly ILoggerService _logger;
        private readonly PluginsLoader _pluginsLoader;
        private readonly IEnumerable<ITroubleshooterPlugin> _plugins;
        private readonly MainPluginsController _mainPluginController;
        /// <summary>
        /// Manifest window entries keyed by name; the "index" entry is the main window and is
        /// filled by InitializeWindows.
        /// </summary>
        private Dictionary<string, AppManifestWindow> _windowsDictionary;
        /// <summary>
        /// Control handler of the main window, set while the main scripting object is built and
        /// passed to every window created by OpenWindow.
        /// </summary>
        private ScriptingObjectControlDelegateHandler _mainScriptingControl;
        private WebControlInputBlocker _webControlInputBlocker;

        /// <summary>
        /// Order matters: plugins are loaded before MainPluginsController wraps them, and
        /// InitializeWindows needs that controller for the main scripting object.
        /// </summary>
        public WebViewController(IWindowWebViewDelegate webViewDelegate)
        {
            _serviceProvider = ServiceProviderBootstrap.ServiceProvider;
            _logger = _serviceProvider.Resolve<ILoggerService>();
            _manifest = new AppManifest();
            _webViewDelegate = webViewDelegate;
            _pluginsLoader = new PluginsLoader(_serviceProvider);
            _plugins = _pluginsLoader.LoadPlugins(Settings.Default.PluginsDir, _serviceProvider);
            _mainPluginController = new MainPluginsController(_plugins);
            LogMachineDetails();
            LogRunningProcess();
            LogAccountInfo();

            if (!InitializeWindows())
            {
                throw new Exception("Error initialize webapp window");
            }
            // Started on the constructing thread; the blocker hooks the keyboard for the current
            // thread id, so it only sees keys sent to windows on this thread.
            _webControlInputBlocker = new WebControlInputBlocker();
            _webControlInputBlocker.Start();
        }

        private void LogRunningProcess()
        {
            try
            {
                _logger.Info("Starting logging of Running processes");
                // Sorted by name so the log lists processes alphabetically.
                var processList = System.Diagnostics.Process.GetProcesses().OrderBy(p=>p.ProcessName);
                foreach(var process in processList)
                {
                    // Reading one process's details can throw; catching per process logs the
                    // failure and moves on to the next entry.
                    try
                    {
                        _logger.Info($"{process.ProcessName}({process.Id})");
                    }
                    catch(Exception ex)
                    {
                        _logger.Error($"Exception while getting Running processes, {ex}");
                    }
                }
            }
            catch
            {
                
            }
            
        }

        public WindowWebView MainWindow
        {
            get { return _mainWindow; }
        }

        private void LogMachineDetails()
        {
            _logger.Info(
                $"Initializing Login Session " +
                $"({OSInfoHelper.GetOSInfo()}, {OSInfoHelper.DotNetVersion}, {OSInfoHelper.GetOsVerByKernelDllStr()})");
        }

        private void LogAccountInfo()
        {
            try
            {
                using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
                {
                    _logger.Info($"\nAccount name: {identity.Name}\n" +
                                $"IsSystemAccount: {(identity.IsSystem ? "true" : "false")}\n" +
                                $"IsAnonymous: {(identity.IsAnonymous ? "true" : "false")}\nIsGuest: {(identity.IsGuest ? "true" : "false")}\n" +
                                $"IsAuthenticated: {(identity.IsAuthenticated ? "true" : "false")}");

                }
            }
            catch (Exception ex)
            {
                _logger.Error("Failed to retrieve account info: " + ex);
            }
        }

        private bool InitializeWindows()
        {
            _windowsDictionary = _manifest.RetrieveWindows();

            if (_windowsDictionary == null)
            {
                _logger.Error("Fail to resolve windows from manifest");
                return false;
            }

            var mainWindowInfo = _windowsDictionary["index"];

            if (mainWindowInfo == null)
            {
                _logger.Error("Can't find |index| page");
                return false;
            }

            _mainWindow = new WindowWebView(_webViewDelegate);

            if (_mainWindow == null)
            {
                _logger.Error("Fail to create |index| page");
                return false;
            }

            // Must follow the creation of _mainWindow, because building the scripting object reads
            // _mainWindow.WebBrowser.
            var mainScriptingObject = CreateMainWindowScriptingObject();

            // The main window gets no URL parameters, so it navigates to its manifest file exactly
            // as written.
            if (!_mainWindow.InitializeWindow(mainWindowInfo, mainScriptingObject,null))
            {
                _logger.Error("Fail to initialize main window");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Opens a secondary window described in the manifest. "index" is refused because the main
        /// window is created once, in the constructor; unknown names are logged and ignored. The
        /// new window is not kept here; it shows itself once its document finishes loading. When
        /// args are given, they become the query string of the loaded URL.
        /// </summary>
        public void OpenWindow(string windowName, NameValueCollection args = null)
        {
            if (windowName == "index")
            {
                _logger.Error("Tried to open main window with OpenWindow()");
                return;
            }
            if (!_windowsDictionary.ContainsKey(windowName))
            {
                _logger.Error("Tried to open missing window " + windowName);
                return;
            }

            var window = new WindowWebView(_webViewDelegate);
            var windowScriptingObject = CreateScriptingObject(window);
            window.InitializeWindow(_windowsDictionary[windowName], windowScriptingObject, args);
        }

        private ScriptingObjectMain CreateMainWindowScriptingObject()
        {
            var windowUtilsHandler = new ScriptingObjectUtilsDelegateHandler("");
            // Null as the last argument marks this as the main control handler; secondary windows
            // receive _mainScriptingControl in that place.
            var windowControlHandler = new ScriptingObjectControlDelegateHandler(_mainWindow, _mainWindow.WebBrowser,_mainPluginController,null);
            _mainScriptingControl = windowControlHandler;
            var windowWindowHandler =
                new ScriptingObjectWindowDelegateHandler(_mainWindow.WebBrowser, _mainWindow, windowControlHandler);

            var delegates = new ScriptingObjectDelegates
            {
                WindowDelegate = windowWindowHandler,
                UtilsDelegate = windowUtilsHandler,
                ControlDelegate = windowControlHandler
            };

            return new ScriptingObjectMain(delegates);
        }

        /// <summary>
        /// Same shape as the main scripting object, but the control handler is linked to
        /// _mainScriptingControl, which stays null until CreateMainWindowScriptingObject has run.
        /// </summary>
        private object CreateScriptingObject(WindowWebView window)
        {
            var windowUtilsHandler = new ScriptingObjectUtilsDelegateHandler(string.Empty);
            var windowControlHandler = new ScriptingObjectControlDelegateHandler(window, window.WebBrowser,_mainPluginController,_mainScriptingControl);
            var windowWindowHandler =
                 new ScriptingObjectWindowDelegateHandler(window.WebBrowser, window, windowControlHandler);


            var delegates = new ScriptingObjectDelegates
            {
                UtilsDelegate = windowUtilsHandler,
                ControlDelegate = windowControlHandler,
                WindowDelegate = windowWindowHandler
            };

            return new ScriptingObjectMain(delegates);
        }
    }
}
