/*
 * Script-callable helpers for picking folders, opening URLs, reading app files, reporting the
 * version and checking for a running installer. Each call is forwarded unchanged to the delegate,
 * which also decides the return values.
 */
using System.Runtime.InteropServices;
using Ixnevia.Troubleshooter.App.web_view.web_app.api.delegates;

namespace Ixnevia.Troubleshooter.App.web_view.web_app.api
{
    [ComVisible(true)]
    public class ScriptingObjectUtils
    {
        private IScriptingObjectUtilsDelegate _delegate;

        public ScriptingObjectUtils(IScriptingObjectUtilsDelegate i_Delegate)
        {
            this._delegate = i_Delegate;
        }

        /// <summary>
        /// Omitting the argument passes an empty description, which
        /// ScriptingObjectUtilsDelegateHandler treats as keeping the dialog's default text.
        /// </summary>
        public string OpenSelectFolderPicker(string description = "")
        {
            return this._delegate.OpenSelectFolderPicker(description);
        }

        public bool OpenDefaultBrowser(string url)
        {
            return this._delegate.OpenDefaultBrowser(url);
        }

        public string GetFileContent(string url)
        {
            return this._delegate.GetFileContent(url);
        }

        public string GetVersion()
        {
            return this._delegate.GetVersion();
        }

        public bool InstallerAlreadyRunning()
        {
            return this._delegate.InstallerAlreadyRunning();
        }
    }
}
