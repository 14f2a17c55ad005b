using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Ixnevia.Troubleshooter.App.Plugins;
using Ixnevia.Troubleshooter.Plugin;
using Ixnevia.Troubleshooter.Services;
using Microsoft.Win32;

namespace Ixnevia.Troubleshooter.Tests
{
    /// <summary>
    /// The built app folder, the plug-ins as the app loads them, and clean-up of what a test makes.
    /// </summary>
    internal static class TestSupport
    {
        public static readonly string OutFolder = FindOutFolder();

        private static readonly Lazy<List<ITroubleshooterPlugin>> LoadedPlugins = new Lazy<List<ITroubleshooterPlugin>>(
            () => new PluginsLoader(ServiceProviderBootstrap.ServiceProvider)
                .LoadPlugins(Path.Combine(OutFolder, "plugins"), ServiceProviderBootstrap.ServiceProvider)
                .ToList());

        public static List<ITroubleshooterPlugin> Plugins => LoadedPlugins.Value;

        public static T Plugin<T>(string name) => (T)Plugins.Single(plugin => plugin.Name == name);

        public static string LocalAppData(params string[] parts) =>
            Path.Combine(new[] { Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Ixnevia" }.Concat(parts).ToArray());

        public static void WaitUntil(Func<bool> condition, int seconds = 30)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.Elapsed.TotalSeconds > seconds)
                {
                    throw new TimeoutException("condition not met in " + seconds + " s");
                }

                Thread.Sleep(20);
            }
        }

        /// <summary>
        /// Deletes a folder that a test made, if it is there.
        /// </summary>
        public static void DeleteFolder(string path)
        {
            if (Directory.Exists(path))
            {
                Directory.Delete(path, true);
            }
        }

        /// <summary>
        /// A program for Process.Start: a shell script that appends its arguments to a file.
        /// </summary>
        public static void WriteScript(string path, string recordFile, int exitCode = 0)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, $"#!/bin/sh\necho \"$@\" >> '{recordFile}'\nexit {exitCode}\n");
            Process.Start("chmod", $"+x \"{path}\"").WaitForExit();
        }

        private static string FindOutFolder()
        {
            var folder = new DirectoryInfo(Path.GetDirectoryName(typeof(TestSupport).Assembly.Location));
            while (!File.Exists(Path.Combine(folder.FullName, "Ixnevia.Troubleshooter.slnx")))
            {
                folder = folder.Parent;
            }

            return Path.Combine(folder.FullName, "out");
        }
    }

    /// <summary>
    /// The one UI thread of the tests, with its message loop running as the app's does; windows
    /// are made and used on it.
    /// </summary>
    internal static class Ui
    {
        private static readonly Lazy<Control> Loop = new Lazy<Control>(() =>
        {
            Control control = null;
            var ready = new ManualResetEventSlim();
            var thread = new Thread(() =>
            {
                control = new Control();
                control.CreateControl();
                ready.Set();
                Application.Run();
            });
            thread.IsBackground = true;
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            ready.Wait();
            return control;
        });

        public static T Run<T>(Func<T> function) => (T)Loop.Value.Invoke(function);

        public static void Run(Action action) => Loop.Value.Invoke(action);
    }

    /// <summary>
    /// The working folder of one test, a new one unless named; on Dispose the old one comes back
    /// and a new one goes.
    /// </summary>
    internal sealed class WorkingFolder : IDisposable
    {
        private readonly string _previous = Directory.GetCurrentDirectory();
        private readonly bool _isNew;

        public WorkingFolder(string path = null)
        {
            _isNew = path == null;
            Path = path ?? System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ixnevia-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path);
            Directory.SetCurrentDirectory(Path);
        }

        public string Path { get; }

        public string File(string relativePath, string content)
        {
            var full = System.IO.Path.Combine(Path, relativePath);
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(full));
            System.IO.File.WriteAllText(full, content);
            return full;
        }

        public void Dispose()
        {
            Directory.SetCurrentDirectory(_previous);
            if (_isNew)
            {
                Directory.Delete(Path, true);
            }
        }
    }

    /// <summary>
    /// Registry keys that a test makes, deleted with everything below them on Dispose.
    /// </summary>
    internal sealed class RegistryKeys : IDisposable
    {
        private readonly List<Tuple<RegistryKey, string>> _made = new List<Tuple<RegistryKey, string>>();

        public RegistryKey Create(RegistryKey hive, string path)
        {
            // The first key of the path that is not there yet goes, with all below it.
            var parts = path.Split('\\');
            var made = Enumerable.Range(1, parts.Length)
                .Select(count => string.Join("\\", parts.Take(count)))
                .FirstOrDefault(key => hive.OpenSubKey(key) == null);
            _made.Add(Tuple.Create(hive, made ?? path));
            return hive.CreateSubKey(path);
        }

        public void Dispose()
        {
            foreach (var key in _made)
            {
                key.Item1.DeleteSubKeyTree(key.Item2, false);
            }
        }
    }
}
