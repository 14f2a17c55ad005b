/*
 * Lists Electron apps recorded under a per-user registry key and acts on how many it finds. No
 * apps gives a plain message. One app is launched from its resolved executable. Two or more are
 * returned as a JSON array after an "ELECTRON_APPS:" marker, without launching anything. Progress
 * is reported at 10 and at 100, and the completed event then carries the same result object that
 * is returned. Any exception is sent to Sentry, logged and tracked in analytics, and is turned
 * into a fallback message.
 */
using Ixnevia.Troubleshooter.Plugin.Event;
using Ixnevia.Troubleshooter.Plugin.Services;
using Ixnevia.Troubleshooter.Services;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace Ixnevia.Troubleshooter.Plugin.ElectronApps
{
    /// <summary>
    /// Holds the values read from one registry subkey, plus the executable path worked out from
    /// them.
    /// </summary>
    internal class ElectronApp
    {
        public string ShortcutName { get; set; }
        public string InstallLocation { get; set; }
        public string Version { get; set; }
        public string ExePath { get; set; }
    }

    public class ElectronAppsChecker : ITroubleshooterPlugin
    {
        private readonly ILoggerService _logger;
        private readonly IAnalyticsService _analyticsService;
        /// <summary>
        /// Relative to HKEY_CURRENT_USER; each subkey beneath it describes one app.
        /// </summary>
        private const string kRegistryPath = @"Software\IxneviaElectron";

        public string Name => "Installed Electron Apps";
        public string Description => "Lists installed Ixnevia Electron apps";
        public OrderPreference OrderPreference => OrderPreference.High;
        public Category Category => Category.Ixnevia;
        public string IssueText => "";
        public event EventHandler<TestProgressEventArgs> TestProgressChanged;
        public event EventHandler<TestCompletedEventArgs> TestCompleted;

        /// <summary>
        /// With a null resolver, both services stay null because of the ?. operator.
        /// </summary>
        public ElectronAppsChecker(IIxneviaServiceProvider serviceResolver)
        {
            _logger = serviceResolver?.Resolve<ILoggerService>();
            _analyticsService = serviceResolver?.Resolve<IAnalyticsService>();
        }

        public async Task<TestResult> RunTestAsync()
        {
            // The scan runs inside Task.Run, so both events fire on that worker thread rather than
            // on the caller's thread.
            return await Task.Run(() =>
            {
                var apps = new List<ElectronApp>();
                TestResult result;

                try
                {
                    TestProgressChanged?.Invoke(this,
                        new TestProgressEventArgs(10, "Scanning installed apps", "Test"));

                    // Scan registry for Electron apps
                    using (RegistryKey key = Registry.CurrentUser.OpenSubKey(kRegistryPath))
                    {
                        // A missing key leaves the list empty, which leads to the "No Ixnevia
                        // Electron apps found" result.
                        if (key != null)
                        {
                            foreach (string subKeyName in key.GetSubKeyNames())
                            {
                                using (RegistryKey subKey = key.OpenSubKey(subKeyName))
                                {
                                    // A subkey can be deleted between listing its name and opening
                                    // it.
                                    if (subKey == null) continue;

                                    // A value that is absent or not a string falls back to a
                                    // default: the subkey name, an empty string or "unknown".
                                    var app = new ElectronApp
                                    {
                                        ShortcutName = subKey.GetValue("ShortcutName") as string ?? subKeyName,
                                        InstallLocation = subKey.GetValue("InstallLocation") as string ?? "",
                                        Version = subKey.GetValue("version") as string ?? "unknown"
                                    };
                                    // Must run after the initializer, because resolution reads
                                    // InstallLocation and ShortcutName.
                                    app.ExePath = ResolveExePath(app);

                                    apps.Add(app);
                                    _logger.Info($"Found Electron app: {app.ShortcutName} v{app.Version} at {app.InstallLocation}");
                                }
                            }
                        }
                    }

                    if (apps.Count == 0)
                    {
                        result = new TestResult(true, "No Ixnevia Electron apps found");
                    }
                    else if (apps.Count == 1)
                    {
                        // If Process.Start throws here, the catch below replaces the result with
                        // "Unable to detect Electron apps".
                        LaunchApp(apps[0]);
                        result = new TestResult(true, $"Launched {apps[0].ShortcutName} v{apps[0].Version}");
                    }
                    else
                    {
                        // Multiple apps — serialize as JSON
                        result = new TestResult(true, $"ELECTRON_APPS:{BuildAppsJson(apps)}");
                    }
                }
                catch (Exception ex)
                {
                    SentryReporter.Instance.Capture(ex);
                    _logger.Error($"Error while performing check - {Name} - {ex}");
                    // Every branch in this method passes true as the first TestResult argument,
                    // including this failure branch.
                    result = new TestResult(true, "Unable to detect Electron apps");
                    TrackException(nameof(RunTestAsync), this);
                }

                // Runs after both the success path and the catch path, so listeners get the 100%
                // progress and the completion event either way.
                TestProgressChanged?.Invoke(this,
                    new TestProgressEventArgs(100, "Test complete", "Test"));
                TestCompleted?.Invoke(this, new TestCompletedEventArgs(result));
                return result;
            });
        }

        /// <summary>
        /// Two apps produce a string like
        /// [{"name":"A","version":"1.0","exePath":"C:\\A\\A.exe"},{...}]; an empty list would
        /// produce [].
        /// </summary>
        private string BuildAppsJson(List<ElectronApp> apps)
        {
            var sb = new System.Text.StringBuilder("[");
            for (int i = 0; i < apps.Count; i++)
            {
                if (i > 0) sb.Append(",");
                sb.Append("{");
                sb.Append($"\"name\":\"{EscapeJson(apps[i].ShortcutName)}\",");
                sb.Append($"\"version\":\"{EscapeJson(apps[i].Version)}\",");
                sb.Append($"\"exePath\":\"{EscapeJson(apps[i].ExePath)}\"");
                sb.Append("}");
            }
            sb.Append("]");
            return sb.ToString();
        }

        private string EscapeJson(string s)
        {
            if (s == null) return "";
            // Backslashes are doubled first, so the backslashes added for quotes and newlines are
            // not doubled again; for example, a"b\ becomes a\"b\\.
            return s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n").Replace("\r", "\\r");
        }

        /// <summary>
        /// Tries three things in order. For InstallLocation C:\Apps\Foo and ShortcutName Foo, it
        /// checks C:\Apps\Foo\Foo.exe, then C:\Apps\Foo\Foo, then takes the first .exe that
        /// GetFiles returns from that folder's top level. It returns an empty string when nothing
        /// matches.
        /// </summary>
        private string ResolveExePath(ElectronApp app)
        {
            if (string.IsNullOrEmpty(app.InstallLocation))
                return "";

            // Exe usually matches shortcut name
            string exePath = Path.Combine(app.InstallLocation, app.ShortcutName + ".exe");
            if (File.Exists(exePath)) return exePath;

            // Fallback: no .exe suffix
            exePath = Path.Combine(app.InstallLocation, app.ShortcutName);
            if (File.Exists(exePath)) return exePath;

            // Last resort: find any .exe in folder
            try
            {
                var exes = Directory.GetFiles(app.InstallLocation, "*.exe", SearchOption.TopDirectoryOnly);
                return exes.Length > 0 ? exes[0] : "";
            }
            catch
            {
                return "";
            }
        }

        private void LaunchApp(ElectronApp app)
        {
            // An empty path only logs an error and launches nothing.
            if (!string.IsNullOrEmpty(app.ExePath))
            {
                _logger.Info($"Launching {app.ShortcutName} from {app.ExePath}");
                // Disposing releases only this process handle and leaves the app running; ?.
                // guards the null that Start returns when no new process was started.
                Process.Start(app.ExePath)?.Dispose();
            }
            else
            {
                _logger.Error($"Could not find executable for {app.ShortcutName} in {app.InstallLocation}");
            }
        }

        private void TrackException(string component, ITroubleshooterPlugin sender)
        {
            // For example, "Installed Electron Apps" becomes "Installed-Electron-Apps", which
            // gives the label "Installed-Electron-Apps.RunTestAsync".
            string source = sender.Name.Replace(' ', '-');
            _analyticsService.SendAnalytics(AnalyticsEventIds.ERROR_INTERNAL, $"{source}.{component}", true);
        }
    }
}
