/*
 * Checks whether the WebView2 Runtime is present by reading a product version from EdgeUpdate
 * registry keys, and repairs a missing install by downloading a bootstrapper and running it
 * silently. RunTestAsync and RunFixAsync each report progress through TestProgressChanged and
 * finish by raising a completion event (TestCompleted or FixCompleted) carrying the TestResult
 * they return. Both paths share the services resolved in the constructor: logger, analytics, file
 * system, process runner and signature checker. An exception in either path is reported, logged
 * and tracked, then turned into a failed result instead of being rethrown.
 */
using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using Microsoft.Win32;
using Ixnevia.Troubleshooter.Plugin.Event;
using Ixnevia.Troubleshooter.Plugin.Services;
using Ixnevia.Troubleshooter.Services;
using Ixnevia.Troubleshooter.Services.FileSystem;
using Ixnevia.Troubleshooter.Services.ProcessHelper;

namespace Ixnevia.Troubleshooter.Plugin.WebView2Checker
{
    public class WebView2Checker : IFixableTroubleshooterPlugin
    {
        private const string kWebView2Guid = "{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}";
        private const string kBootstrapperUrl = "https://go.microsoft.com/fwlink/p/?LinkId=2124703";
        /// <summary>
        /// Event id that TrackException sends for every exception caught in the test or the fix.
        /// </summary>
        private const int kExceptionAnalyticsId = AnalyticsEventIds.ERROR_INTERNAL;

        private readonly ILoggerService _logger;
        private readonly IAnalyticsService _analyticsService;
        private readonly IFileSystemService _fileSystemService;
        private readonly IProcessHelperService _processHelperService;
        private readonly ISignatureHelperService _signatureHelper;

        public string Name => "WebView2 Runtime";
        public string Description => "Verifies that Microsoft WebView2 Runtime is installed";
        public Category Category => Category.Ixnevia;
        public OrderPreference OrderPreference => OrderPreference.Ixnevia;
        public string IssueText => "Microsoft WebView2 Runtime is not installed";

        public event EventHandler<TestCompletedEventArgs> FixCompleted;
        public event EventHandler<TestProgressEventArgs> TestProgressChanged;
        public event EventHandler<TestCompletedEventArgs> TestCompleted;

        /// <summary>
        /// Single fixed location under the machine-wide application data folder, used for the
        /// download, the signature check and the launch, so each fix replaces the previous file.
        /// </summary>
        private readonly string kDownloadPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            @"Ixnevia",
            @"Troubleshooter",
            @"MicrosoftEdgeWebview2Setup.exe");

        /// <summary>
        /// Every service is resolved with null-conditional access, so a null provider leaves every
        /// field null.
        /// </summary>
        public WebView2Checker(IIxneviaServiceProvider serviceProvider)
        {
            _logger = serviceProvider?.Resolve<ILoggerService>();
            _analyticsService = serviceProvider?.Resolve<IAnalyticsService>();
            _fileSystemService = serviceProvider?.Resolve<IFileSystemService>();
            _processHelperService = serviceProvider?.Resolve<IProcessHelperService>();
            _signatureHelper = serviceProvider?.Resolve<ISignatureHelperService>();
        }

        public async Task<TestResult> RunTestAsync()
        {
            // The registry reads run on a thread-pool thread, so the progress and completion
            // events below are raised from that thread.
            return await Task.Run(() =>
            {
                TestResult result;
                try
                {
                    var installed = IsWebView2Installed();
                    _logger.Info($"WebView2 installed: {installed}");
                    result = installed
                        ? new TestResult(true, "No Issues Detected")
                        : new TestResult(false, IssueText);
                }
                catch (Exception ex)
                {
                    // Any failure of the check, including a registry access error, ends as a
                    // failed result with a generic message.
                    SentryReporter.Instance.Capture(ex);
                    _logger.Error($"Error while performing check - {Name} - {ex}");
                    TrackException(nameof(RunTestAsync));
                    result = new TestResult(false, "Error while performing check");
                }

                // Progress always jumps straight to 100 with the result's details, then
                // TestCompleted fires; both happen on success, failure and error alike.
                TestProgressChanged?.Invoke(this,
                    new TestProgressEventArgs(100, result.Details, "Test"));
                TestCompleted?.Invoke(this, new TestCompletedEventArgs(result));
                return result;
            });
        }

        public async Task<TestResult> RunFixAsync()
        {
            // Placeholder only; every path below replaces it before it is returned.
            TestResult result = new TestResult(true);
            try
            {
                TestProgressChanged?.Invoke(this,
                    new TestProgressEventArgs(10, "Downloading WebView2 bootstrapper", "Fix"));

                // The download folder has to exist before the bootstrapper can be written into it.
                await _fileSystemService.CreateDirectory(new FileInfo(kDownloadPath).Directory);

                // Any exception from deleting or downloading becomes false here, so a download
                // failure never reaches the outer catch and is not tracked in analytics.
                var downloaded = await Task.Run(() =>
                {
                    try
                    {
                        // Always start from a freshly downloaded bootstrapper.
                        File.Delete(kDownloadPath);
                        using (var client = new WebClient())
                            client.DownloadFile(kBootstrapperUrl, kDownloadPath);
                        return true;
                    }
                    catch
                    {
                        return false;
                    }
                });

                // This early return raises FixCompleted without the final 100-percent progress
                // event.
                if (!downloaded)
                {
                    result = new TestResult(false, "Failed to download WebView2 bootstrapper");
                    _logger.Error("WebView2 bootstrapper download failed");
                    FixCompleted?.Invoke(this, new TestCompletedEventArgs(result));
                    return result;
                }

                TestProgressChanged?.Invoke(this,
                    new TestProgressEventArgs(50, "Installing WebView2 Runtime", "Fix"));

                _logger.Info($"Running WebView2 bootstrapper: {kDownloadPath}");
                // A bootstrapper whose signature does not verify is never run, and the fix fails.
                var exitCode = await _signatureHelper.IsSigned(kDownloadPath)
                    ? await _processHelperService.RunAsyncAndReturnExitCode(kDownloadPath, "/silent /install")
                    : -1;
                _logger.Info($"WebView2 bootstrapper exited with code: {exitCode}");

                // Only exit code 0 counts as installed; the -1 used for an unverified signature
                // and any nonzero bootstrapper code both give "Unable to resolve issue".
                result = exitCode == 0
                    ? new TestResult(true, "WebView2 Runtime installed successfully")
                    : new TestResult(false, "Unable to resolve issue");
            }
            catch (Exception ex)
            {
                SentryReporter.Instance.Capture(ex);
                _logger.Error($"Error while fixing WebView2: {ex}");
                TrackException(nameof(RunFixAsync));
                result = new TestResult(false, "Unable to resolve issue");
            }

            TestProgressChanged?.Invoke(this,
                new TestProgressEventArgs(100, result.Details, "Fix"));
            FixCompleted?.Invoke(this, new TestCompletedEventArgs(result));
            return result;
        }

        /// <summary>
        /// Tries the WOW6432Node path under HKLM, then the plain HKLM path, then the HKCU path, and
        /// returns true at the first key holding a usable version; each opened key is disposed
        /// before the next is tried.
        /// </summary>
        private static bool IsWebView2Installed()
        {
            string[] registryPaths =
            {
                $@"SOFTWARE\WOW6432Node\Microsoft\EdgeUpdate\Clients\{kWebView2Guid}",
                $@"SOFTWARE\Microsoft\EdgeUpdate\Clients\{kWebView2Guid}"
            };

            // Check HKLM
            foreach (var path in registryPaths)
            {
                using (var key = Registry.LocalMachine.OpenSubKey(path))
                {
                    if (IsValidKey(key)) return true;
                }
            }

            // Check HKCU
            using (var key = Registry.CurrentUser.OpenSubKey($@"Software\Microsoft\EdgeUpdate\Clients\{kWebView2Guid}"))
            {
                if (IsValidKey(key)) return true;
            }

            return false;
        }

        private static bool IsValidKey(RegistryKey key)
        {
            if (key == null) return false;
            var version = key.GetValue("pv") as string; // "pv" is "product version"
            return !string.IsNullOrEmpty(version) && version != "0.0.0.0";
        }

        /// <summary>
        /// Builds the session label from the plugin name with spaces replaced by hyphens plus the
        /// calling method, e.g. "WebView2-Runtime.RunFixAsync".
        /// </summary>
        private void TrackException(string component)
        {
            var session = Name.Replace(' ', '-') + "." + component;
            _analyticsService.SendAnalytics(kExceptionAnalyticsId, session, true);
        }
    }
}
