/*
 * Finds and removes Windows compatibility-mode entries for the product's executables, which are
 * stored as values in the current user's AppCompatFlags Layers registry key. The test reads the
 * install folder from the local machine registry, builds a full path for each name in
 * Constants.ExecutableNames, and records every path that has a Layers value in _flagsFound. The
 * fix deletes only the recorded paths, so it needs a test to have run first on the same instance.
 * Both paths report progress and completion through events and send failures to SentryReporter,
 * the logger and analytics.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Win32;
using Ixnevia.Troubleshooter.Plugin.Services;
using Ixnevia.Troubleshooter.Plugin.Event;
using Ixnevia.Troubleshooter.Plugin.Common;
using Ixnevia.Troubleshooter.Services;
using Ixnevia.Troubleshooter.Services.RegistryHelper;

namespace Ixnevia.Troubleshooter.Plugin.CompatibilityFlags
{
    public class OWCompatibilityFlagsRemover : IFixableTroubleshooterPlugin
    {
        private readonly ILoggerService _logger;
        private readonly IAnalyticsService _analyticsService;
        private readonly IRegistryService _registryService;

        public string Name => "Windows Compatibility Mode";
        public string Description => "Checks whether Ixnevia is set to run in \"Compatibility mode\".";
        public string IssueText => "Unable to resolve some issues,please export logs and contact support";
        public OrderPreference OrderPreference => OrderPreference.Machine;
        public Category Category => Category.Ixnevia;

        public event EventHandler<TestProgressEventArgs> TestProgressChanged;

        public event EventHandler<TestCompletedEventArgs> TestCompleted;
        public event EventHandler<TestCompletedEventArgs> FixCompleted;


        /// <summary>
        /// Shared state between test and fix: each check clears and refills it, and the fix only
        /// reads it. If no test has run, the fix loops over nothing and reports success.
        /// </summary>
        private List<string> _flagsFound = new List<string>();

        /// <summary>
        /// With a null resolver all three services stay null, and the first call that uses one
        /// fails.
        /// </summary>
        public OWCompatibilityFlagsRemover(IIxneviaServiceProvider serviceResolver)
        {
            _logger = serviceResolver?.Resolve<ILoggerService>();
            _analyticsService = serviceResolver?.Resolve<IAnalyticsService>();
            _registryService = serviceResolver?.Resolve<IRegistryService>();
        }

        public Task<TestResult> RunFixAsync()
        {
            return FixCompatibilityFlags();
        }

        /// <summary>
        /// CheckForCompatibilityFlags already raises its own 100% progress and TestCompleted, so
        /// this second 100% event arrives after completion.
        /// </summary>
        public async Task<TestResult> RunTestAsync()
        {
            var result = await CheckForCompatibilityFlags();

            TestProgressChanged?.Invoke(this,
                new TestProgressEventArgs(100, "Finished evaluating flags", "Test"));

            return result;
        }
        
        private async Task<TestResult> CheckForCompatibilityFlags()
        {
            TestResult result;
            try
            {
                var testResult = true;
                var message = "No Issues Detected";
                // Cleared so entries found by an earlier run are not deleted by a later fix.
                _flagsFound.Clear();
                TestProgressChanged?.Invoke(this, new TestProgressEventArgs(0, "Evaluating compatibility flags", "Test"));
                var installPath = await GetOwPath();
                foreach (var fileName in Constants.ExecutableNames)
                {
                    // Plain concatenation with no separator added, so the value name must match
                    // this exact string. If no install key was found, installPath is null and only
                    // the bare file name is looked up.
                    var launcherPath = installPath + fileName;
                    if (await CompatibilityFlagExists(launcherPath))
                    {
                        _flagsFound.Add(launcherPath);
                    }
                }

                // Any single flagged executable fails the test with IssueText.
                if (_flagsFound.Count > 0)
                {
                    testResult = false;
                    message = IssueText;
                }

                result = new TestResult(testResult, message);
            }
            catch (Exception e)
            {
                SentryReporter.Instance.Capture(e);
                _logger.Error($"Error while performing check - {Name} - {e} ");
                result = new TestResult(false, "Error while performing check");
                TrackException("RunTestAsync", this);
            }

            TestProgressChanged?.Invoke(this, new TestProgressEventArgs(100, "", "Test"));
            TestCompleted?.Invoke(this, new TestCompletedEventArgs(result));
            return result;
        }

        private async Task<TestResult> FixCompatibilityFlags()
        {
            TestResult fixResult;
            var message = "Fixing";
            try
            {
                TestProgressChanged?.Invoke(this, new TestProgressEventArgs(10, "Starting Fix", "Fix"));
                TestProgressChanged?.Invoke(this, new TestProgressEventArgs(0, message, "Fix"));
                // DeleteOwFlag catches its own exceptions; a failed deletion fails the fix.
                var success = true;
                foreach (var ixneviaFlag in _flagsFound)
                {
                    // Non-short-circuiting &= still awaits each deletion after a failure, so every
                    // recorded value is attempted and one failure makes the overall result false.
                    success &= await DeleteOwFlag(ixneviaFlag);
                }

                message = success ? "Issue has been resolved" : "Unable to resolve issue";
                fixResult = new TestResult(success, message);
            }
            catch (Exception e)
            {
                SentryReporter.Instance.Capture(e);
                message = "Unable to resolve issue";
                fixResult = new TestResult(false, message);
                _logger.Error($"{message} - {Name} - {e} ");
                TrackException("RunFixAsync", this);
            }

            TestProgressChanged?.Invoke(this, new TestProgressEventArgs(100, message, "Fix"));
            FixCompleted?.Invoke(this, new TestCompletedEventArgs(fixResult));

            return fixResult;
        }

        private async Task<bool> CompatibilityFlagExists(string launcherPath)
        {
            string keyPath = "Software\\Microsoft\\Windows NT\\CurrentVersion\\AppCompatFlags\\Layers";

            // Opens read-only; a missing Layers key means no flags exist at all.
            using var result = await _registryService.CurrentUserOpenKey(keyPath);
            if (result == null)
            {
                return false;
            }

            // The value's content is not inspected; any value named after the path counts as a
            // flag.
            return result.GetValue(launcherPath) != null;
        }

        private async Task<bool> DeleteOwFlag(string launcherPath)
        {
            try
            {
                string keyPath = "Software\\Microsoft\\Windows NT\\CurrentVersion\\AppCompatFlags\\Layers";

                using var result = await _registryService.CurrentUserOpenKeyWritable(keyPath);
                // A missing key or value throws here, and the catch turns that into false.
                result.DeleteValue(launcherPath);

                return true;
            }
            catch (Exception e)
            {
                SentryReporter.Instance.Capture(e);
                return false;
            }
        }

        private async Task<string> GetOwPath()
        {
            // Tries the Wow6432Node path first and falls back to the plain SOFTWARE path; both are
            // opened read-only. If neither opens, the method returns null.
            using var localMachineKey = await _registryService.LocalMachineOpenKey("SOFTWARE\\Wow6432Node\\Ixnevia", false) ??
                                         await _registryService.LocalMachineOpenKey("SOFTWARE\\Ixnevia", false);
            return localMachineKey?.GetValue("InstallFolder").ToString();
        }

        private void TrackException(string component, ITroubleshooterPlugin sender)
        {
            // For example, Name "Windows Compatibility Mode" with component "RunTestAsync" gives
            // "Windows-Compatibility-Mode.RunTestAsync".
            var locationOfError = sender.Name.Replace(' ', '-') + "." + component;
            _analyticsService.SendAnalytics(AnalyticsEventIds.ERROR_INTERNAL, locationOfError, true);
        }
    }
}
