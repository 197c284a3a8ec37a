/*
 * Reports a dark theme when the Fluent palette's primary background color is exactly black.
 */
using System.Windows.Media;
using static Telerik.Windows.Controls.FluentPalette;

namespace SolvoZo.GUILibrary.Helper
{
    public static class ThemeHelper
    {
        public static bool IsDarkTheme()
        {
            return Palette.PrimaryBackgroundColor == Colors.Black;
        }
    }
}
