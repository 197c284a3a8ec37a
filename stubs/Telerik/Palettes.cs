// Stand-in for Telerik UI for WPF (see README.md): the Fluent theme palette, which holds the
// colours it is given (the stand-in's controls keep the plain WPF look), and theme effects.
using System.Windows.Media;

namespace Telerik.Windows.Controls
{
    public partial class FluentPalette
    {
        public enum ColorVariation
        {
            Light,
            Dark
        }

        /// <summary>The palette in use; it starts with the Light preset.</summary>
        public static FluentPalette Palette { get; } = new FluentPalette(ColorVariation.Light);

        private FluentPalette(ColorVariation variation)
        {
            Load(variation);
        }

        public Color PrimaryBackgroundColor { get; set; }
        public Color PrimaryMouseOverColor { get; set; }
        public Color MarkerColor { get; set; }
        public Color MarkerMouseOverColor { get; set; }
        public Color AccentColor { get; set; }
        public Color AccentFocusedColor { get; set; }
        public Color AccentMouseOverColor { get; set; }
        public Color AccentPressedColor { get; set; }
        public double InputOpacity { get; set; }
        public double ReadOnlyOpacity { get; set; }

        /// <summary>Puts the colours of the Light or Dark preset into Palette.</summary>
        public static void LoadPreset(ColorVariation variation) => Palette.Load(variation);

        private void Load(ColorVariation variation)
        {
            bool dark = variation == ColorVariation.Dark;
            PrimaryBackgroundColor = dark ? Colors.Black : Colors.White;
            PrimaryMouseOverColor = dark ? Color.FromRgb(0x33, 0x33, 0x33) : Color.FromRgb(0xE6, 0xE6, 0xE6);
            MarkerColor = dark ? Colors.White : Colors.Black;
            MarkerMouseOverColor = MarkerColor;
            AccentColor = Color.FromRgb(0x00, 0x78, 0xD7);
            AccentFocusedColor = Color.FromRgb(0x00, 0x63, 0xB1);
            AccentMouseOverColor = Color.FromRgb(0x42, 0x9C, 0xE3);
            AccentPressedColor = Color.FromRgb(0x00, 0x5A, 0x9E);
            InputOpacity = 0.6;
            ReadOnlyOpacity = 0.5;
        }
    }
}

namespace Telerik.Windows.Controls.MaterialControls
{
    public static class ThemeEffectsHelper
    {
        /// <summary>Whether themed controls may draw acrylic (blurred, see-through) backgrounds.</summary>
        public static bool IsAcrylicEnabled { get; set; } = true;
    }
}
