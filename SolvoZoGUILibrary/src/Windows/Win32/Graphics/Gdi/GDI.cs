namespace Windows.Win32.Graphics.Gdi {
    // Win32 monitor declarations that Helper/WindowHelper.cs calls (user32, see PInvoke.cs).

    /// <summary>A display monitor handle.</summary>
    internal readonly struct HMONITOR {
        internal readonly nint Value;

        internal HMONITOR(nint value) { Value = value; }

        public static explicit operator HMONITOR(nint value) => new HMONITOR(value);

        public static implicit operator nint(HMONITOR value) => value.Value;
    }

    /// <summary>Which monitor MonitorFromWindow returns when the window is on none.</summary>
    internal enum MONITOR_FROM_FLAGS : uint {
        MONITOR_DEFAULTTONULL = 0,
        MONITOR_DEFAULTTOPRIMARY = 1,
        MONITOR_DEFAULTTONEAREST = 2,
    }

    /// <summary>A monitor's bounds and work area (the bounds less the task bar), in device pixels.</summary>
    internal struct MONITORINFO {
        internal uint cbSize;
        internal Foundation.RECT rcMonitor;
        internal Foundation.RECT rcWork;
        internal uint dwFlags;
    }
}
