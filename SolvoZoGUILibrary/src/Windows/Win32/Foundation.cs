/*
 * A handle is made from a native integer only by an explicit cast, but it turns back into one
 * implicitly. A rectangle keeps its four edges.
 */
namespace Windows.Win32.Foundation {
    // Win32 window handle and rectangle that Helper/WindowHelper.cs uses.

    /// <summary>A window handle.</summary>
    internal readonly struct HWND {
        internal readonly nint Value;

        internal HWND(nint value) { Value = value; }

        public static explicit operator HWND(nint value) => new HWND(value);

        public static implicit operator nint(HWND value) => value.Value;
    }

    internal struct RECT {
        internal int left;
        internal int top;
        internal int right;
        internal int bottom;

        /// <summary>
        /// Edges at 100 and 740 give 640.
        /// </summary>
        internal readonly int Width => right - left;

        internal readonly int Height => bottom - top;
    }
}
