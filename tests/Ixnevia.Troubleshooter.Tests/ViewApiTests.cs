using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ionic.Zip;
using Ixnevia.Troubleshooter.App.Plugins;
using Ixnevia.Troubleshooter.App.web_view;
using Ixnevia.Troubleshooter.App.web_view.web_app.api;
using Ixnevia.Troubleshooter.App.web_view.web_app.api.delegate_handlers;
using Ixnevia.Troubleshooter.App.web_view.web_app.api.delegates;
using Ixnevia.Troubleshooter.App.web_view.web_app.manifest;
using Ixnevia.Troubleshooter.Services;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Ixnevia.Troubleshooter.Tests
{
    /// <summary>
    /// The scripting API that the pages call, wired as WebViewController wires it, and the view
    /// that the app folder ships.
    /// </summary>
    public class ViewApiTests
    {
        [Fact]
        public void ControlRunsTheSelectedPlugInsAndShowsTheirState()
        {
            using (var folder = new WorkingFolder())
            {
                var hosts = folder.File(@"drivers\etc\hosts", "0.0.0.0 support.example\n");
                var page = new Page();
                var plugins = page.GetPlugins();
                Assert.Equal(12, plugins.Count);
                Assert.All(plugins, plugin => Assert.True((bool)plugin["selected"]));
                foreach (var plugin in plugins.Where(plugin => (string)plugin["name"] != "Hosts File"))
                {
                    page.Main.Control.RemoveFromSelection((string)plugin["name"]);
                }

                Ui.Run(page.Main.Control.TestForIssues);
                TestSupport.WaitUntil(() => page.Hosts()["result"].HasValues);
                var tested = page.Hosts();
                Assert.True((bool)tested["tested"] && (bool)tested["requiresFix"] && (bool)tested["fixable"]);
                Assert.False((bool)tested["result"]["Success"]);
                Assert.Equal(1, page.GetPlugins().Count(plugin => (bool)plugin["tested"]));

                // A failed First plug-in ends the job before the selection is cleared.
                Assert.True((bool)tested["selected"]);
                Ui.Run(page.Main.Control.FixIssues);
                TestSupport.WaitUntil(() => (bool)page.Hosts()["fixPerformed"]);
                Assert.True((bool)page.Hosts()["fixSuccess"]);
                Assert.False((bool)page.Hosts()["requiresFix"]);
                Assert.Empty(File.ReadAllLines(hosts));
            }
        }

        [Fact]
        public void RetestFromTheSummaryClearsTheFirstTimeTestOnBothWindows()
        {
            var page = new Page();
            new Page().Main.Control.RetestForIssues();
            var summaryWindow = Ui.Run(() => new WindowWebView(null) { Text = "summary" });
            var summary = new ScriptingObjectControlDelegateHandler(summaryWindow, summaryWindow.WebBrowser, page.Plugins, page.Control);
            var summaryApi = new ScriptingObjectControl(summary);
            Assert.True(summaryApi.IsFirstTimeTest());
            summaryApi.RetestForIssues();
            Assert.False(summaryApi.IsFirstTimeTest());
            Assert.False(page.Main.Control.IsFirstTimeTest());
        }

        [Fact]
        public void LaunchElectronAppStartsAnExistingFileOnly()
        {
            using (var folder = new WorkingFolder())
            {
                var record = Path.Combine(folder.Path, "launched.txt");
                var app = Path.Combine(folder.Path, "App.exe");
                TestSupport.WriteScript(app, record);
                var page = new Page();
                page.Main.Control.LaunchElectronApp(Path.Combine(folder.Path, "Missing.exe"));
                page.Main.Control.LaunchElectronApp(app);
                TestSupport.WaitUntil(() => File.Exists(record));
            }
        }

        [Fact]
        public void GetFileContentReadsFilesOfTheAppFolder()
        {
            using (new WorkingFolder(TestSupport.OutFolder))
            {
                var page = new Page();
                Assert.Contains("\"summary\"", page.Main.Utils.GetFileContent("manifest.json"));
                Assert.Equal("", page.Main.Utils.GetFileContent("missing.html"));
            }
        }

        [Fact]
        public void TheShippedManifestNamesBothWindows()
        {
            using (new WorkingFolder(TestSupport.OutFolder))
            {
                var windows = new AppManifest().RetrieveWindows();
                Assert.Equal(new[] { "index", "summary" }, windows.Keys.OrderBy(name => name));
                Assert.False(windows["index"].IsModal);
                Assert.True(windows["summary"].IsModal);
                Assert.True(windows["index"].Size.Width > 0 && windows["summary"].Size.Height > 0);
                Assert.All(windows.Values, window => Assert.True(File.Exists(window.IndexFile)));
            }
        }

        [Fact]
        public void CreateLogsZipLeavesTheRecentLogsOnTheDesktop()
        {
            var windows = Path.Combine(TestSupport.OutFolder, "windows");
            var desktop = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            var installerLog = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Ixnevia", "Log", "setup_test.log");
            var madeDesktop = !Directory.Exists(desktop);
            var made = new List<string>
            {
                TestSupport.LocalAppData("Log", "recent_test.log"),
                TestSupport.LocalAppData("Log", "old_test.log"),
                TestSupport.LocalAppData("Crashes", "crash_test.dmp"),
                installerLog,
            };
            var path = Environment.GetEnvironmentVariable("PATH");
            Environment.SetEnvironmentVariable("SystemRoot", windows);
            Environment.SetEnvironmentVariable("PATH", windows + Path.PathSeparator + path);
            Directory.CreateDirectory(desktop);
            try
            {
                foreach (var file in made)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(file));
                    File.WriteAllText(file, Path.GetFileName(file));
                }

                File.SetLastWriteTime(made[1], DateTime.Now.AddDays(-4));
                var before = Directory.GetFiles(desktop, "IxneviaLogs_*.zip");
                new Page().Main.Control.CreateLogsZip();
                TestSupport.WaitUntil(() => Directory.GetFiles(desktop, "IxneviaLogs_*.zip").Except(before).Any(), 90);

                var zipPath = Directory.GetFiles(desktop, "IxneviaLogs_*.zip").Except(before).Single();
                made.Add(zipPath);
                made.Add(TestSupport.LocalAppData("Log", "dxdiag.txt"));
                TestSupport.WaitUntil(() => IsComplete(zipPath));
                using (var zip = ZipFile.Read(zipPath))
                {
                    var names = zip.EntryFileNames.ToList();
                    Assert.Contains("recent_test.log", names);
                    Assert.DoesNotContain("old_test.log", names);
                    Assert.Contains("crashes/crash_test.dmp", names);
                    Assert.Contains("Installer/setup_test.log", names);
                    Assert.Contains("dxdiag.txt", names);
                    using (var reader = new StreamReader(zip["dxdiag.txt"].OpenReader()))
                    {
                        Assert.Contains("Operating System: ", reader.ReadToEnd());
                    }
                }
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
                Environment.SetEnvironmentVariable("SystemRoot", null);
                made.ForEach(File.Delete);
                TestSupport.DeleteFolder(TestSupport.LocalAppData("Crashes"));
                TestSupport.DeleteFolder(TestSupport.LocalAppData("temp"));
                TestSupport.DeleteFolder(Path.GetDirectoryName(Path.GetDirectoryName(installerLog)));
                if (madeDesktop)
                {
                    Directory.Delete(desktop, true);
                }
            }
        }

        private static bool IsComplete(string zipPath)
        {
            try
            {
                using (ZipFile.Read(zipPath))
                {
                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// The main window's scripting object over one plug-in controller, as
        /// WebViewController.CreateMainWindowScriptingObject makes it.
        /// </summary>
        private class Page
        {
            public Page()
            {
                Ui.Run(Wire);
            }

            private void Wire()
            {
                var serviceProvider = ServiceProviderBootstrap.ServiceProvider;
                var plugins = new PluginsLoader(serviceProvider).LoadPlugins(Path.Combine(TestSupport.OutFolder, "plugins"), serviceProvider);
                Plugins = new MainPluginsController(plugins);
                var window = new WindowWebView(null);
                Control = new ScriptingObjectControlDelegateHandler(window, window.WebBrowser, Plugins, null);
                Main = new ScriptingObjectMain(new ScriptingObjectDelegates
                {
                    WindowDelegate = new ScriptingObjectWindowDelegateHandler(window.WebBrowser, window, Control),
                    UtilsDelegate = new ScriptingObjectUtilsDelegateHandler(""),
                    ControlDelegate = Control,
                });
            }

            public MainPluginsController Plugins { get; private set; }

            public ScriptingObjectControlDelegateHandler Control { get; private set; }

            public ScriptingObjectMain Main { get; private set; }

            public List<JToken> GetPlugins() => JArray.Parse(Main.Control.GetPlugins()).ToList();

            public JToken Hosts() => GetPlugins().Single(plugin => (string)plugin["name"] == "Hosts File");
        }
    }
}
