/*
 * A troubleshooter plugin that looks for the Image File Execution Options subkeys built in
 * OWRegKeyPaths under the local machine hive and deletes them when asked to fix. A test run
 * records every path it finds in _flagsFound. A later fix deletes only those recorded paths and
 * then empties the list, so a fix only acts after a test on the same instance. Both runs raise
 * progress events, and in their finally blocks they raise a final progress event and a completion
 * event. Exceptions are sent to Sentry, logged and tracked in analytics, and turned into a failed
 * result.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Ixnevia.Troubleshooter.Plugin.Event;
using Ixnevia.Troubleshooter.Plugin.Services;
using Ixnevia.Troubleshooter.Services;
using Ixnevia.Troubleshooter.Services.RegistryHelper;
using AntivirusFlagRemover;

namespace Ixnevia.Troubleshooter.Plugin.AntivirusFlagRemover
{
    public class OWFlagRemover : IFixableTroubleshooterPlugin
    {
        private readonly ILoggerService _logger;
        private readonly IAnalyticsService _analyticsService;
        private readonly IRegistryService _registryService;

        public string Name => "Anti-virus";
        public string Description => "Checked if Ixnevia is flagged in registry by an Antivirus";
        public string IssueText => "Your anti-virus might block Ixnevia, please make sure Ixnevia is added to the anti-virus white list";
        public OrderPreference OrderPreference => OrderPreference.NoPreference;
        public Category Category => Category.Ixnevia;
        public event EventHandler<TestProgressEventArgs> TestProgressChanged;
        public event EventHandler<TestCompletedEventArgs> TestCompleted;
        public event EventHandler<TestCompletedEventArgs> FixCompleted;

        /// <summary>
        /// Shared state between the two runs: filled by the test and consumed and emptied by the
        /// fix.
        /// </summary>
        private List<string> _flagsFound = new List<string>();

        public OWFlagRemover(IIxneviaServiceProvider serviceResolver)
        {
            // With a null resolver, all three services stay null.
            _logger = serviceResolver?.Resolve<ILoggerService>();
            _analyticsService = serviceResolver?.Resolve<IAnalyticsService>();
            _registryService = serviceResolver?.Resolve<IRegistryService>();
        }

        public Task<TestResult> RunFixAsync()
        {
            return FixAntivirusOwFlags();
        }

        public async Task<TestResult> RunTestAsync()
        {
            return await CheckForAntivirusOwFlags();
        }

        private async Task<TestResult> FixAntivirusOwFlags()
        {
            // Declared outside the try so the finally block can pass the result to FixCompleted.
            TestResult testResult = null;
            try
            {
                TestProgressChanged?.Invoke(this, new TestProgressEventArgs(10, "Starting Fix", "Fix"));

                var result = true;
                var message = "";

                foreach (var regVal in _flagsFound)
                {
                    // Checks again before deleting, because a recorded key may already be gone; a
                    // missing key is not counted as a failure.
                    var exists = await OwFlagExists(regVal);
                    // A key that cannot be deleted fails the fix.
                    if(exists && !await DeleteOwFlag(regVal))
                    {
                        result = false;
                        message = "Unable to resolve issue";
                    }
                }

                // A second fix without a new test finds an empty list and reports success.
                _flagsFound.Clear();

                testResult = new TestResult(result, message);
                return testResult;
            }
            catch (Exception e)
            {
                SentryReporter.Instance.Capture(e);
                testResult = new TestResult(false, "Unable to resolve issue");
                _logger.Error($"Unable to resolve issue - {Name} - {e} ");
                TrackException(nameof(FixAntivirusOwFlags), this);
                return testResult;
            }
            finally
            {
                TestProgressChanged?.Invoke(this, new TestProgressEventArgs(100, "", "Fix"));
                FixCompleted?.Invoke(this, new TestCompletedEventArgs(testResult));
            }
        }

        private async Task<TestResult> CheckForAntivirusOwFlags()
        {
            var message = "No Issues Detected";
            TestResult testResult = null;
            
            try
            {
                var result = true;

                // Drops paths recorded by an earlier run so only this run's findings reach the
                // fix.
                _flagsFound.Clear();

                int numPaths = OWRegKeyPaths.RegPathsArray.Length;

                foreach (string regVal in OWRegKeyPaths.RegPathsArray)
                {
                    
                    var exists = await OwFlagExists(regVal);
                    if(exists)
                    {
                        _flagsFound.Add(regVal);
                        _logger.Error("AV flag found at registry path " + regVal);
                    }

                    // Integer division before subtraction: with four paths the values are
                    // 100/4-1=24, then 32, 49 and 99 as numPaths drops to 1.
                    TestProgressChanged?.Invoke(this, new TestProgressEventArgs(100 / numPaths - 1, "Test complete", "Test"));
                    numPaths--;
                }

                // Any single found key makes the whole test fail with IssueText as its message.
                if (_flagsFound.Count > 0)
                {
                    result = false;
                    message = IssueText;
                }

                testResult = new TestResult(result, message);
                return testResult;
            }
            catch (Exception e)
            {
                SentryReporter.Instance.Capture(e);
                testResult = new TestResult(false, "Error while performing check");
                _logger.Error($"Error while performing check - {Name} - {e} ");
                TrackException(nameof(CheckForAntivirusOwFlags), this);
                return testResult;
            }
            finally
            {
                // Runs on success and on error, so listeners always get 100 and a completion
                // event.
                TestProgressChanged?.Invoke(this, new TestProgressEventArgs(100, message, "Test"));
                TestCompleted?.Invoke(this, new TestCompletedEventArgs(testResult));
            }
        }

        private async Task<bool> OwFlagExists(string owRegKey)
        {
            // Existence is judged only by whether the service returns a key object; the opened key
            // is disposed when the method returns.
            using var regKey = await _registryService.LocalMachineOpenKey(owRegKey, false);

            return (regKey != null);
        }

        private async Task<bool> DeleteOwFlag(string owRegKey)
        {
            _logger.Info("Deleteing registry key " + owRegKey);
            // Removes the key with everything below it; the returned bool is what the fix uses to
            // mark failure.
            return await _registryService.LocalMachineDeleteSubTree(owRegKey);
        }

        private void TrackException(string component, ITroubleshooterPlugin sender)
        {
            // Spaces become hyphens, so a tracked location reads like
            // "Anti-virus.FixAntivirusOwFlags".
            var pluginName = sender.Name.Replace(' ', '-');
            var trackedLocation = $"{pluginName}.{component}";
            _analyticsService.SendAnalytics(AnalyticsEventIds.ERROR_INTERNAL, trackedLocation, true);
        }
    }
}
