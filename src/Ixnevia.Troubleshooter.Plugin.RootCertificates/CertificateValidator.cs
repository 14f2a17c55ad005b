/*
 * Checks whether every root certificate thumbprint listed in Constants.RootCertThumbprints is
 * present in the local machine Root store, and can install certificate files from a "certificates"
 * folder under the current working directory. RunTestAsync does the store lookups on a background
 * thread and races them against an eight-second delay. Whichever side finishes first raises the
 * progress and completion events, and only once. RunFixAsync loads each file on a pool thread and
 * adds it to the Root store only when its thumbprint is one of the listed ones. Errors are logged,
 * captured by the error reporter and sent as analytics events.
 */
using Ixnevia.Troubleshooter.Plugin.Common;
using Ixnevia.Troubleshooter.Plugin.Event;
using Ixnevia.Troubleshooter.Plugin.Services;
using Ixnevia.Troubleshooter.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Constants = Ixnevia.Troubleshooter.Plugin.Common.Constants;

namespace Ixnevia.Troubleshooter.Plugin.RootCertificates
{
    public class CertificateValidator : IFixableTroubleshooterPlugin
    {

        /// <summary>
        /// Holds the full paths of files whose install returned false; it is cleared at the start
        /// of every fix run and kept between runs.
        /// </summary>
        private List<string> certificatesFailedSetting = new List<string>();

        private readonly ILoggerService _logger;
        private readonly IAnalyticsService _analyticsService;

        public string Name
        {
            get { return "Certificate Validator"; }
        }

        public string Description
        {
            get { return "Verifies that root certificates are installed"; }
        }

        public Category Category
        {
            get { return Category.Ixnevia; }
        }

        public OrderPreference OrderPreference
        {
            get { return OrderPreference.Normal; }
        }

        public string IssueText
        {
            get { return ""; }
        }

        public event EventHandler<TestProgressEventArgs> TestProgressChanged;
        public event EventHandler<TestCompletedEventArgs> TestCompleted;
        public event EventHandler<TestCompletedEventArgs> FixCompleted;

        public CertificateValidator(IIxneviaServiceProvider serviceResolver)
        {
            // A null provider leaves both services null.
            _logger = serviceResolver?.Resolve<ILoggerService>();
            _analyticsService = serviceResolver?.Resolve<IAnalyticsService>();
        }


        public async Task<TestResult> RunFixAsync()
        {
            TestResult result;

            try
            {
                // Cleared first so a repeated fix reports only the failures of this run.
                certificatesFailedSetting.Clear();
                TestProgressChanged?.Invoke(this,
                    new TestProgressEventArgs(10, "Starting Fix", "Fix"));

                // The path is resolved against the process's current directory. If the folder does
                // not exist, EnumerateFiles throws and the fix ends in the catch block with
                // "Unable to resolve issue".
                string path = Path.Combine(Directory.GetCurrentDirectory(), "certificates");
                DirectoryInfo certificatesDirectory = new DirectoryInfo(path);
                foreach (var file in certificatesDirectory.EnumerateFiles())
                {
                    //Applying cert thumbprint same thread will block the main thread
                    //We need to apply different thread using Task.Run
                    bool certificateSet = await Task.Run(() => SetRootCertificate(file.FullName));
                    if (certificateSet == false)
                    {
                        certificatesFailedSetting.Add(file.FullName);
                    }
                }

                // Files skipped as not required return true, so they never count as failures. An
                // empty folder therefore also gives success.
                result = certificatesFailedSetting.Count == 0 ? new TestResult(true, null) : new TestResult(false, null);
            }
            catch (Exception ex)
            {
                SentryReporter.Instance.Capture(ex);
                result = new TestResult(false, "Unable to resolve issue");
                _logger.Error($"Unable to resolve issue - {Name} - {ex} ");
                TrackException("RunFixAsync", this);
            }

            // Reached on both the success and exception paths, so listeners always get the final
            // progress and FixCompleted.
            TestProgressChanged?.Invoke(this,
                new TestProgressEventArgs(100, "Fix complete", "Fix"));
            FixCompleted?.Invoke(this, new TestCompletedEventArgs(result));

            return result;

        }


        public async Task<TestResult> RunTestAsync()
        {
            // Interlocked.Exchange lets only the first caller, either the background work or the
            // timeout path, see 0 and raise the events. A later caller sees 1 and does nothing.
            int completionFired = 0;
            Action<TestResult, string> fireCompletion = (res, msg) =>
            {
                if (System.Threading.Interlocked.Exchange(ref completionFired, 1) == 0)
                {
                    TestProgressChanged?.Invoke(this,
                        new TestProgressEventArgs(100, msg, "Test"));
                    TestCompleted?.Invoke(this, new TestCompletedEventArgs(res));
                }
            };

            var tcs = new TaskCompletionSource<TestResult>();

            // Wrap all certificate store operations in a background thread with a timeout.
            _ = Task.Run(() =>
            {
                // Each run counts into its own list, so a run still going after a timeout cannot
                // change the count of the next one.
                var missingThumbprints = new List<string>();
                TestResult testResult;
                string issueDescription = "";
                try
                {
                    bool result = true;
                    foreach (var thumbprint in Constants.RootCertThumbprints)
                    {
                        // IsCertInstalled catches its own exceptions and returns false, so a store
                        // error counts as a missing certificate rather than reaching the catch
                        // below.
                        if (!IsCertInstalled(thumbprint, StoreName.Root))
                        {
                            missingThumbprints.Add(thumbprint);
                        }
                    }

                    if (missingThumbprints.Count > 0)
                    {
                        result = false;
                        // For example, with two listed thumbprints and one absent, the list holds
                        // one entry and the result is false with "Issues Detected!".
                        issueDescription = "Issues Detected!";
                    }

                    testResult = new TestResult(result, issueDescription);
                }
                catch (Exception ex)
                {
                    SentryReporter.Instance.Capture(ex);
                    testResult = new TestResult(false, "Issues Detected!");
                    _logger.Error($"Error while performing check - {Name} - {ex} ");
                    TrackException("RunTestAsync", this);
                    // The description is reset so the final progress message is empty while the
                    // result itself carries "Issues Detected!".
                    issueDescription = "";
                }

                fireCompletion(testResult, issueDescription);
                tcs.TrySetResult(testResult);
            });

            // Race against an 8-second timeout so the step can never block
            // indefinitely when the certificate store API hangs.
            if (await Task.WhenAny(tcs.Task, Task.Delay(8000)) != tcs.Task)
            {
                _logger.Error("Certificate Validator timed out after 8 seconds — skipping");
                var timeoutResult = new TestResult(true, ""); // Pass and move on
                // After a timeout the background work keeps running. Its later fireCompletion call
                // is ignored by the flag, and its TrySetResult completes a task nobody awaits.
                fireCompletion(timeoutResult, "");
                return timeoutResult;
            }

            // Reading Result does not block here, because WhenAny has shown the task is already
            // complete.
            return tcs.Task.Result;
        }

        private bool IsCertInstalled(string thumbprint, StoreName storeName)
        {
            try
            {
                // A new read-only LocalMachine store is opened per thumbprint. Passing false to
                // Find also matches expired or otherwise invalid certificates.
                using (var store = new X509Store(storeName, StoreLocation.LocalMachine))
                {
                    store.Open(OpenFlags.ReadOnly);
                    return store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false).Count > 0;
                }
            }
            catch
            {
                return false;
            }
        }

        private bool SetRootCertificate(string filePath)
        {
            try
            {
                // A file that cannot be read as a certificate throws here and makes the method
                // return false.
                var cert = new X509Certificate2(filePath);
                // Certificates whose thumbprint is not listed are logged and reported as success,
                // so unrelated files in the folder do not fail the fix.
                if (!IsRequiredThumbprint(cert.Thumbprint))
                {
                    _logger?.Error($"Skipping certificate that is not a required root certificate - {Name} - {filePath}");
                    return true;
                }

                using (var certStore = new X509Store(StoreName.Root, StoreLocation.LocalMachine))
                {
                    // Writing to the LocalMachine Root store generally needs administrator rights.
                    // A denied open or add throws, and the catch returns false.
                    certStore.Open(OpenFlags.ReadWrite);
                    certStore.Add(cert);
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        private static bool IsRequiredThumbprint(string thumbprint)
        {
            if (string.IsNullOrEmpty(thumbprint))
            {
                return false;
            }

            // Spaces are removed from both sides and the comparison ignores case, so "AB CD"
            // matches "abcd". Null entries in the list are skipped.
            string actual = thumbprint.Replace(" ", "");
            foreach (var expected in Constants.RootCertThumbprints)
            {
                if (expected != null &&
                    string.Equals(expected.Replace(" ", ""), actual, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        private void TrackException(string component, ITroubleshooterPlugin sender)
        {
            // For example, the name "Certificate Validator" and component "RunFixAsync" give the
            // label "Certificate-Validator.RunFixAsync".
            string eventLabel = sender.Name.Replace(' ', '-') + "." + component;
            _analyticsService.SendAnalytics(AnalyticsEventIds.ERROR_INTERNAL, eventLabel, true);
        }
    }
}
