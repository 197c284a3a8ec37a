using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using Telerik.Windows.Controls;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.Graphics.Gdi;

namespace SolvoZo.GUILibrary.Helper
{
    public static class WindowHelper
    {
        public static void SetHeightFromWorkArea(Window targetWindow, Window parentWindow, double multiplier)
        {
            HWND hwnd = (HWND)new WindowInteropHelper(parentWindow).Handle;
            DpiScale dpiInfo = VisualTreeHelper.GetDpi(parentWindow);
            HMONITOR hMonitor = PInvoke.MonitorFromWindow(
                hwnd,
                MONITOR_FROM_FLAGS.MONITOR_DEFAULTTONEAREST);
            MONITORINFO mi = new MONITORINFO();
            // cbSize must be set to the structure size before GetMonitorInfo is called.
            mi.cbSize = (uint)Marshal.SizeOf(new MONITORINFO());

            // If the monitor query fails the window is left unchanged.
            if (PInvoke.GetMonitorInfo(hMonitor, ref mi))
            {
                // The work area comes in device pixels and is divided by the DPI scale to get WPF
                // units; a 1400 pixel high work area at 1.75 scale gives 800 units, and a
                // multiplier of 0.9 then sets the height to 720. The top offset adds the work
                // area's top, scaled to WPF units, to half of the spare height in WPF units.
                double windowHeight = mi.rcWork.Height / dpiInfo.DpiScaleY;
                targetWindow.Height = windowHeight * multiplier;
                targetWindow.Top = mi.rcWork.top / dpiInfo.DpiScaleY + (windowHeight - targetWindow.Height) / 2;
            }
        }

        public static void CenterInWorkArea(Window targetWindow, Window parentWindow)
        {
            HWND hwnd = (HWND)new WindowInteropHelper(parentWindow).Handle;
            DpiScale dpiInfo = VisualTreeHelper.GetDpi(parentWindow);
            HMONITOR hMonitor = PInvoke.MonitorFromWindow(
                hwnd,
                MONITOR_FROM_FLAGS.MONITOR_DEFAULTTONEAREST);
            MONITORINFO mi = new MONITORINFO();
            mi.cbSize = (uint)Marshal.SizeOf(new MONITORINFO());

            if (PInvoke.GetMonitorInfo(hMonitor, ref mi))
            {
                double windowHeight = mi.rcWork.Height / dpiInfo.DpiScaleY;
                targetWindow.Top = mi.rcWork.top / dpiInfo.DpiScaleY + (windowHeight - targetWindow.Height) / 2;
            }
        }

        public static void SetHeightFromWorkArea(RadWindow targetWindow, Window parentWindow, double multiplier)
        {
            // Window.GetWindow returns the window that hosts the RadWindow, and that host is what
            // gets sized.
            Window w = Window.GetWindow(targetWindow);
            SetHeightFromWorkArea(w, parentWindow, multiplier);
        }
        
        public static void CenterInWorkArea(RadWindow targetWindow, Window parentWindow)
        {
            Window w = Window.GetWindow(targetWindow);
            CenterInWorkArea(w, parentWindow);
        }

        public static Window? GetParent(DependencyObject control)
        {
            return control.ParentOfType<Window>();
        }
    }
}
