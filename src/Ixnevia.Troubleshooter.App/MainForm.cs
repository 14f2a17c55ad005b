using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Ixnevia.Troubleshooter.App.Plugins;
using Ixnevia.Troubleshooter.App.Properties;
using Ixnevia.Troubleshooter.Services;

namespace Ixnevia.Troubleshooter.App
{
    /// <summary>
    /// The native test window of "-tester": one row a plug-in, the selection's Test and Fix, and
    /// a log of every event that the plug-in controller sends.
    /// </summary>
    public class MainForm : Form, IJSCallbackDelegate
    {
        private readonly MainPluginsController _pluginsController;
        private readonly Dictionary<string, PluginRow> _rows = new Dictionary<string, PluginRow>();
        private TableLayoutPanel _pluginsTable;
        private ListBox _logList;

        public MainForm()
        {
            var serviceProvider = ServiceProviderBootstrap.ServiceProvider;
            var plugins = new PluginsLoader(serviceProvider).LoadPlugins(Settings.Default.PluginsDir, serviceProvider);
            _pluginsController = new MainPluginsController(plugins);
            InitializeComponent();
            foreach (var pluginController in _pluginsController.Plugins)
            {
                AddPluginRow(pluginController);
            }

            _pluginsController.Delegate = this;
        }

        public bool IsFirstTimeTest { get; set; } = true;

        /// <summary>
        /// Called from the plug-ins' threads; the window is updated on its own thread.
        /// </summary>
        public void OnEvent(string eventName, object[] args)
        {
            if (IsDisposed || !IsHandleCreated)
            {
                return;
            }

            BeginInvoke((MethodInvoker)(() => ShowEvent(eventName, args)));
        }

        private void ShowEvent(string eventName, object[] args)
        {
            var data = args != null && args.Length > 0 ? JObject.Parse((string)args[0]) : new JObject();
            var plugin = (string)data["plugin"];
            _rows.TryGetValue(plugin ?? "", out var row);
            var severity = MessageSeverity.Info;
            string text;

            if (eventName == "EVENT_PROGRESS_CHANGED" && row != null)
            {
                row.Progress.Value = Math.Max(0, Math.Min(100, (int)data["progress"]));
                text = $"{plugin} {data["type"]} {data["progress"]}%: {data["message"]}";
            }
            else if (eventName == "EVENT_JOB_FINISHED" && data["success"] != null && row != null)
            {
                var success = (bool)data["success"];
                severity = success ? MessageSeverity.Info : MessageSeverity.Error;
                row.Result.Text = $"{(success ? "OK" : "Issue")}: {data["details"]}";
                text = $"{plugin} {data["functionality"]} {(success ? "passed" : "failed")}: {data["details"]}";
            }
            else if (data["testResult"] != null)
            {
                text = $"{data["testResult"]} job {(eventName == "EVENT_JOB_STARTED" ? "started" : "finished")}";
                RefreshSelection();
            }
            else
            {
                severity = MessageSeverity.Debug;
                text = $"{plugin} {data["status"]} {data["functionality"]}";
            }

            _logList.Items.Add($"[{severity}] {eventName}: {text}");
            _logList.TopIndex = _logList.Items.Count - 1;
        }

        private void RefreshSelection()
        {
            foreach (var pluginController in _pluginsController.Plugins)
            {
                _rows[pluginController.Plugin.Name].Selected.Checked = pluginController.IsSelected;
            }
        }

        private void AddPluginRow(IPluginController pluginController)
        {
            var name = pluginController.Plugin.Name;
            var row = new PluginRow
            {
                Selected = new CheckBox { Name = "select_" + name, Text = name, Checked = pluginController.IsSelected, AutoSize = true },
                Progress = new ProgressBarEx { Name = "progress_" + name, Width = 150, ForeColor = Color.SeaGreen },
                Result = new Label { Name = "result_" + name, AutoSize = true },
            };
            row.Selected.CheckedChanged += (sender, e) =>
            {
                if (row.Selected.Checked)
                {
                    _pluginsController.AddToSelection(name);
                }
                else
                {
                    _pluginsController.RemoveFromSelection(name);
                }
            };

            var testButton = new Button { Name = "test_" + name, Text = "Test" };
            testButton.Click += async (sender, e) => await pluginController.Test();
            var fixButton = new Button { Name = "fix_" + name, Text = "Fix", Visible = pluginController.Fixable };
            fixButton.Click += (sender, e) => pluginController.Fix();

            _pluginsTable.Controls.AddRange(new Control[] { row.Selected, row.Progress, testButton, fixButton, row.Result });
            _rows[name] = row;
        }

        private void InitializeComponent()
        {
            var resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
            _pluginsTable = new TableLayoutPanel { Name = "plugins", ColumnCount = 5, Dock = DockStyle.Top, AutoSize = true };
            var testSelectedButton = new Button { Name = "testSelected", Text = "Test selected", AutoSize = true };
            testSelectedButton.Click += (sender, e) => _pluginsController.TestForIssues();
            var fixSelectedButton = new Button { Name = "fixSelected", Text = "Fix selected", AutoSize = true };
            fixSelectedButton.Click += (sender, e) => _pluginsController.FixSelectedIssues();
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
            buttons.Controls.AddRange(new Control[] { testSelectedButton, fixSelectedButton });
            _logList = new ListBox { Name = "log", Dock = DockStyle.Fill, HorizontalScrollbar = true };

            SuspendLayout();
            Controls.Add(_logList);
            Controls.Add(buttons);
            Controls.Add(_pluginsTable);
            ClientSize = new Size(900, 650);
            Icon = (Icon)resources.GetObject("$this.Icon");
            Name = "MainForm";
            StartPosition = FormStartPosition.CenterScreen;
            Text = "Ixnevia Troubleshooter Tester";
            ResumeLayout(false);
        }

        private class PluginRow
        {
            public CheckBox Selected { get; set; }

            public ProgressBarEx Progress { get; set; }

            public Label Result { get; set; }
        }
    }
}
