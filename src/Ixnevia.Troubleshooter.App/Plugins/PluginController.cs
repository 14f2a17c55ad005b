/*
 * Wraps one troubleshooter plug-in, runs its test and fix, and relays progress and results to the
 * IJSCallbackDelegate as JSON strings. The constructor subscribes to the plug-in's progress and
 * test-completion events, and to fix completion when the plug-in is fixable. Those handlers update
 * the state flags, log, send analytics, forward a payload and raise TestCompleted. Test and Fix
 * only start the work, so the flags change when the plug-in raises its events. Delegate must be
 * set before Test runs or the plug-in raises events, because every handler calls it directly.
 */
using System;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Ixnevia.Troubleshooter.Plugin;
using Ixnevia.Troubleshooter.Plugin.Event;
using Ixnevia.Troubleshooter.Plugin.Services;
using Ixnevia.Troubleshooter.Services;
using Ixnevia.Troubleshooter.Services.Analytics;

namespace Ixnevia.Troubleshooter.App.Plugins
{
    /// <summary>
    /// These values go into the functionality field of each payload and tell a test apart from a
    /// fix.
    /// </summary>
    public static class PluginResult
    {
        public static readonly string Test = "Test";
        public static readonly string Fix = "Fix";
    }

    internal class PluginController : IPluginController
    {
        private readonly IFixableTroubleshooterPlugin _fixablePlugin;

        private readonly IIxneviaServiceProvider _serviceProvider;

        private readonly IAnalyticsService _analyticsService;

        private readonly ILoggerService _logger;

        /// <summary>
        /// Backs IsSelected, so a new controller starts selected.
        /// </summary>
        private bool checkBoxSelected = true;

        public event EventHandler TestCompleted;

        public bool RequiresFix { get; set; }

        /// <summary>
        /// Holds the inverse of the last test's Success, so true means the test failed. Only
        /// OnTestCompleted sets it.
        /// </summary>
        public bool TestResult { get; set; }

        public bool Fixable { get; set; }

        public bool Tested { get; set; }

        public bool FixPerformed { get; set; }

        public bool FixSuccess { get; set; }

        public TestResult Result { get; set; }

        /// <summary>
        /// The same event name is used for the test start notice and for the test and fix
        /// completion payloads.
        /// </summary>
        private const string kJSCallbackJobFinished = "EVENT_JOB_FINISHED";

        private const string kJSCallbackProgress = "EVENT_PROGRESS_CHANGED";

        public IJSCallbackDelegate Delegate { get; set; }

        public OrderPreference Order { get; }

        private ITroubleshooterPlugin _plugin;

        public bool IsSelected
        {
            get => checkBoxSelected;
            set => checkBoxSelected = value;
        }

        public ITroubleshooterPlugin Plugin
        {
            get => _plugin;
            set => _plugin = value;
        }

        public PluginController(ITroubleshooterPlugin plugin)
        {
            _plugin = plugin;

            // Services come from the static bootstrap provider, not from a constructor argument.
            // If that provider is null, both fields stay null.
            _serviceProvider = ServiceProviderBootstrap.ServiceProvider;
            _analyticsService = _serviceProvider?.Resolve<IAnalyticsService>();
            _logger = _serviceProvider?.Resolve<ILoggerService>();

            plugin.TestProgressChanged += ProgressChanged;
            plugin.TestCompleted += OnTestCompleted;
            Order = plugin.OrderPreference;
            FixPerformed = false;
            // FixSuccess starts true, and only a completed fix can set it to false.
            FixSuccess = true;

            // For any other plug-in, Fixable stays false and no fix-completion handler is
            // attached.
            if (plugin is IFixableTroubleshooterPlugin)
            {
                Fixable = true;
                _fixablePlugin = (IFixableTroubleshooterPlugin)plugin;
                _fixablePlugin.FixCompleted += OnFixCompleted;
            }
        }

        /// <summary>
        /// This is async void, so callers cannot await it, and the outcome arrives through
        /// OnFixCompleted. Errors from RunFixAsync are caught, reported and tracked as
        /// buttonFix_Click. For a plug-in that is not fixable it only logs.
        /// </summary>
        public async void Fix()
        {
            try
            {
                _logger.Info("Fix clicked, " + Plugin.Name);

                if (Plugin is IFixableTroubleshooterPlugin fixable)
                {
                    await fixable.RunFixAsync();
                }
            }
            catch (Exception exception)
            {
                SentryReporter.Instance.Capture(exception);
                _logger.Error($"Exception during fix, Detiails: {exception}");
                TrackException("buttonFix_Click", Plugin);
            }
        }

        public async Task<TestResult> Test()
        {
            try
            {
                // Set first, so Tested is true even when the test throws.
                Tested = true;

                _logger.Info("Test clicked, " + Plugin.Name);
                // The start notice reuses the job-finished event name and is marked by status
                // "start", a field that completion payloads do not have.
                Delegate.OnEvent(kJSCallbackJobFinished, new object[] {
                    JsonConvert.SerializeObject(new
                    {
                        status = "start",
                        functionality = PluginResult.Test,
                        plugin = Plugin.Name
                    })
                });
                return await Plugin.RunTestAsync();
            }
            catch (Exception exception)
            {
                SentryReporter.Instance.Capture(exception);
                _logger.Error($"Exception during test, Detiails: {exception}");
                TrackException("buttonTest_Click", Plugin);
                // A test that throws yields an unsuccessful result with null details instead of an
                // exception.
                return new TestResult(false, null);
            }
        }

        public void NotifyEvent(string eventName, object[] args)
        {
            Delegate.OnEvent(eventName, args);
        }

        /// <summary>
        /// Forwards each progress report as a JSON payload. Exceptions are reported and logged
        /// here, so they never reach the plug-in raising the event.
        /// </summary>
        private void ProgressChanged(object sender, TestProgressEventArgs e)
        {
            try
            {
                var plugin = (ITroubleshooterPlugin)sender;
                _logger.Info("Progress changed: " + plugin.Name + ", type: " + e.Type + " " + $"progress:{e.Progress}, message: {e.Message}");

                Delegate.OnEvent(kJSCallbackProgress, new object[] {
                    JsonConvert.SerializeObject(new
                    {
                        plugin = plugin.Name,
                        progress = e.Progress,
                        message = e.Message,
                        type = e.Type
                    })
                });
            }
            catch (Exception exception)
            {
                SentryReporter.Instance.Capture(exception);
                _logger.Error($"Error while updating progress: {exception}");
            }
        }

        /// <summary>
        /// There is no try/catch here, so an exception escapes into the plug-in that raised the
        /// event. Result and the flags are set before the delegate call and the TestCompleted
        /// event, so both see the new state.
        /// </summary>
        private void OnTestCompleted(object sender, TestCompletedEventArgs e)
        {
            Result = e.TestResult;
            SendResultToLogger("Test complete", sender, e);
            PerformTestTrackingEvent(sender, e);

            TestResult = !e.TestResult.Success;
            RequiresFix = !e.TestResult.Success;

            var plugin = (ITroubleshooterPlugin)sender;

            Delegate.OnEvent(kJSCallbackJobFinished, new object[] {
                JsonConvert.SerializeObject(new
                {
                    plugin = plugin.Name,
                    success = e.TestResult.Success,
                    details = e.TestResult.Details,
                    functionality = PluginResult.Test
                })
            });

            TestCompleted?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Fix outcomes arrive as TestCompletedEventArgs. Unlike OnTestCompleted, this raises
        /// TestCompleted before the delegate payload is sent.
        /// </summary>
        private void OnFixCompleted(object sender, TestCompletedEventArgs e)
        {
            FixPerformed = true;
            var plugin = (ITroubleshooterPlugin)sender;
            SendResultToLogger("Fix complete", sender, e);
            PerformFixTrackingEvent(sender, e);

            RequiresFix = !e.TestResult.Success;
            FixSuccess = e.TestResult.Success;

            TestCompleted?.Invoke(this, EventArgs.Empty);

            Delegate.OnEvent(kJSCallbackJobFinished, new object[] {
                JsonConvert.SerializeObject(new
                {
                    plugin = plugin.Name,
                    success = e.TestResult.Success,
                    details = e.TestResult.Details,
                    functionality = PluginResult.Fix
                })
            });
        }

        private void PerformTestTrackingEvent(object sender, TestCompletedEventArgs e)
        {
            // The component is the plug-in name with spaces turned to dashes, plus the outcome.
            // For example, "Disk Check" passing gives "Disk-Check.True".
            var component = $"{((ITroubleshooterPlugin)sender).Name.Replace(' ', '-')}.{e.TestResult.Success}";
            _analyticsService.SendAnalytics((int)TrackingKinds.Test, component, true);
        }

        private void PerformFixTrackingEvent(object sender, TestCompletedEventArgs e)
        {
            var component = $"{((ITroubleshooterPlugin)sender).Name.Replace(' ', '-')}.{e.TestResult.Success}";
            _analyticsService.SendAnalytics((int)TrackingKinds.Fix, component, true);
        }

        private void SendResultToLogger(string message, object sender, TestCompletedEventArgs e)
        {
            var plugin = (ITroubleshooterPlugin)sender;
            var success = e.TestResult.Success ? "Success" : "Failed";
            var output = $"{message}, {plugin.Name}, result = {success}, details = {e.TestResult.Details}";

            // Failures are logged at error level and successes at info level.
            if (e.TestResult.Success)
            {
                _logger.Info(output);
            }
            else
            {
                _logger.Error(output);
            }
        }

        /// <summary>
        /// Tags the failing action with the plug-in name and sends it as an internal error. For
        /// example, "Disk Check" with buttonTest_Click gives "Disk-Check.buttonTest_Click".
        /// </summary>
        private void TrackException(string component, ITroubleshooterPlugin sender)
        {
            var componentName = $"{sender.Name.Replace(' ', '-')}.{component}";

            _analyticsService.SendAnalytics(AnalyticsEventIds.ERROR_INTERNAL, componentName, true);
        }
    }
}
