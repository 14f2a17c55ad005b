/*
 * Script-callable control surface exposed to the page through COM. Each method forwards straight
 * to the delegate with no logic of its own, so behaviour, threading and errors all come from the
 * delegate's implementation.
 */
using System.Runtime.InteropServices;
using Newtonsoft.Json;
using Ixnevia.Troubleshooter.App.Plugins;
using Ixnevia.Troubleshooter.App.web_view.web_app.api.delegates;
using Ixnevia.Troubleshooter.Plugin;

namespace Ixnevia.Troubleshooter.App.web_view.web_app.api
{
    [ComVisible(true)]
    public class ScriptingObjectControl
    {
        private IScriptingObjectControlDelegate _delegate;

        public ScriptingObjectControl(IScriptingObjectControlDelegate i_Delegate)
        {
            this._delegate = i_Delegate;
        }

        public string GetPlugins()
        {
            return this._delegate.GetPlugins();
        }

        public void TestForIssues()
        {
            this._delegate.TestForIssues();
        }

        public void FixIssues()
        {
            this._delegate.FixIssues();
        }

        public void AddToSelection(string plugin)
        {
            this._delegate.AddToSelection(plugin);
        }

        public void RemoveFromSelection(string plugin)
        {
            this._delegate.RemoveFromSelection(plugin);
        }

        /// <summary>
        /// The name differs from the delegate call: this runs SendLogs, which in
        /// ScriptingObjectControlDelegateHandler starts log collection in the background and
        /// returns at once.
        /// </summary>
        public void CreateLogsZip()
        {
            this._delegate.SendLogs();
        }
        public void LaunchElectronApp(string exePath)
        {
            this._delegate.LaunchElectronApp(exePath);
        }

        public void RetestForIssues()
        {
            this._delegate.RetestForIssues();
        }

        /// <summary>
        /// Exposed as a method rather than a property; it reads the delegate's IsFirstTimeTest
        /// flag.
        /// </summary>
        public bool IsFirstTimeTest()
        {
            return _delegate.IsFirstTimeTest;
        }

        public void ReportFinishResult(bool success)
        {
            this._delegate.ReportFinishResult(success);
        }
    }
}
