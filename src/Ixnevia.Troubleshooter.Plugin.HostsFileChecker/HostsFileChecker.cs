using Ixnevia.Troubleshooter.Plugin.Common;
using Ixnevia.Troubleshooter.Plugin.Event;
using Ixnevia.Troubleshooter.Plugin.Services;
using Ixnevia.Troubleshooter.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Ixnevia.Troubleshooter.Plugin.HostsFileChecker
{
    public class HostsFileChecker : IFixableTroubleshooterPlugin
    {
        public string Name => "Hosts File";
        public string Description => "Checks that the Windows hosts file has not been modified to block Ixnevia or electron app network connections";
        public string IssueText => "The hosts file contains entries that block required network connections. Click Fix to remove them.";
        public OrderPreference OrderPreference => OrderPreference.First;
        public Category Category => Category.Ixnevia;

        public event EventHandler<TestProgressEventArgs> TestProgressChanged;
        public event EventHandler<TestCompletedEventArgs> TestCompleted;
        public event EventHandler<TestCompletedEventArgs> FixCompleted;

        /// <summary>
        /// On a typical Windows install this resolves to C:\Windows\System32\drivers\etc\hosts.
        /// </summary>
        private static readonly string HostsFilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.System),
            "drivers", "etc", "hosts");

        private readonly ILoggerService _logger;
        private readonly IAnalyticsService _analyticsService;
        /// <summary>
        /// Holds the lines untrimmed, so the fix can match them by exact string equality against a
        /// fresh read of the file.
        /// </summary>
        private List<string> _blockedLines = new List<string>();

        public HostsFileChecker(IIxneviaServiceProvider serviceResolver)
        {
            _logger = serviceResolver?.Resolve<ILoggerService>();
            _analyticsService = serviceResolver?.Resolve<IAnalyticsService>();
        }

        public async Task<TestResult> RunTestAsync()
        {
            return await Task.Run(() => CheckHostsFile());
        }

        public async Task<TestResult> RunFixAsync()
        {
            return await Task.Run(() => FixHostsFile());
        }

        private TestResult CheckHostsFile()
        {
            // Cleared first so that matches from an earlier test never carry over into this
            // result.
            _blockedLines.Clear();
            try
            {
                TestProgressChanged?.Invoke(this, new TestProgressEventArgs(10, "Reading hosts file", "Test"));

                // A missing hosts file counts as a pass, since no entry can block anything.
                if (!File.Exists(HostsFilePath))
                {
                    TestProgressChanged?.Invoke(this, new TestProgressEventArgs(100, "Test complete", "Test"));
                    var ok = new TestResult(true, "No Issues Detected");
                    TestCompleted?.Invoke(this, new TestCompletedEventArgs(ok));
                    return ok;
                }

                var lines = File.ReadAllLines(HostsFilePath);
                // The comparison ignores case, so "EXAMPLE.com" in the file matches "example.com"
                // in the list.
                var domainSet = new HashSet<string>(Constants.Domains, StringComparer.OrdinalIgnoreCase);

                foreach (var line in lines)
                {
                    var trimmed = line.Trim();
                    // Skips lines that are entirely comments and blank lines.
                    if (trimmed.StartsWith("#") || string.IsNullOrWhiteSpace(trimmed)) continue;

                    var parts = trimmed.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    // A usable entry needs an address followed by at least one host name.
                    if (parts.Length < 2) continue;

                    var ip = parts[0];
                    // Entries that point at any other address are left alone, even when they name
                    // a listed domain.
                    if (ip != "0.0.0.0" && ip != "127.0.0.1") continue;

                    for (int i = 1; i < parts.Length; i++)
                    {
                        // The rest of the line after '#' is a comment.
                        if (parts[i].StartsWith("#")) break;

                        // The trailing dot is stripped, so the fully qualified form
                        // "host.example." matches "host.example".
                        var host = parts[i].TrimEnd('.');
                        if (domainSet.Contains(host))
                        {
                            // The break records a line that names several listed domains only
                            // once.
                            _blockedLines.Add(line);
                            _logger.Info($"Hosts file blocks: {line.Trim()}");
                            break;
                        }
                    }
                }

                TestProgressChanged?.Invoke(this, new TestProgressEventArgs(100, "Test complete", "Test"));

                bool passed = _blockedLines.Count == 0;
                var result = new TestResult(passed, passed ? "No Issues Detected" : IssueText);
                TestCompleted?.Invoke(this, new TestCompletedEventArgs(result));
                return result;
            }
            catch (Exception exception)
            {
                SentryReporter.Instance.Capture(exception);
                _logger.Error($"Error while performing check - {Name} - {exception}");
                // The event label becomes "Hosts-File.RunTestAsync".
                _analyticsService.SendAnalytics(AnalyticsEventIds.ERROR_INTERNAL, Name.Replace(' ', '-') + ".RunTestAsync", true);
                var err = new TestResult(false, "Error while performing check");
                TestCompleted?.Invoke(this, new TestCompletedEventArgs(err));
                return err;
            }
        }

        private TestResult FixHostsFile()
        {
            try
            {
                TestProgressChanged?.Invoke(this, new TestProgressEventArgs(10, "Fixing", "Fix"));

                // An empty list also covers a fix run before any test, which reports success
                // without touching the file.
                if (!File.Exists(HostsFilePath) || _blockedLines.Count == 0)
                {
                    var ok = new TestResult(true, "Issue has been resolved");
                    FixCompleted?.Invoke(this, new TestCompletedEventArgs(ok));
                    return ok;
                }

                var blocked = new HashSet<string>(_blockedLines);
                // Lines are removed only on whole-line equality, so a line edited since the test,
                // even in whitespace alone, is kept. Every copy of a blocked line is dropped.
                var cleaned = File.ReadAllLines(HostsFilePath).Where(l => !blocked.Contains(l)).ToArray();

                var tmpPath = HostsFilePath + ".tmp";
                // The cleaned lines go to a temporary file first. File.Replace then swaps it in
                // and keeps the previous contents as hosts.bak.
                File.WriteAllLines(tmpPath, cleaned);
                File.Replace(tmpPath, HostsFilePath, HostsFilePath + ".bak");

                _logger.Info($"Hosts file fixed: removed {_blockedLines.Count} blocking entries");
                // Cleared so that repeating the fix without a new test leaves the file alone.
                _blockedLines.Clear();

                TestProgressChanged?.Invoke(this, new TestProgressEventArgs(100, "Fix complete", "Fix"));
                var result = new TestResult(true, "Issue has been resolved");
                FixCompleted?.Invoke(this, new TestCompletedEventArgs(result));
                return result;
            }
            catch (Exception exception)
            {
                SentryReporter.Instance.Capture(exception);
                _logger.Error($"Unable to resolve issue - {Name} - {exception}");
                // The event label becomes "Hosts-File.RunFixAsync".
                _analyticsService.SendAnalytics(AnalyticsEventIds.ERROR_INTERNAL, Name.Replace(' ', '-') + ".RunFixAsync", true);
                var err = new TestResult(false, "Unable to resolve issue");
                FixCompleted?.Invoke(this, new TestCompletedEventArgs(err));
                return err;
            }
        }
    }
}
