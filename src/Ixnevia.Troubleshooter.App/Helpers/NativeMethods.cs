using System;
using System.Runtime.InteropServices;

namespace Ixnevia.Troubleshooter.App.Helpers
{
    /// <summary>
    /// Win32 calls for the keyboard hook of WebControlInputBlocker.
    /// </summary>
    public static class NativeMethods
    {
        public enum VirtualKeyStates : int
        {
            VK_SHIFT = 0x10,
            VK_CONTROL = 0x11,
            VK_MENU = 0x12,
        }

        [DllImport("kernel32.dll")]
        public static extern uint GetCurrentThreadId();

        [DllImport("user32.dll")]
        public static extern short GetKeyState(VirtualKeyStates nVirtKey);

        public static class WindowsHooks
        {
            public delegate IntPtr CBTProc(int code, IntPtr wParam, IntPtr lParam);

            public enum HookType : int
            {
                WH_KEYBOARD = 2,
                WH_CBT = 5,
                WH_KEYBOARD_LL = 13,
            }

            [DllImport("user32.dll", SetLastError = true)]
            public static extern IntPtr SetWindowsHookEx(HookType hookType, CBTProc lpfn, IntPtr hMod, uint dwThreadId);

            [DllImport("user32.dll")]
            public static extern IntPtr CallNextHookEx(IntPtr hhk, int nCode, IntPtr wParam, IntPtr lParam);
        }
    }
}
