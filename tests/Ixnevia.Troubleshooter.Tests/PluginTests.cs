using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Ixnevia.Troubleshooter.Plugin;
using Ixnevia.Troubleshooter.Plugin.Event;
using Microsoft.Win32;
using Xunit;

namespace Ixnevia.Troubleshooter.Tests
{
    /// <summary>
    /// Each plug-in's check and fix, as PluginsLoader makes it from the app's plug-in folder.
    /// </summary>
    public class PluginTests
    {
        private const string IxneviaKey = @"SOFTWARE\Ixnevia";
        private const string LayersKey = @"Software\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Layers";
        private const string MachineConfig = @"C:\windows\Microsoft.NET\Framework64\v4.0.30319\Config\machine.config";

        [Fact]
        public void TheAppFolderHoldsTheTwelvePlugInsAndTheRedistStandIn()
        {
            Assert.Equal(12, TestSupport.Plugins.Count);
            Assert.Equal("Hosts File", TestSupport.Plugins[0].Name);
            Assert.True(File.Exists(Path.Combine(TestSupport.OutFolder, "checkRedist_package.exe")));
        }

        [Fact]
        public async Task AntivirusFlagsAreFoundAndRemoved()
        {
            var plugin = TestSupport.Plugin<IFixableTroubleshooterPlugin>("Anti-virus");
            var flag = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Image File Execution Options\IxneviaHelper.exe";
            using (var keys = new RegistryKeys())
            {
                var flagKey = keys.Create(Registry.LocalMachine, flag);
                flagKey.SetValue("Debugger", "blocked.exe");
                // Enough below the key that deleting it takes a while.
                for (var i = 0; i < 200; i++)
                {
                    flagKey.CreateSubKey("sub" + i).SetValue("Name", i);
                }

                var events = new PluginEvents(plugin);

                var result = await plugin.RunTestAsync();
                Assert.False(result.Success);
                Assert.Equal(plugin.IssueText, result.Details);
                Assert.Same(result, events.Tested.Single());

                Assert.True((await plugin.RunFixAsync()).Success);
                Assert.Single(events.Fixed);
                Assert.Null(Registry.LocalMachine.OpenSubKey(flag));
                Assert.True((await plugin.RunTestAsync()).Success);
                Assert.Equal(100, events.Progress.Last().Progress);
            }
        }

        [Fact]
        public async Task CompatibilityModeValuesAreFoundAndRemoved()
        {
            var plugin = TestSupport.Plugin<IFixableTroubleshooterPlugin>("Windows Compatibility Mode");
            using (var keys = new RegistryKeys())
            {
                keys.Create(Registry.LocalMachine, IxneviaKey).SetValue("InstallFolder", @"C:\Ixnevia\");
                keys.Create(Registry.CurrentUser, LayersKey).SetValue(@"C:\Ixnevia\ow-electron.exe", "~ WIN7RTM");
                Registry.CurrentUser.OpenSubKey(LayersKey, true).SetValue(@"C:\Other\app.exe", "~ WIN7RTM");

                Assert.False((await plugin.RunTestAsync()).Success);
                Assert.True((await plugin.RunFixAsync()).Success);
                var layers = Registry.CurrentUser.OpenSubKey(LayersKey);
                Assert.Equal(new[] { @"C:\Other\app.exe" }, layers.GetValueNames());
                Assert.True((await plugin.RunTestAsync()).Success);
            }
        }

        [Fact]
        public async Task DiskSpaceEndsInItsErrorResultWithoutAWindowsSystemFolder()
        {
            var plugin = TestSupport.Plugin<ITroubleshooterPlugin>("Disk Space");
            var events = new PluginEvents(plugin);
            var result = await plugin.RunTestAsync();
            Assert.False(result.Success);
            Assert.Equal("Error while performing check", result.Details);
            Assert.Same(result, events.Tested.Single());
        }

        /// <summary>
        /// Mono finds no file by a relative path with backslashes, which is what the plug-in makes
        /// of the empty Windows folder, so every assembly reads as missing; the fix copies each
        /// bundled one into place.
        /// </summary>
        [Fact]
        public async Task MissingAssembliesAreRestoredFromTheBundledCopies()
        {
            var plugin = TestSupport.Plugin<IFixableTroubleshooterPlugin>(".NET Assemblies");
            using (var folder = new WorkingFolder())
            {
                foreach (var assembly in Plugin.Common.Constants.AssemblyNames)
                {
                    folder.File(Path.Combine("Assembelies", assembly.Key), "bundled " + assembly.Key);
                    Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(folder.Path, @"Microsoft.NET\assembly\GAC_MSIL", assembly.Value)));
                }

                Assert.Equal(plugin.IssueText, (await plugin.RunTestAsync()).Details);
                var absent = Path.Combine(folder.Path, "Assembelies", Plugin.Common.Constants.AssemblyNames.Keys.First());
                File.Move(absent, absent + ".away");
                Assert.False((await plugin.RunFixAsync()).Success);
                File.Move(absent + ".away", absent);
                Assert.Equal("Issue has been resolved", (await plugin.RunFixAsync()).Details);
                foreach (var assembly in Plugin.Common.Constants.AssemblyNames)
                {
                    var restored = Path.Combine(folder.Path, @"Microsoft.NET\assembly\GAC_MSIL", assembly.Value);
                    Assert.Equal("bundled " + assembly.Key, File.ReadAllText(restored));
                }
            }
        }

        [Fact]
        public async Task TheOnlyElectronAppIsLaunched()
        {
            var plugin = TestSupport.Plugin<ITroubleshooterPlugin>("Installed Electron Apps");
            using (var folder = new WorkingFolder())
            using (var keys = new RegistryKeys())
            {
                var record = Path.Combine(folder.Path, "launched.txt");
                TestSupport.WriteScript(Path.Combine(folder.Path, "App One.exe"), record);
                var app = keys.Create(Registry.CurrentUser, @"Software\IxneviaElectron\app-one");
                app.SetValue("ShortcutName", "App One");
                app.SetValue("InstallLocation", folder.Path);
                app.SetValue("version", "1.2.3");

                var result = await plugin.RunTestAsync();
                Assert.Equal("Launched App One v1.2.3", result.Details);
                TestSupport.WaitUntil(() => File.Exists(record));
            }
        }

        [Fact]
        public async Task ElectronAppsAreListedAsJsonWhenThereAreSeveral()
        {
            var plugin = TestSupport.Plugin<ITroubleshooterPlugin>("Installed Electron Apps");
            using (var folder = new WorkingFolder())
            using (var keys = new RegistryKeys())
            {
                folder.File(@"b\other.exe", "");
                keys.Create(Registry.CurrentUser, @"Software\IxneviaElectron\a").SetValue("InstallLocation", folder.Path + "\\a");
                keys.Create(Registry.CurrentUser, @"Software\IxneviaElectron\b").SetValue("InstallLocation", Path.Combine(folder.Path, "b"));

                var result = await plugin.RunTestAsync();
                Assert.True(result.Success);
                Assert.StartsWith("ELECTRON_APPS:[{", result.Details);
                Assert.Contains("{\"name\":\"a\",\"version\":\"unknown\",\"exePath\":\"\"}", result.Details);
                Assert.Contains("{\"name\":\"b\",\"version\":\"unknown\",\"exePath\":\"" + Path.Combine(folder.Path, "b", "other.exe") + "\"}", result.Details);
            }
        }

        [Fact]
        public async Task BlockingHostsLinesAreFoundAndRemoved()
        {
            var plugin = TestSupport.Plugin<IFixableTroubleshooterPlugin>("Hosts File");
            using (var folder = new WorkingFolder())
            {
                var hosts = folder.File(@"drivers\etc\hosts", "127.0.0.1 localhost\n0.0.0.0 content.example\n");

                Assert.Equal(plugin.IssueText, (await plugin.RunTestAsync()).Details);
                Assert.True((await plugin.RunFixAsync()).Success);
                Assert.Equal(new[] { "127.0.0.1 localhost" }, File.ReadAllLines(hosts));
                Assert.Contains("0.0.0.0 content.example", File.ReadAllText(hosts + ".bak"));
                Assert.True((await plugin.RunTestAsync()).Success);
            }
        }

        [Theory]
        [InlineData("127.0.0.1 content.example", false)]
        [InlineData("  0.0.0.0\tlocalhost  Support.EXAMPLE.  # blocked", false)]
        [InlineData("# 127.0.0.1 content.example", true)]
        [InlineData("192.0.2.7 content.example", true)]
        [InlineData("127.0.0.1 www.content.example", true)]
        [InlineData("127.0.0.1", true)]
        public async Task HostsLinesBlockOnlyTheProductsHostsOnLoopbackOrZero(string line, bool passes)
        {
            var plugin = TestSupport.Plugin<IFixableTroubleshooterPlugin>("Hosts File");
            using (var folder = new WorkingFolder())
            {
                folder.File(@"drivers\etc\hosts", line + "\n");
                Assert.Equal(passes, (await plugin.RunTestAsync()).Success);
            }
        }

        [Fact]
        public async Task AMissingMachineConfigIsRestored()
        {
            var plugin = TestSupport.Plugin<IFixableTroubleshooterPlugin>(".NET Framework Integrity");
            using (var folder = new WorkingFolder())
            {
                var expected = "Couldn't find file " + new FileInfo(MachineConfig).FullName;
                Assert.Equal(expected, (await plugin.RunTestAsync()).Details);
                Assert.True((await plugin.RunFixAsync()).Success);
                Assert.Contains("<configSections>", File.ReadAllText(Path.Combine(folder.Path, MachineConfig)));
            }
        }

        [Fact]
        public async Task NetworkFailsWhenTheProductsHostsDoNotResolve()
        {
            var plugin = TestSupport.Plugin<ITroubleshooterPlugin>("Network Connection");
            var events = new PluginEvents(plugin);
            var result = await plugin.RunTestAsync();
            Assert.False(result.Success);
            Assert.Equal(plugin.IssueText, result.Details);
            Assert.Equal(100, events.Progress.Last().Progress);
        }

        [Fact]
        public async Task PermissionsEndInTheErrorResultWithoutWindowsAcls()
        {
            var plugin = TestSupport.Plugin<IFixableTroubleshooterPlugin>("Permissions checker");
            Directory.CreateDirectory(TestSupport.LocalAppData());
            Assert.Equal("Error while performing check", (await plugin.RunTestAsync()).Details);
            Assert.Equal("nothing to fix", (await plugin.RunFixAsync()).Details);
        }

        [Fact]
        public async Task AMissingRootCertificateIsFoundAndAdded()
        {
            var plugin = TestSupport.Plugin<IFixableTroubleshooterPlugin>("Certificate Validator");
            const string thumbprint = "DF3C24F9BFD666761B268073FE06D1CC8D4F82A4";
            using (var folder = new WorkingFolder())
            using (var store = new X509Store(StoreName.Root, StoreLocation.LocalMachine))
            {
                store.Open(OpenFlags.ReadWrite);
                var certificate = store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false)[0];
                try
                {
                    Directory.CreateDirectory(Path.Combine(folder.Path, "certificates"));
                    File.WriteAllBytes(Path.Combine(folder.Path, "certificates", "root.cer"), certificate.RawData);
                    store.Remove(certificate);

                    Assert.Equal("Issues Detected!", (await plugin.RunTestAsync()).Details);
                    Assert.True((await plugin.RunFixAsync()).Success);
                    Assert.True((await plugin.RunTestAsync()).Success);
                }
                finally
                {
                    store.Add(certificate);
                }
            }
        }

        [Fact]
        public async Task RedistCheckerRunsTheStandInAndTheFixRunsNoUnverifiedInstaller()
        {
            var plugin = TestSupport.Plugin<IFixableTroubleshooterPlugin>("C++ Redistributable Tester");
            var installer = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ixnevia", "Troubleshooter", "vcRedist.exe");
            using (var folder = new WorkingFolder())
            using (var keys = new RegistryKeys())
            {
                try
                {
                    File.Copy(Path.Combine(TestSupport.OutFolder, "checkRedist_package.exe"), Path.Combine(folder.Path, "checkRedist_package.exe"));
                    var runtime = keys.Create(Registry.LocalMachine, @"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\x64");
                    runtime.SetValue("Installed", 0);
                    runtime.Flush();
                    Assert.Equal("c++ redistributable error detected", (await plugin.RunTestAsync()).Details);

                    // No signature verifies here, so a file at the installer's path is never run.
                    var record = Path.Combine(folder.Path, "installer.txt");
                    TestSupport.WriteScript(installer, record);
                    var events = new PluginEvents(plugin);
                    Assert.False((await plugin.RunFixAsync()).Success);
                    Assert.False(events.Fixed.Single().Success);
                    Assert.Empty(events.Tested);
                    Assert.False(File.Exists(record));

                    // Without the installer, a failed download fails the fix.
                    File.Delete(installer);
                    events = new PluginEvents(plugin);
                    Assert.Equal("Download VC redist installer manually", (await plugin.RunFixAsync()).Details);
                    Assert.False(events.Fixed.Single().Success);

                    runtime.SetValue("Installed", 1);
                    runtime.Flush();
                    Assert.True((await plugin.RunTestAsync()).Success);
                }
                finally
                {
                    Directory.Delete(Path.GetDirectoryName(Path.GetDirectoryName(installer)), true);
                }
            }
        }

        [Fact]
        public async Task WebView2IsFoundByItsVersionAndItsFixFailsWithoutTheDownload()
        {
            var plugin = TestSupport.Plugin<IFixableTroubleshooterPlugin>("WebView2 Runtime");
            using (var keys = new RegistryKeys())
            {
                Assert.Equal(plugin.IssueText, (await plugin.RunTestAsync()).Details);
                var client = keys.Create(Registry.LocalMachine, @"SOFTWARE\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}");
                client.SetValue("pv", "0.0.0.0");
                Assert.False((await plugin.RunTestAsync()).Success);
                client.SetValue("pv", "120.0.2210.91");
                Assert.True((await plugin.RunTestAsync()).Success);

                try
                {
                    Assert.Equal("Failed to download WebView2 bootstrapper", (await plugin.RunFixAsync()).Details);
                }
                finally
                {
                    Directory.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Ixnevia"), true);
                }
            }
        }

        /// <summary>
        /// What a plug-in raises.
        /// </summary>
        private class PluginEvents
        {
            public PluginEvents(ITroubleshooterPlugin plugin)
            {
                plugin.TestProgressChanged += (sender, e) => Progress.Add(e);
                plugin.TestCompleted += (sender, e) => Tested.Add(e.TestResult);
                if (plugin is IFixableTroubleshooterPlugin fixable)
                {
                    fixable.FixCompleted += (sender, e) => Fixed.Add(e.TestResult);
                }
            }

            public List<TestProgressEventArgs> Progress { get; } = new List<TestProgressEventArgs>();

            public List<TestResult> Tested { get; } = new List<TestResult>();

            public List<TestResult> Fixed { get; } = new List<TestResult>();
        }
    }
}
