// Stand-in for Telerik UI for WPF (see README.md): buttons and glyphs.
using System.Windows;
using System.Windows.Controls;

namespace Telerik.Windows.Controls
{
    public partial class RadButton : Button
    {
    }

    /// <summary>
    /// Shows its Glyph as text. The icon font whose characters the glyphs name is not part of
    /// this stand-in, so they show in the font the element inherits.
    /// </summary>
    public partial class RadGlyph : TextBlock
    {
        public static readonly DependencyProperty GlyphProperty = DependencyProperty.Register(
            nameof(Glyph), typeof(string), typeof(RadGlyph),
            new PropertyMetadata(null, (d, e) => ((RadGlyph)d).Text = (string)e.NewValue));

        public string Glyph
        {
            get => (string)GetValue(GlyphProperty);
            set => SetValue(GlyphProperty, value);
        }
    }
}

namespace Telerik.Windows.Controls
{
    public partial class RadToggleButton : System.Windows.Controls.Primitives.ToggleButton
    {
    }
}
