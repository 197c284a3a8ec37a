using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace SolvoZo.GUILibrary.Helper
{
    public static class GlassHelper
    {
        [StructLayout(LayoutKind.Sequential)]
        private struct MARGINS
        {
            public int cxLeftWidth;
            public int cxRightWidth;
            public int cyTopHeight;
            public int cyBottomHeight;
        }

        [DllImport("dwmapi.dll")]
        private static extern int DwmIsCompositionEnabled(out bool enabled);

        [DllImport("dwmapi.dll")]
        private static extern int DwmExtendFrameIntoClientArea(IntPtr hwnd, ref MARGINS margins);

        /// <summary>
        /// Extends the frame's glass over the whole client area, so the window's background is
        /// the glass. The window needs its handle first (call from OnSourceInitialized); where
        /// the desktop compositor is off or missing, the window keeps its own background.
        /// </summary>
        public static void AllGlass(Window window)
        {
            IntPtr hwnd = new WindowInteropHelper(window).Handle;
            if (hwnd == IntPtr.Zero)
            {
                return;
            }
            try
            {
                if (DwmIsCompositionEnabled(out bool enabled) != 0 || !enabled)
                {
                    return;
                }
                // Margins of -1 make the whole window one sheet of glass.
                MARGINS margins = new MARGINS { cxLeftWidth = -1, cxRightWidth = -1, cyTopHeight = -1, cyBottomHeight = -1 };
                if (DwmExtendFrameIntoClientArea(hwnd, ref margins) == 0)
                {
                    window.Background = Brushes.Transparent;
                    HwndSource.FromHwnd(hwnd).CompositionTarget.BackgroundColor = Colors.Transparent;
                }
            }
            catch (DllNotFoundException)
            {
            }
        }
    }
}
