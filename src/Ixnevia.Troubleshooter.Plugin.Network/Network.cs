/*
 * Runs a network connectivity check as a troubleshooter plugin. RunTestAsync starts by logging the
 * hosts file and proxy status. It then checks that an active interface lists an IPv4 DNS server,
 * and only if one does, tries to resolve every domain in Constants.Domains. The test passes only
 * when a DNS server is found and every domain resolves; otherwise the result carries IssueText.
 * Progress at 0 and 100 and TestCompleted are raised around the work, even when it throws.
 */
using Ixnevia.Troubleshooter.Plugin;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading.Tasks;
using Ixnevia.Troubleshooter.Plugin.Event;
using Ixnevia.Troubleshooter.Plugin.Services;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ixnevia.Troubleshooter.Services;
using System.Net;
using System;
using Ixnevia.Troubleshooter.Plugin.Common;
using Ixnevia.Troubleshooter.Services.FileSystem;

namespace Ixnevia.Troubleshooter.Plugin.Network
{
    public class Network : ITroubleshooterPlugin
    {
        private readonly ILoggerService _logger;
        private readonly IAnalyticsService _analyticsService;
        private readonly IFileSystemService _fileSystemService;

        public string Name
        {
            get
            {
                return "Network Connection";
            }
        }

        public string Description
        {
            get
            {
                return "Checking for network issues";
            }
        }

        public Category Category
        {
            get
            {
                return Category.Ixnevia;
            }
        }

        public OrderPreference OrderPreference
        {
            get
            {
                return OrderPreference.Default;
            }
        }

        public string IssueText
        {
            get
            {
                return @"Can't connect to Ixnevia. Make sure you are connected to the internet. If the issue persist, please check this <button class=""issue-link"" url=""https://support.example/solutions/articles/electron-installer-troubleshooting"">support article</button> ";
            }
        }

        public event System.EventHandler<TestProgressEventArgs> ProgressChanged;
        public event System.EventHandler<TestProgressEventArgs> TestProgressChanged;
        public event System.EventHandler<TestCompletedEventArgs> TestCompleted;
        public event System.EventHandler<TestCompletedEventArgs> FixCompleted;

        /// <summary>
        /// The null-conditional calls leave each service null when the resolver itself is null.
        /// </summary>
        public Network(IIxneviaServiceProvider serviceResolver)
        {
            _logger = serviceResolver?.Resolve<ILoggerService>();
            _analyticsService = serviceResolver?.Resolve<IAnalyticsService>();
            _fileSystemService = serviceResolver?.Resolve<IFileSystemService>();
        }

        /// <summary>
        /// Builds the result in stages. The DNS server check can fail it early, and then the domain
        /// loop is skipped. For example, if three domains are listed and one cannot be resolved,
        /// failedDomains has one entry and the result is TestResult(false, IssueText).
        /// </summary>
        public async Task<TestResult> RunTestAsync()
        {
            ArrayList failedDomains = new ArrayList();
            bool issuesFound = false;
            TestResult testResult;

            try
            {
                testResult = new TestResult(true);

                TestProgressChanged?.Invoke(this, new TestProgressEventArgs(0, "Started", "Test"));

                // The call is not awaited. Its own try/catch logs any failure, so the hosts and
                // proxy logging never changes the test result.
                PrintNetworkDetails();

                issuesFound = !IsDNSAddressFound();
                if (issuesFound)
                {
                    testResult = new TestResult(false, IssueText);
                }

                if (!issuesFound)
                {
                    foreach (var domain in Constants.Domains)
                    {
                        // Each domain has its own try, so one lookup failure is recorded and the
                        // loop goes on to the next domain. The resolved addresses are discarded;
                        // only whether the lookup throws matters.
                        try
                        {
                            _logger.Info("Testing Domain: " + domain);
                            await Dns.GetHostAddressesAsync(domain);
                        }
                        catch (Exception ex)
                        {
                            SentryReporter.Instance.Capture(ex);
                            _logger.Error($"Host, '{domain}' cannot be resolved {ex}");
                            failedDomains.Add(domain);
                        }
                    }

                    testResult = !issuesFound && failedDomains.Count <= 0 ? new TestResult(true, "No Issues Detected") : new TestResult(false, IssueText);
                }

            }
            catch (Exception ex)
            {
                // Catches anything not handled per domain, replaces the result with a generic
                // error message and sends an internal-error analytics event.
                SentryReporter.Instance.Capture(ex);
                testResult = new TestResult(false, "Error while performing check");
                _logger.Error($"Error while performing check - {Name} - {ex} ");
                TrackException(nameof(RunTestAsync), this);
            }

            // These run after the try/catch, so listeners get the 100 percent progress and
            // completion events on success, issue and error alike.
            TestProgressChanged?.Invoke(this, new TestProgressEventArgs(100, "Test complete", "Test"));
            TestCompleted?.Invoke(this, new TestCompletedEventArgs(testResult));

            return testResult;
        }

        private void CheckForProxies()
        {
            // Only the proxy route to Constants.TestingDomain is inspected, and the outcome is
            // only logged.
            Uri url = new Uri("https://" + Constants.TestingDomain);

            IWebProxy proxy = WebRequest.GetSystemWebProxy();

            // True means the system proxy would send this URL directly rather than through the
            // proxy.
            bool isBypassed = proxy.IsBypassed(url);

            if (isBypassed)
            {
                _logger.Info("is not in proxy");
            }
            else
            {
                _logger.Warn("is in proxy");
            }
        }

        private async void PrintNetworkDetails()
        {
            try
            {
                const string HOSTFILE = @"system32\drivers\etc\hosts";
                // The hosts path is built under the Windows folder, so it only points at a real
                // file on Windows.
                string hostFilePath = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Windows), HOSTFILE);

                if (await _fileSystemService.ExistsAsync(new FileInfo(hostFilePath)))
                {
                    byte[] fileContent = await _fileSystemService.ReadAsync(new FileInfo(hostFilePath));
                    // Logs the raw file bytes as Base64, so the whole hosts file appears on one
                    // log line whatever its line breaks.
                    _logger.Info($"Hosts: {Convert.ToBase64String(fileContent)}");
                }

                CheckForProxies();
            }
            catch (Exception ex)
            {
                SentryReporter.Instance.Capture(ex);
                _logger.Error($"Error whille printing network details, {ex}");
            }
        }

        private bool IsDNSAddressFound()
        {
            // With these fixed values only IPv4 DNS servers are counted, so a machine with only
            // IPv6 DNS servers fails the check.
            bool enableIpv4 = true;
            bool enableIpv6 = false;
            var interfaces = NetworkInterface.GetAllNetworkInterfaces();
            // The set removes duplicates, so two active adapters that list the same server add one
            // entry.
            var dnsAddresses = new HashSet<System.Net.IPAddress>();
            foreach (var networkInterface in interfaces)
            {
                if (networkInterface.OperationalStatus == OperationalStatus.Up)
                {
                    foreach (var dns in networkInterface.GetIPProperties().DnsAddresses)
                    {
                        if ((enableIpv4 && dns.AddressFamily == AddressFamily.InterNetwork) ||
                            (enableIpv6 && dns.AddressFamily == AddressFamily.InterNetworkV6))
                        {
                            dnsAddresses.Add(dns);
                        }
                    }
                }
            }

            string dnsServerAddresses = string.Join(",\t", dnsAddresses.ToArray().Select(p => p.ToString()).ToArray());

            // Returns false when no active interface has an IPv4 DNS server; RunTestAsync treats
            // that as an issue.
            if (dnsAddresses.Count == 0)
            {
                _logger.Error("No DNS servers found");
                return false;
            }

            _logger.Info("DNS addresses: " + dnsServerAddresses);
            return true;
        }

        private void TrackException(string component, ITroubleshooterPlugin sender)
        {
            // Builds the analytics action from the plugin name, with spaces replaced, and the
            // method name. For example, "Network Connection" and "RunTestAsync" give
            // "Network-Connection.RunTestAsync".
            string action = sender.Name.Replace(' ', '-') + "." + component;
            _analyticsService.SendAnalytics(AnalyticsEventIds.ERROR_INTERNAL, action, true);
        }
    }
}
