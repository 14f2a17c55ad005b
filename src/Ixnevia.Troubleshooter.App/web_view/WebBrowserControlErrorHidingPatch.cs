/*
 * Hides an error view that the WebBrowser control nests inside its own window tree. Start begins a
 * 500 ms System.Timers.Timer. Each tick moves onto the control's UI thread with Invoke, then
 * follows the child windows Shell Embedding, Shell DocObject View, Internet Explorer_Server and an
 * inner Shell Embedding through FindWindowEx, and hides the last one with ShowWindow. Stop halts
 * the timer and clears the field, so a later Start builds a fresh timer.
 */
using System;
using System.Runtime.InteropServices;
using System.Timers;
using System.Windows.Forms;

namespace Ixnevia.Troubleshooter.App.web_view
{
    public class WebBrowserControlErrorHidingPatch
    {
        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr FindWindowEx(IntPtr parentHandle, IntPtr childAfter, string className,
            IntPtr windowTitle);

        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        /// <summary>
        /// Values follow the Win32 nCmdShow constants that ShowWindow takes; aliases share a
        /// number, e.g. SW_NORMAL and SW_SHOWNORMAL are both 1.
        /// </summary>
        private enum ShowState
        {
            SW_HIDE = 0,
            SW_SHOWNORMAL = 1,
            SW_NORMAL = 1,
            SW_SHOWMINIMIZED = 2,
            SW_SHOWMAXIMIZED = 3,
            SW_MAXIMIZE = 3,
            SW_SHOWNOACTIVATE = 4,
            SW_SHOW = 5,
            SW_MINIMIZE = 6,
            SW_SHOWMINNOACTIVE = 7,
            SW_SHOWNA = 8,
            SW_RESTORE = 9,
            SW_SHOWDEFAULT = 10,
            SW_FORCEMINIMIZE = 11,
            SW_MAX = 11,
        }


        private WebBrowser _webBrowserControl;
        private System.Timers.Timer _timer;

        public WebBrowserControlErrorHidingPatch(WebBrowser webBrowserControl)
        {
            _webBrowserControl = webBrowserControl;
        }

        public void Start()
        {
            // Prevents a second timer when Start is called again, which WindowWebView does on each
            // top-level navigation error while the window is visible.
            if (_timer != null || _webBrowserControl == null)
            {
                return;
            }

            _timer = new System.Timers.Timer(500);
            _timer.Elapsed += _timer_Elapsed;
            _timer.Start();
        }

        public void Stop()
        {
            if (_timer == null || _webBrowserControl == null)
            {
                return;
            }

            _timer.Stop();
            _timer = null;
        }

        private void _timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Timers.Timer raises Elapsed on a thread-pool thread, but the control's window handle
            // must be read on its UI thread; Invoke also blocks the tick until the lambda
            // finishes.
            _webBrowserControl.Invoke(
                new MethodInvoker(() =>
                {
                    IntPtr handle = FindWindowEx(_webBrowserControl.Handle, IntPtr.Zero, "Shell Embedding", IntPtr.Zero);
                    handle = FindWindowEx(handle, IntPtr.Zero, "Shell DocObject View", IntPtr.Zero);
                    handle = FindWindowEx(handle, IntPtr.Zero, "Internet Explorer_Server", IntPtr.Zero);
                    handle = FindWindowEx(handle, IntPtr.Zero, "Shell Embedding", IntPtr.Zero);
                    ShowWindow(handle, (int)ShowState.SW_HIDE);
                }));
        }
    }
}
