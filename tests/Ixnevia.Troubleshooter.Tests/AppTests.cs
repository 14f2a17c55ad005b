using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Ixnevia.Troubleshooter.App;
using Ixnevia.Troubleshooter.App.Plugins;
using Ixnevia.Troubleshooter.Plugin;
using Ixnevia.Troubleshooter.Plugin.Event;
using Xunit;

namespace Ixnevia.Troubleshooter.Tests
{
    /// <summary>
    /// The app's start paths and the plug-in controller that both windows use.
    /// </summary>
    public class AppTests
    {
        [Fact]
        public void TheMainWindowStartReachesTheBrowserVersionRefusal()
        {
            var started = DateTime.Now.AddSeconds(-1);
            var start = new ProcessStartInfo("mono", "Ixnevia.Troubleshooter.App.exe")
            {
                WorkingDirectory = TestSupport.OutFolder,
                UseShellExecute = false,
            };
            using (var app = Process.Start(start))
            {
                Assert.True(app.WaitForExit(60000));
            }

            var logs = new DirectoryInfo(TestSupport.LocalAppData("Log")).GetFiles("ow-troubleshooter_*.log")
                .Where(file => file.LastWriteTime >= started)
                .Select(file => File.ReadAllText(file.FullName));
            Assert.Contains(logs, log => log.Contains("WebBrowser control version: 4.0.0.0 is not supported")
                && log.Contains("Failed to initialize WebViewController"));
        }

        [Fact]
        public void TheTesterWindowTestsAndFixesThePlugIns()
        {
            var folder = new WorkingFolder(TestSupport.OutFolder);
            var hosts = folder.File(Path.Combine("drivers", "etc", "hosts"), "127.0.0.1 content.example\n");
            var form = Ui.Run(() => new MainForm());
            try
            {
                Ui.Run(form.Show);
                Control Find(string name) => form.Controls.Find(name, true).Single();
                string Text(string name) => Ui.Run(() => Find(name).Text);
                List<string> Log() => Ui.Run(() => ((ListBox)Find("log")).Items.Cast<string>().ToList());
                void Click(string name) => Ui.Run(() => ((Button)Find(name)).PerformClick());
                Assert.Equal(12, Ui.Run(() => Find("plugins").Controls.OfType<CheckBox>().Count()));
                Assert.False(Ui.Run(() => Find("fix_Disk Space").Visible));

                Click("test_Hosts File");
                TestSupport.WaitUntil(() => Text("result_Hosts File").StartsWith("Issue:"));
                Assert.Equal(100, Ui.Run(() => ((ProgressBar)Find("progress_Hosts File")).Value));
                Assert.Contains("[Error] EVENT_JOB_FINISHED: Hosts File Test failed", Log().Last());

                Ui.Run(() =>
                {
                    foreach (var checkBox in Find("plugins").Controls.OfType<CheckBox>().Where(box => box.Text != "Hosts File"))
                    {
                        checkBox.Checked = false;
                    }
                });
                Click("fixSelected");
                TestSupport.WaitUntil(() => Log().Contains("[Info] EVENT_JOB_FINISHED: Fix job finished"));
                Assert.Equal("OK: Issue has been resolved", Text("result_Hosts File"));
                Assert.Equal(new[] { "127.0.0.1 content.example" }, File.ReadAllLines(hosts + ".bak"));

                Click("testSelected");
                TestSupport.WaitUntil(() => Log().Contains("[Info] EVENT_JOB_FINISHED: Test job finished"));
                Assert.Equal("OK: No Issues Detected", Text("result_Hosts File"));
                Assert.False(Ui.Run(() => ((CheckBox)Find("select_Hosts File")).Checked));
                Assert.Contains("[Info] EVENT_PROGRESS_CHANGED: Hosts File Test 100%: Test complete", Log());
            }
            finally
            {
                Ui.Run(form.Dispose);
                folder.Dispose();
                Directory.Delete(Path.Combine(TestSupport.OutFolder, "drivers"), true);
            }
        }

        [Fact]
        public void TestForIssuesRunsFirstAloneThenTheOthersTogetherThenLast()
        {
            var run = new JobRun();
            run.Add("last", OrderPreference.Last, true);
            run.Add("first", OrderPreference.First, true);
            run.Add("normal", OrderPreference.Normal, true);
            run.Add("high", OrderPreference.High, true);
            var controller = run.Controller();

            controller.TestForIssues();
            run.WaitForJob("Test");

            Assert.Equal(new[] { "start first", "end first" }, run.Steps.Take(2));
            Assert.Equal(new[] { "start high", "start normal" }, run.Steps.Skip(2).Take(2).OrderBy(step => step));
            Assert.Equal(new[] { "start last", "end last" }, run.Steps.Skip(6));
            Assert.Equal("EVENT_JOB_STARTED", run.Events.First());
            Assert.All(controller.Plugins, plugin => Assert.False(plugin.IsSelected));
        }

        [Fact]
        public void HeadPlugInsSortFirstAndTailPlugInsLastWithEqualsComparingEqual()
        {
            var steps = new List<string>();
            var head = new RecordingPlugin("head", OrderPreference.Head, true, steps);
            var tail = new RecordingPlugin("tail", OrderPreference.Tail, true, steps);
            var none = new RecordingPlugin("none", OrderPreference.None, true, steps);
            var comparer = new OrderPreferenceComparer();
            Assert.Equal(0, comparer.Compare(head, new RecordingPlugin("head 2", OrderPreference.Head, true, steps)));
            Assert.Equal(0, comparer.Compare(tail, tail));
            Assert.Equal(0, comparer.Compare(none, none));

            var plugins = new List<ITroubleshooterPlugin> { tail, none, head, tail, head, none };
            plugins.Sort(comparer);
            Assert.Equal(new[] { "head", "head", "none", "none", "tail", "tail" }, plugins.Select(plugin => plugin.Name));
        }

        [Fact]
        public void AFailedFirstPlugInEndsTheJobAndAFailedOtherSkipsTheLastOnes()
        {
            var run = new JobRun();
            run.Add("first", OrderPreference.First, false);
            run.Add("normal", OrderPreference.None, true);
            var controller = run.Controller();
            controller.TestForIssues();
            run.WaitForJob("Test");
            Assert.Equal(new[] { "start first", "end first" }, run.Steps);

            run = new JobRun();
            run.Add("normal", OrderPreference.None, false);
            run.Add("last", OrderPreference.Tail, true);
            controller = run.Controller();
            controller.TestForIssues();
            run.WaitForJob("Test");
            Assert.Equal(new[] { "start normal", "end normal" }, run.Steps);
        }

        [Fact]
        public void FixSelectedIssuesFixesTheSelectedPlugInsThatNeedAFix()
        {
            var run = new JobRun();
            run.Add("broken", OrderPreference.None, false);
            run.Add("fine", OrderPreference.None, true);
            run.Add("broken but left out", OrderPreference.None, false);
            var controller = run.Controller();
            controller.TestForIssues();
            run.WaitForJob("Test");

            controller.AddToSelection("broken");
            controller.AddToSelection("fine");
            controller.AddToSelection("broken but left out");
            controller.RemoveFromSelection("broken but left out");
            run.Steps.Clear();
            controller.FixSelectedIssues();
            run.WaitForJob("Fix");
            Assert.Equal(new[] { "fix broken" }, run.Steps);
            Assert.False(controller.Plugins.Single(plugin => plugin.Plugin.Name == "broken").RequiresFix);
        }

        /// <summary>
        /// A job of the plug-in controller over plug-ins that record when they run.
        /// </summary>
        private class JobRun : IJSCallbackDelegate
        {
            private readonly List<ITroubleshooterPlugin> _plugins = new List<ITroubleshooterPlugin>();
            private readonly ManualResetEventSlim _finished = new ManualResetEventSlim();
            private string _finishedJob;

            public List<string> Steps { get; } = new List<string>();

            public List<string> Events { get; } = new List<string>();

            public bool IsFirstTimeTest { get; set; }

            public void Add(string name, OrderPreference order, bool passes)
            {
                _plugins.Add(new RecordingPlugin(name, order, passes, Steps));
            }

            public MainPluginsController Controller()
            {
                return new MainPluginsController(_plugins) { Delegate = this };
            }

            public void WaitForJob(string job)
            {
                Assert.True(_finished.Wait(10000));
                Assert.Equal(job, _finishedJob);
                _finished.Reset();
            }

            public void OnEvent(string eventName, object[] args)
            {
                lock (Events)
                {
                    Events.Add(eventName);
                }

                var data = (string)args[0];
                if (eventName == "EVENT_JOB_FINISHED" && data.StartsWith("{\"testResult\""))
                {
                    _finishedJob = data.Split('"')[3];
                    _finished.Set();
                }
            }
        }

        private class RecordingPlugin : IFixableTroubleshooterPlugin
        {
            private readonly bool _passes;
            private readonly List<string> _steps;

            public RecordingPlugin(string name, OrderPreference order, bool passes, List<string> steps)
            {
                Name = name;
                OrderPreference = order;
                _passes = passes;
                _steps = steps;
            }

            public string Name { get; }

            public string Description => Name;

            public string IssueText => Name + " failed";

            public OrderPreference OrderPreference { get; }

            public Category Category => Category.Ixnevia;

            public event EventHandler<TestProgressEventArgs> TestProgressChanged;

            public event EventHandler<TestCompletedEventArgs> TestCompleted;

            public event EventHandler<TestCompletedEventArgs> FixCompleted;

            public async Task<TestResult> RunTestAsync()
            {
                Step("start " + Name);
                await Task.Delay(100);
                Step("end " + Name);
                var result = new TestResult(_passes, _passes ? "" : IssueText);
                TestProgressChanged?.Invoke(this, new TestProgressEventArgs(100, "", "Test"));
                TestCompleted?.Invoke(this, new TestCompletedEventArgs(result));
                return result;
            }

            public Task<TestResult> RunFixAsync()
            {
                Step("fix " + Name);
                var result = new TestResult(true, "fixed");
                FixCompleted?.Invoke(this, new TestCompletedEventArgs(result));
                return Task.FromResult(result);
            }

            private void Step(string step)
            {
                lock (_steps)
                {
                    _steps.Add(step);
                }
            }
        }
    }
}
