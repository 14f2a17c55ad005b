/*
 * Script-callable window controls. Two read-only properties report visibility and minimized state,
 * and the methods move, minimize, close, show, hide or open windows. All of them pass straight to
 * the delegate, so the page can drive its hosting form.
 */
using System.Runtime.InteropServices;
using Ixnevia.Troubleshooter.App.web_view.web_app.api.delegates;

namespace Ixnevia.Troubleshooter.App.web_view.web_app.api
{
    [ComVisible(true)]
    public class ScriptingObjectWindow
    {
        private IScriptingObjectWindowDelegate _delegate;

        public ScriptingObjectWindow(IScriptingObjectWindowDelegate i_Delegate)
        {
            this._delegate = i_Delegate;
        }

        /// <summary>
        /// Read through the delegate on every access, so script sees the form's current state
        /// rather than a cached value.
        /// </summary>
        public bool Visible
        {
            get
            {
                return this._delegate.IsVisible();
            }
        }

        public bool Minimized
        {
            get
            {
                return this._delegate.IsMinimized();
            }
        }

        public void StartDragging()
        {
            this._delegate.StartDragging();
        }

        public void Minimize()
        {
            this._delegate.Minimize();
        }

        public void Close()
        {
            this._delegate.Close();
        }

        public void Show()
        {
            this._delegate.Show();
        }

        public void Hide()
        {
            this._delegate.Hide();
        }

        public void OpenWindow(string windowName)
        {
            this._delegate.OpenWindow(windowName);
        }

        public void OpenWindowWithParameters(string windowName, string argsString)
        {
            this._delegate.OpenWindowWithParameters(windowName, argsString);
        }

        /// <summary>
        /// In ScriptingObjectWindowDelegateHandler this is the working-area height of the screen
        /// showing the window, not the window's own height.
        /// </summary>
        public int GetWindowHeight()
        {
            return this._delegate.GetWindowHeight();
        }
    }
}
