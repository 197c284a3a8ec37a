using System.Runtime.InteropServices;
using Windows.Win32.Foundation;
using Windows.Win32.Graphics.Gdi;

namespace Windows.Win32 {
    /// <summary>The user32 monitor functions that Helper/WindowHelper.cs calls.</summary>
    internal static class PInvoke {
        [DllImport("USER32.dll", ExactSpelling = true)]
        internal static extern HMONITOR MonitorFromWindow(HWND hwnd, MONITOR_FROM_FLAGS dwFlags);

        [DllImport("USER32.dll", ExactSpelling = true)]
        private static extern int GetMonitorInfoW(HMONITOR hMonitor, ref MONITORINFO lpmi);

        /// <summary>Fills lpmi (its cbSize set first) for the monitor; false if the call fails.</summary>
        internal static bool GetMonitorInfo(HMONITOR hMonitor, ref MONITORINFO lpmi) => GetMonitorInfoW(hMonitor, ref lpmi) != 0;
    }
}
