/*
 * Wraps each supplied plugin in a controller, tracks which ones the user selected, and runs tests
 * or fixes over that selection while reporting job start and finish to the front end as JSON
 * events. The IsSelected flag on each controller is the shared state: AddToSelection and
 * RemoveFromSelection set it, GetSelectedTroubleshooters reads it, and a completed test run clears
 * it. Tests run in three phases: First-preference plugins one at a time, then None-order plugins
 * together, then Last-order plugins only if no None test failed. Delegate must be assigned before
 * a job starts, because both jobs notify through it first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Ixnevia.Troubleshooter.Plugin;
using System.Threading.Tasks;
using Ixnevia.Troubleshooter.Services;
using Ixnevia.Troubleshooter.Plugin.Services;

namespace Ixnevia.Troubleshooter.App.Plugins
{
    public class MainPluginsController
    {
        private readonly IIxneviaServiceProvider _serviceProvider;
        private readonly IAnalyticsService _analyticsService;
        private readonly List<IPluginController> _pluginsControllers;
        private readonly ILoggerService _logger;

        private IEnumerable<ITroubleshooterPlugin> _plugins;

        /// <summary>
        /// Initialize uses _analyticsService and _logger without null checks, so
        /// ServiceProviderBootstrap.ServiceProvider must be set and able to resolve both before
        /// this runs.
        /// </summary>
        public MainPluginsController(IEnumerable<ITroubleshooterPlugin> plugins)
        {
            this._serviceProvider = ServiceProviderBootstrap.ServiceProvider;
            this._analyticsService = _serviceProvider?.Resolve<IAnalyticsService>();
            this._logger = _serviceProvider?.Resolve<ILoggerService>();
            this._pluginsControllers = new List<IPluginController>();
            Initialize(plugins);
        }

        private const string kJSCallbackJobFinished = "EVENT_JOB_FINISHED";
        private const string kJSCallbackJobStarted = "EVENT_JOB_STARTED";
        /* callback delegate to front end */
        private IJSCallbackDelegate _delegate;

        public IEnumerable<IPluginController> Plugins
        {
            get { return this._pluginsControllers; }
        }

        public IJSCallbackDelegate Delegate
        {
            get
            {
                return _delegate;
            }
            set
            {
                _delegate = value;
                // Pushes the callback into every plugin controller so their own events reach the
                // same front end; the controllers are created in the constructor, so none is
                // missed.
                foreach (var pluginController in _pluginsControllers)
                {
                    pluginController.Delegate = value;
                }
            }
        }

        /// <summary>
        /// Runs as async void: the caller regains control at the first await and learns of
        /// completion only through the finish event. Example with A (First, passes), B (None,
        /// fails) and C (Last) selected: A is awaited alone, B is started and fails, C is skipped,
        /// then the finish event fires and the selection is cleared.
        /// </summary>
        public async void TestForIssues()
        {
            NotifyJobStarted("Test");
            _logger.Info("Starting Tests");
            var testPlugins = new List<IPluginController>();
            var lastPlugins = new List<IPluginController>();

            var selectedTroubleshooters = GetSelectedTroubleshooters();
            bool failedTests = false;
            bool failedFirstTests = false;

            foreach (var plugin in selectedTroubleshooters)
            {
                this._logger.Info("Test start, " + plugin.Plugin.Name);
                try
                {
                    // First-preference plugins are awaited one by one inside the loop and never
                    // join the later batches. A failing result ends the job after the loop, but a
                    // test that throws is only logged and does not stop the later phases.
                    if (plugin.Plugin.OrderPreference == OrderPreference.First)
                    {
                        var test = await plugin.Test();
                        if (!test.Success)
                            failedFirstTests = true;
                        continue;
                    }
                    else if (plugin.Order == OrderPreference.None)
                    {
                        testPlugins.Add(plugin);
                    }
                    else if (plugin.Order == OrderPreference.Last)
                    {
                        lastPlugins.Add(plugin);
                    }
                }
                catch (Exception ex)
                {
                    // The exception is logged and reported, and the loop moves on to the next
                    // plugin.
                    SentryReporter.Instance.Capture(ex);
                    this._logger.Error($"Failed Test operation: {plugin.Plugin.Name} {ex.ToString()}");
                    this.TrackException("buttonTestIssues_Click", null);
                }
            }

            // When any First test fails, the job ends here with the finish event but without
            // clearing the selection.
            if (failedFirstTests)
            {
                NotifyJobFinished(PluginResult.Test);
                return;
            }

            try
            {
                // Select is lazy; Task.WhenAll enumerates it and starts every None-order test at
                // once. With no such plugins the await completes immediately with no results, and
                // the Last phase still runs.
                var testTasks = testPlugins.Select(plugin => plugin.Test());
                var tasksResults = await Task.WhenAll(testTasks);
                _logger.Info("All Tests completed");
                foreach (var testResult in tasksResults)
                {
                    if (!testResult.Success)
                    {
                        failedTests = true;
                    }
                }

                // Last-order tests run only when every None-order result succeeded; their own
                // results are awaited but not inspected. If any task faults, the await throws,
                // this block is skipped and the catch below logs it.
                if (!failedTests)
                {
                    var lastPluginsTestTasks = lastPlugins.Select(plugin => plugin.Test());
                    await Task.WhenAll(lastPluginsTestTasks);
                    _logger.Info("Last Tests completed");
                }
            }
            catch (Exception ex)
            {
                SentryReporter.Instance.Capture(ex);
                this._logger.Error($"Failed Test Job WhenAll: {ex.ToString()}");
                this.TrackException("buttonTestIssues_Click", null);
            }

            NotifyJobFinished(PluginResult.Test);
            this.clearSelection();
        }

        /// <summary>
        /// Starts fixes for selected plugins that are fixable and flagged RequiresFix, then waits
        /// for all of them together; unlike a test run, the selection is left as it is afterwards.
        /// </summary>
        public async void FixSelectedIssues()
        {
            NotifyJobStarted("Fix");
            this._logger.Info("Starting Fixes");
            var fixTasks = new List<Task>();
            var selectedTroubleshooters = GetSelectedTroubleshooters();

            foreach (var plugin in selectedTroubleshooters)
            {
                try
                {
                    if (plugin.Plugin is IFixableTroubleshooterPlugin fixablePlugin)
                    {
                        if (plugin.RequiresFix)
                        {
                            this._logger.Info(plugin.Plugin.Name + " Fix start");
                            // RunFixAsync is called on the plugin itself, not through its
                            // controller; a synchronous throw is caught per plugin, while a
                            // faulted task surfaces from the WhenAll below.
                            fixTasks.Add(fixablePlugin.RunFixAsync());
                        }
                    }
                }
                catch (Exception ex)
                {
                    SentryReporter.Instance.Capture(ex);
                    this._logger.Error($"Failed fix operation: {plugin.Plugin.Name} {ex.ToString()}");
                    this.TrackException("buttonFixIssues_Click", null);
                }
            }

            try
            {
                // WhenAll waits for every fix even if some fault, then rethrows one exception into
                // the catch; the finish event is sent either way.
                await Task.WhenAll(fixTasks.ToArray());
                _logger.Info("Fixes completed");
            }
            catch (Exception ex)
            {
                SentryReporter.Instance.Capture(ex);
                _logger.Error($"Failed to fix. Error: {ex}");
                TrackException("buttonFixIssues_Click", null);
            }

            NotifyJobFinished(PluginResult.Fix);
        }

        public void AddToSelection(string pluginName)
        {
            this._logger.Info("Adding " + pluginName + " to selection ");
            // First throws InvalidOperationException when no controller has that name, and with
            // duplicate names only the first match changes; the type pattern only rules out a null
            // element.
            if (this._pluginsControllers.First(x => x.Plugin.Name == pluginName) is IPluginController pluginHandler)
            {
                pluginHandler.IsSelected = true;
            }
        }

        public void RemoveFromSelection(string pluginName)
        {
            this._logger.Info("Removing " + pluginName + " from selection ");
            if (this._pluginsControllers.First(x => x.Plugin.Name == pluginName) is IPluginController pluginHandler)
            {
                pluginHandler.IsSelected = false;
            }
        }

        private void NotifyJobFinished(string pluginResult)
        {
            // The payload is a one-element array holding a JSON string; for example,
            // NotifyJobStarted("Test") sends {"testResult":"Test"}. Both notifiers throw if
            // Delegate was never set.
            this.Delegate.OnEvent(kJSCallbackJobFinished, new[] { JsonConvert.SerializeObject(new { testResult = pluginResult }) });
        }

        private void NotifyJobStarted(string pluginResult)
        {
            this.Delegate.OnEvent(kJSCallbackJobStarted, new[] { JsonConvert.SerializeObject(new { testResult = pluginResult }) });
        }

        private void Initialize(IEnumerable<ITroubleshooterPlugin> plugins)
        {
            this._analyticsService.SendAnalytics(AnalyticsEventIds.TOOL_OPEN, String.Empty, true);
            var args = Environment.GetCommandLineArgs();
            this._logger.Info("launch arguments: " + string.Join(", ", args));
            // Enumerable.Contains on the argument array needs an exact, case-sensitive match of a
            // whole argument.
            if (args.Contains("/machineConfigPatched"))
            {
                this._analyticsService.SendAnalytics(AnalyticsEventIds.MACHINE_CONFIG_PATCHED, "", true);
            }

            this._plugins = plugins;
            foreach (var plugin in this._plugins)
            {
                // The list keeps the enumeration order, which later becomes the id order reported
                // to the page.
                IPluginController controller = new PluginController(plugin);
                this._pluginsControllers.Add(controller);
            }
        }

        /// <summary>
        /// Lazily filtered: the flags are read when the result is enumerated, not when this is
        /// called.
        /// </summary>
        private IEnumerable<IPluginController> GetSelectedTroubleshooters() => _pluginsControllers.Where(x => x.IsSelected);

        private void clearSelection()
        {
            this._pluginsControllers.ForEach(plugin => plugin.IsSelected = false);
        }

        private void TrackException(string component, ITroubleshooterPlugin sender)
        {
            // With a null sender the name part is null, and concatenation treats it as empty,
            // giving ".buttonTestIssues_Click"; a sender named "Disk Check" would give
            // "Disk-Check.buttonTestIssues_Click".
            var sendAnalyticsEvent = sender?.Name.Replace(' ', '-') + "." + component;
            this._analyticsService.SendAnalytics(AnalyticsEventIds.ERROR_INTERNAL, sendAnalyticsEvent, true);
        }
    }
}
