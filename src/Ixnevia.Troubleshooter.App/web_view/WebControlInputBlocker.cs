using Ixnevia.Troubleshooter.App.Helpers;
using System;

namespace Ixnevia.Troubleshooter.App.web_view
{
    /// <summary>
    /// Installs a keyboard hook on the current thread that swallows the Ctrl key combinations
    /// listed below.
    /// </summary>
    public class WebControlInputBlocker
    {
        // These keys are the keys we want to block when we press with Ctrl
        // see more https://www.meta-chart.com/keycodes
        private static readonly uint[] _blockedCtrlKeys = new uint[]
        {
            0xbb, // Ctrl + "="
            0xbd, // Ctrl + "-"
            0x6d, // Ctrl + numpad "-"
            0x6b, // Ctrl + numpad "+"
        };

        IntPtr _hook;
        /// <summary>
        /// Kept in a field so the delegate passed to native code is not garbage-collected while the
        /// hook is still installed.
        /// </summary>
        NativeMethods.WindowsHooks.CBTProc _callback;

        public WebControlInputBlocker()
        {
        }

        public void Start()
        {
            _callback = new NativeMethods.WindowsHooks.CBTProc(KeyboardProc);
            var threadId = NativeMethods.GetCurrentThreadId();
            // The hook covers only the thread that calls Start. In the controller, that is the
            // thread that built the windows.
            _hook = NativeMethods.WindowsHooks.SetWindowsHookEx(NativeMethods.WindowsHooks.HookType.WH_KEYBOARD, _callback, IntPtr.Zero, threadId);
        }

        private IntPtr KeyboardProc(int code, IntPtr wParam, IntPtr lParam)
        {
            // A negative code means the hook must pass the message on without handling it.
            if (code < 0)
            {
                return NativeMethods.WindowsHooks.CallNextHookEx(IntPtr.Zero, code, wParam, lParam);
            }

            if (!IsCtrlPressed())
            {
                return NativeMethods.WindowsHooks.CallNextHookEx(IntPtr.Zero, code, wParam, lParam);
            }

            for (int i = 0; i < _blockedCtrlKeys.Length; ++i)
            {
                var key = _blockedCtrlKeys[i];

                // wParam holds the virtual key code, so only a listed key itself is blocked.
                if ((int)wParam == (int)key)
                {
                    // A nonzero return stops the keystroke from reaching the window.
                    return (IntPtr)1;
                }
            }

            return NativeMethods.WindowsHooks.CallNextHookEx(IntPtr.Zero, code, wParam, lParam);
        }

        private static bool IsCtrlPressed()
        {
            short state = NativeMethods.GetKeyState(NativeMethods.VirtualKeyStates.VK_CONTROL);

            // return true if the top bit is 1
            return (state & 0x8000) != 0;
        }
    }
}
