/*
 * Greys out or re-enables the Close command in a WPF window's system menu through user32 calls.
 */
using System;
using System.Windows;
using System.Windows.Interop;

namespace Britetec.Tools
{
    internal static class WindowCloseButton
    {
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern IntPtr GetSystemMenu(IntPtr hWnd, bool bRevert);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool EnableMenuItem(IntPtr hMenu, uint uIDEnableItem, uint uEnable);

        public static void SetEnabled(Window window, bool isEnabled)
        {
            var hwnd = new WindowInteropHelper(window).Handle;
            // Before the window has a native handle, for instance before it is first shown, the
            // call does nothing, so it only takes effect once the handle exists.
            if (hwnd == IntPtr.Zero)
            {
                return;
            }

            var menu = GetSystemMenu(hwnd, false);
            if (menu == IntPtr.Zero)
            {
                return;
            }

            const uint SC_CLOSE = 0xF060;
            const uint MF_BYCOMMAND = 0x000;
            const uint MF_ENABLED = 0x000;
            const uint MF_GRAYED = 0x1;

            // MF_BYCOMMAND makes SC_CLOSE be read as a command id rather than as a menu position.
            EnableMenuItem(menu, SC_CLOSE, MF_BYCOMMAND | (isEnabled ? MF_ENABLED : MF_GRAYED));
        }
    }
}
