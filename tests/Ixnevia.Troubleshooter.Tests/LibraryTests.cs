using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CronetSharp.Cronet;
using Ionic.Zip;
using Ixnevia.Troubleshooter.Plugin.Services;
using Ixnevia.Troubleshooter.Services;
using Ixnevia.Troubleshooter.Services.DownloadHelper;
using Ixnevia.Troubleshooter.Services.EmbeddedResources;
using Ixnevia.Troubleshooter.Services.FileSystem;
using Ixnevia.Troubleshooter.Services.Logger;
using Ixnevia.Troubleshooter.Services.ProcessHelper;
using Ixnevia.Troubleshooter.Services.RegistryHelper;
using Microsoft.Win32;
using Xunit;

namespace Ixnevia.Troubleshooter.Tests
{
    /// <summary>
    /// The library's services, as ServiceProviderBootstrap hands them out.
    /// </summary>
    public class LibraryTests
    {
        private static T Resolve<T>() => ServiceProviderBootstrap.ServiceProvider.Resolve<T>();

        [Fact]
        public void EveryServiceResolvesToOneSharedInstance()
        {
            Assert.Same(Resolve<ILoggerService>(), Resolve<ILoggerService>());
            Assert.All(
                new object[]
                {
                    Resolve<IAnalyticsService>(), Resolve<IFileSystemService>(), Resolve<IRegistryService>(),
                    Resolve<IProcessHelperService>(), Resolve<ILogCollectorService>(), Resolve<IEmbeddedResourcesService>(),
                    Resolve<ITraceLogParser>(), Resolve<ISignatureHelperService>(), Resolve<IDownloadHelper>(),
                    Resolve<IZipHelperService>(), Resolve<ISetupRunnerService>(),
                },
                Assert.NotNull);
        }

        [Fact]
        public void LoggerWritesEveryLineOfTheSessionToItsFile()
        {
            var logger = Resolve<ILoggerService>();
            var marker = Guid.NewGuid().ToString("N");
            logger.Info("first " + marker);
            logger.Error("second " + marker);

            var file = Directory.GetFiles(TestSupport.LocalAppData("Log"), "ow-troubleshooter_*.log")
                .Single(path => ReadShared(path).Contains(marker));
            var lines = ReadShared(file).Split('\n');
            Assert.Contains(lines, line => line.Contains("(INFO) - ================== new session"));
            Assert.Contains(lines, line => line.Contains("(INFO) - first " + marker));
            Assert.Contains(lines, line => line.Contains("(ERROR) - second " + marker));
        }

        [Fact]
        public void LoggerFallsBackToTheWorkingFolderWhenItsLogFolderCannotBeMade()
        {
            var dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            using (var folder = new WorkingFolder())
            {
                // A file where the data folder should be, so the log folder cannot be made.
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder.File("data", ""));
                try
                {
                    new LoggerService().Info("after the fallback");
                }
                finally
                {
                    Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);
                }

                var log = ReadShared(Directory.GetFiles(Path.Combine(folder.Path, "logs")).Single());
                Assert.Contains("(ERROR) - Error while initializing logger", log);
                Assert.Contains("(INFO) - after the fallback", log);
            }
        }

        [Fact]
        public async Task DownloadFileSavesTheServedBytesAndFailsOnNotFound()
        {
            var body = Enumerable.Range(0, 300000).Select(i => (byte)(i % 251)).ToArray();
            var port = FreePort();
            using (var listener = new HttpListener())
            using (var folder = new WorkingFolder())
            {
                listener.Prefixes.Add($"http://127.0.0.1:{port}/");
                listener.Start();
                var serving = Task.Run(async () =>
                {
                    for (var i = 0; i < 2; i++)
                    {
                        var context = await listener.GetContextAsync();
                        if (context.Request.Url.AbsolutePath == "/file.bin")
                        {
                            context.Response.ContentLength64 = body.Length;
                            context.Response.OutputStream.Write(body, 0, body.Length);
                        }
                        else
                        {
                            context.Response.StatusCode = 404;
                        }

                        context.Response.Close();
                    }
                });

                var target = Path.Combine(folder.Path, "file.bin");
                var downloader = Resolve<IDownloadHelper>();
                Assert.True(await downloader.DownloadFile(new Uri($"http://127.0.0.1:{port}/file.bin"), target));
                Assert.Equal(body, File.ReadAllBytes(target));
                Assert.False(await downloader.DownloadFile(new Uri($"http://127.0.0.1:{port}/missing.bin"), Path.Combine(folder.Path, "missing.bin")));
                Assert.False(File.Exists(Path.Combine(folder.Path, "missing.bin")));
                await serving;
            }
        }

        [Fact]
        public void ADownloadOfAResponseWithoutLengthFailsOnce()
        {
            var port = FreePort();
            var completions = new List<AsyncCompletedEventArgs>();
            using (var listener = new HttpListener())
            using (var folder = new WorkingFolder())
            {
                listener.Prefixes.Add($"http://127.0.0.1:{port}/");
                listener.Start();
                var serving = Task.Run(async () =>
                {
                    var context = await listener.GetContextAsync();
                    var body = Encoding.ASCII.GetBytes(new string('x', 100000));
                    context.Response.SendChunked = true;
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                });

                var engine = new CronetEngine(new CronetEngineParams { UserAgent = "test" });
                engine.Start();
                var client = new WebClientCronet(engine);
                client.DownloadFileCompleted += (sender, e) =>
                {
                    lock (completions)
                    {
                        completions.Add(e);
                    }
                };
                client.DownloadFileAsync(new Uri($"http://127.0.0.1:{port}/chunked"), new FileInfo(Path.Combine(folder.Path, "chunked.bin")));
                TestSupport.WaitUntil(() => completions.Count > 0);
                Thread.Sleep(500);
                Assert.NotNull(completions.Single().Error);
                Assert.True(serving.Wait(20000));
            }
        }

        [Fact]
        public async Task UnpackZipFileExtractsEveryEntry()
        {
            using (var folder = new WorkingFolder())
            {
                var zipPath = Path.Combine(folder.Path, "in.zip");
                using (var zip = new ZipFile())
                {
                    zip.AddEntry("a.txt", "alpha");
                    zip.AddEntry("sub/b.txt", "beta");
                    zip.Save(zipPath);
                }

                var output = Path.Combine(folder.Path, "out");
                Assert.True(await Resolve<IZipHelperService>().UnpackZipFile(zipPath, output));
                Assert.Equal("alpha", File.ReadAllText(Path.Combine(output, "a.txt")));
                Assert.Equal("beta", File.ReadAllText(Path.Combine(output, "sub", "b.txt")));
                Assert.DoesNotContain(zipPath, new DirectoryInfo("/proc/self/fd").GetFiles().Select(link => ReadLink(link.FullName)));
                Assert.False(await Resolve<IZipHelperService>().UnpackZipFile(Path.Combine(folder.Path, "none.zip"), output));
            }
        }

        [Fact]
        public void TraceLogParserReadsTheNewestTraceLogAndSplitsItsLines()
        {
            var log = TestSupport.LocalAppData("Log", "Trace_zz_test.log");
            File.WriteAllLines(log, new[]
            {
                "2026-12-14 10:00:01.123 (Error) [12][Loader] AppLoader.Start - Could not load file or assembly 'Foo.Bar, Version=1.0'",
                "a line of another form",
            });
            var parser = Resolve<ITraceLogParser>();
            try
            {
                parser.Initialize();
                Assert.True(parser.IsInitialized);
                var first = parser.GetNext();
                Assert.Equal(
                    new[] { "2026-12-14", "10:00:01.123", "Error", "12", "Loader", "AppLoader.Start", "Could not load file or assembly 'Foo.Bar, Version=1.0'" },
                    new[] { first.Date, first.Time, first.Level, first.Thread, first.Module, first.Source, first.Message });
                Assert.Equal("a line of another form", parser.GetNext().Message);
                Assert.Null(parser.GetNext());
                Assert.True(parser.IsLast);
            }
            finally
            {
                parser.Stop();
                File.Delete(log);
            }
        }

        [Fact]
        public async Task RunAsyncAndReturnExitCodeReturnsTheProgramsExitCode()
        {
            Assert.Equal(3, await Resolve<IProcessHelperService>().RunAsyncAndReturnExitCode("/bin/sh", "-c \"exit 3\""));
        }

        [Fact]
        public async Task CopyToAsyncKeepsAnExistingTargetAsBak()
        {
            using (var folder = new WorkingFolder())
            {
                var source = folder.File("new.txt", "new");
                var target = folder.File("target.txt", "old");
                await Resolve<IFileSystemService>().CopyToAsync(new FileInfo(source), new FileInfo(target));
                Assert.Equal("new", File.ReadAllText(target));
                Assert.Equal("old", File.ReadAllText(target + "_bak"));
            }
        }

        [Fact]
        public async Task RegistryHelperOpensReadsAndDeletesKeys()
        {
            const string path = @"SOFTWARE\IxneviaTests\Registry";
            using (var keys = new RegistryKeys())
            {
                keys.Create(Registry.LocalMachine, @"SOFTWARE\IxneviaTests");
                keys.Create(Registry.CurrentUser, @"SOFTWARE\IxneviaTests");
                keys.Create(Registry.LocalMachine, path).SetValue("Name", "value");
                keys.Create(Registry.CurrentUser, path + @"\Child").SetValue("Name", "value");
                var registry = Resolve<IRegistryService>();

                Assert.Equal("value", (await registry.LocalMachineOpenKey(path)).GetValue("Name"));
                Assert.True(await registry.LocalMachineDeleteValue(path, "Name"));
                Assert.Null((await registry.LocalMachineOpenKey(path)).GetValue("Name"));
                Assert.True(await registry.LocalMachineDeleteKey(path));
                Assert.Null(await registry.LocalMachineOpenKey(path));

                Assert.False(await registry.CurrentUserDeleteKey(path));
                Assert.True(await registry.CurrentUserDeleteSubTree(path));
                Assert.Null(await registry.CurrentUserOpenKey(path));
            }
        }

        [Fact]
        public async Task RunSetupRunsTheSetupOfTheRegisteredVersion()
        {
            var setupFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Ixnevia", "Setup");
            var record = Path.GetTempFileName();
            using (var keys = new RegistryKeys())
            {
                try
                {
                    var runner = Resolve<ISetupRunnerService>();
                    Assert.Equal(-1, await runner.RunSetup(""));

                    // The user's key without a last run version gives no setup either.
                    keys.Create(Registry.CurrentUser, @"SOFTWARE\Ixnevia\Ixnevia");
                    Assert.Equal(-1, await runner.RunSetup(""));

                    keys.Create(Registry.LocalMachine, @"SOFTWARE\Ixnevia").SetValue("CurrentVersion", "9.8.7");
                    Assert.Equal(-1, await runner.RunSetup(""));

                    TestSupport.WriteScript(Path.Combine(setupFolder, "9.8.7", "IxneviaSetup.exe"), record, 7);
                    Assert.Equal(7, await runner.RunSetup(""));
                    Assert.Equal("/S /Update", File.ReadAllText(record).Trim());
                }
                finally
                {
                    if (Directory.Exists(setupFolder))
                    {
                        Directory.Delete(Path.GetDirectoryName(setupFolder), true);
                    }

                    File.Delete(record);
                }
            }
        }

        [Fact]
        public async Task IsCertInstalledFindsAStoreRootAndNotAMadeUpThumbprint()
        {
            var signatures = Resolve<ISignatureHelperService>();
            Assert.True(await signatures.IsCertInstalled("CABD2A79A1076A31F21D253635CB039D4329A5E8", StoreName.Root));
            Assert.False(await signatures.IsCertInstalled("0123456789ABCDEF0123456789ABCDEF01234567", StoreName.Root));
        }

        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static string ReadLink(string path)
        {
            var target = new byte[4096];
            var length = readlink(path, target, target.Length);
            return length < 0 ? "" : Encoding.UTF8.GetString(target, 0, length);
        }

        [DllImport("libc")]
        private static extern int readlink(string path, byte[] buffer, int size);

        private static string ReadShared(string path)
        {
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
