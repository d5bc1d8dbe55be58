/*
 * Gives a WPF window a native owner, such as CorelDRAW's main window, so that it stays above its
 * owner and minimizes with it. Program calls it from SourceInitialized, once the handle exists and
 * before the first paint.
 */
using System;
using System.Windows;
using System.Windows.Interop;

namespace BeldeRix
{
    public static class NativeWindowOwner
    {
        public static void Set(Window window, IntPtr owner)
        {
            new WindowInteropHelper(window).Owner = owner;
        }
    }
}
