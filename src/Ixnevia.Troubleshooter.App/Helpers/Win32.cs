using System;
using System.Runtime.InteropServices;

namespace Ixnevia.Troubleshooter.App.Helpers
{
    /// <summary>
    /// Win32 calls that let a borderless window be dragged by its page.
    /// </summary>
    public static class Win32
    {
        public const int WM_NCLBUTTONDOWN = 0xA1;
        public const int HT_CAPTION = 0x2;

        [DllImport("user32.dll")]
        public static extern bool ReleaseCapture();

        [DllImport("user32.dll")]
        public static extern IntPtr SendMessage(IntPtr hWnd, int msg, int wParam, int lParam);
    }
}
