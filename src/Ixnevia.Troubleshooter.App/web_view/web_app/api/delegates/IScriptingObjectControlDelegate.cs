/*
 * Actions the scripting side can call on the troubleshooter: send logs, list plug-ins as a string,
 * test and retest, edit the selection by plug-in name, fix, launch an executable and report the
 * final outcome.
 */
namespace Ixnevia.Troubleshooter.App.web_view.web_app.api.delegates
{
    public interface IScriptingObjectControlDelegate
    {
        void SendLogs();

        string GetPlugins();

        void TestForIssues();
        void RetestForIssues();

        /// <summary>
        /// Takes the plug-in name the script side sent back.
        /// </summary>
        void AddToSelection(string pluginName);

        void RemoveFromSelection(string pluginName);

        void FixIssues();

        void LaunchElectronApp(string exePath);

        void ReportFinishResult(bool success);

        bool IsFirstTimeTest { get; set; }
    }
}
