/*
 * Drives the hosting form for the page and decides whether it may close. The constructor hooks
 * FormClosing, and each close then goes through the closing controller, which may veto outright.
 * If the controller allows closing without asking, or Close was called from script, the window
 * closes and the controller is told. Otherwise the page's close-query function decides, and any
 * failure while asking keeps the window open.
 */
using System;
using System.Windows.Forms;
using Ixnevia.Troubleshooter.App.Helpers;
using Ixnevia.Troubleshooter.App.web_view.web_app.api.delegates;

namespace Ixnevia.Troubleshooter.App.web_view.web_app.api.delegate_handlers
{
    public class ScriptingObjectWindowDelegateHandler : IScriptingObjectWindowDelegate
    {
        private const string kJSCallbackQueryClose = "EVENT_QUERY_CLOSE_WINDOW";
        private readonly WindowWebView _window;
        private readonly WebBrowser _webBrowser;
        private IWindowClosingController _controller;
        /// <summary>
        /// Set by Close so that a close started from script skips the page query; nothing resets
        /// it, so later close attempts skip the query as well.
        /// </summary>
        public bool ByPassOnClosing { get; set; }

        public ScriptingObjectWindowDelegateHandler(WebBrowser webBrowser, WindowWebView window, IWindowClosingController controller)
        {
            this._window = window;
            this._webBrowser = webBrowser;
            _controller = controller;

            this._window.FormClosing += new FormClosingEventHandler(WindowClosingCallback);
            ByPassOnClosing = false;
        }

        public bool IsVisible()
        {
            return this._window.Visible;
        }

        public bool IsMinimized()
        {
            return this._window.WindowState == FormWindowState.Minimized;
        }

        public void StartDragging()
        {
            // Releasing mouse capture and then sending a non-client left-button-down on the
            // caption makes the system start a window move, as if the title bar had been pressed.
            Win32.ReleaseCapture();
            Win32.SendMessage(this._window.Handle, Win32.WM_NCLBUTTONDOWN, Win32.HT_CAPTION, 0);
        }

        public void Minimize()
        {
            this._window.WindowState = FormWindowState.Minimized;
        }

        public void Close()
        {
            // The flag must be set before Close, because Close raises FormClosing synchronously
            // and the callback reads the flag there.
            ByPassOnClosing = true;
            this._window.Close();
        }

        public void Show()
        {
            this._window.Visible = true;
        }

        public void Hide()
        {
            this._window.Visible = false;
        }

        public void OpenWindow(string windowName)
        {
            // Opening other windows goes through the form's own delegate, not through this
            // handler.
            this._window.Delegate.OpenWindow(windowName);
        }

        public void OpenWindowWithParameters(string windowName, string argsString)
        {
            this._window.Delegate.OpenWindowWithParams(windowName, argsString);
        }

        private void WindowClosingCallback(object sender, FormClosingEventArgs e)
        {
            bool queryUser = true;
            // The out value replaces the initial true; a false return cancels closing before the
            // page is consulted.
            if (!_controller.OnQueryClosing(out queryUser))
            {
                /* if our controller deny the query closing event, cancel it */
                e.Cancel = true;
                return;
            }

            if (!queryUser || ByPassOnClosing)
            {
                /* if we dont need to query user on closing, let window by closed and notify controller 
                 * and return
                 */
                e.Cancel = false;
                _controller.OnBeforeClosing();
                return;
            }


            try
            {
                // The page function's return value decides: true lets the window close and false
                // keeps it open. A non-bool return fails the cast and, like a null Document, lands
                // in the catch, which keeps the window open.
                object returnValue = _webBrowser.Document.InvokeScript(kJSCallbackQueryClose);
                // No answer from the page lets the window close, and the controller is told below.
                if (returnValue != null)
                {
                    e.Cancel = !(bool)returnValue;
                }
            }
            catch
            {
                e.Cancel = true;
            }

            // The controller is told only when the close will actually go ahead.
            if(!e.Cancel)
            {
                _controller.OnBeforeClosing();
            }
        }

        public int GetWindowHeight()
        {
            // The working area excludes taskbars; the screen is the one Screen.FromControl picks
            // for the window.
            return Screen.FromControl(this._window).WorkingArea.Height;
        }
    }
}
