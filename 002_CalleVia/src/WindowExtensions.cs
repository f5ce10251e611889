/*
 * Extension methods that gray out or restore the Close item of a WPF window's system menu through
 * user32, which also disables or re-enables the title-bar close button.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.Windows;
using System.Windows.Interop;

namespace CalleVia
{
    public static class WindowExtensions
    {
        private const uint SC_CLOSE = 0xF060;
        private const uint MF_ENABLED = 0x0;
        private const uint MF_GRAYED = 0x1;

        [DllImport("user32.dll")]
        private static extern IntPtr GetSystemMenu(IntPtr hWnd, bool bRevert);

        [DllImport("user32.dll")]
        private static extern bool EnableMenuItem(IntPtr hMenu, uint uIDEnableItem, uint uEnable);

        public static void DisableCloseButton(this Window window)
        {
            // The handle is zero until the window's Win32 source exists, so call these after the
            // window is shown or its source is initialized.
            var windowHandle = new WindowInteropHelper(window).Handle;
            // Passing false returns the window's own menu copy for editing instead of resetting it
            // to the default menu.
            var systemMenu = GetSystemMenu(windowHandle, false);
            EnableMenuItem(systemMenu, SC_CLOSE, MF_GRAYED);
        }

        public static void EnableCloseButton(this Window window)
        {
            var windowHandle = new WindowInteropHelper(window).Handle;
            var systemMenu = GetSystemMenu(windowHandle, false);
            // MF_ENABLED restores the item that DisableCloseButton grayed.
            EnableMenuItem(systemMenu, SC_CLOSE, MF_ENABLED);
        }
    }
}
