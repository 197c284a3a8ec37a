/*
 * Converts a Colour to a SolidColorBrush for one-way WPF bindings, using Transparent for null.
 */
using System;
using System.Windows.Data;
using System.Windows.Media;
using SolvoZo.Betta.Data;

namespace SolvoZo.Betta.GUI;

[ValueConversion(typeof(Colour), typeof(Brush))]
public class ColourConverter : IValueConverter
{
    #region IValueConverter Members

    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        if (value == null)
            return System.Windows.Media.Brushes.Transparent;

        // A non-Colour value fails the unboxing cast and throws.
        return new SolidColorBrush((Color)(Colour)value);
    }

    /// <summary>
    /// Returns null, so nothing is written back to the source.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        return null;
    }

    #endregion IValueConverter Members
}
