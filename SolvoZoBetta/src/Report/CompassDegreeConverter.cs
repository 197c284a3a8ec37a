/*
 * A WPF value converter that maps the four cardinal headings in degrees to localised compass
 * letters. Any other value, or a value that is not a double, becomes an empty string. The
 * converter works in one direction only.
 */
using SolvoZo.Squid.Languages;
using System;
using System.Globalization;
using System.Windows.Data;

namespace SolvoZo.Betta.Report
{
    class CompassDegreeConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Only a boxed double matches, so an int 90 gives "". The equality tests are exact, so
            // 45, 359.9 and 360 also give "".
            if (value is double)
            {
                double v = (double)value;

                if (v == 0) // N
                {
                    return Language.CompassN;
                    
                }
                else if (v == 90) // E
                {
                    return Language.CompassE;
                }
                else if (v == 180) // S
                {
                    return Language.CompassS;
                }
                else if (v == 270) // W
                {
                    return Language.CompassW;
                }
            }

            return "";
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Any binding that uses this converter must be one-way, since converting back always
            // throws.
            throw new NotSupportedException();
        }
    }
}
