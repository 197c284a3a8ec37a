/*
 * Extension method that turns an AcousticValue's boxed Value into a float, returning NaN for a
 * null value, any other type, or an unparsable string.
 */
using System;
using System.Globalization;
using SolvoZo.Betta.Extra;

namespace SolvoZo.Betta.Data
{
    public static class ValueHelper
    {
        #region New
public static float ToSingle(this AcousticValue value)
{
    if (value == null)
    {
        return float.NaN;
    }

    // Unboxing needs the exact type, so each numeric type has its own check; a boxed int falls
    // through to NaN.
    if (value.Value is float)
    {
        return (float)value.Value;
    }

    if (value.Value is double)
    {
        return Convert.ToSingle((double)value.Value);
    }

    if (value.Value is decimal)
    {
        return Convert.ToSingle((decimal)value.Value);
    }

    string stringValue = value.Value as string;
    if (stringValue != null)
    {
        float r;
        // Strings are parsed with Converter.INTERNAL_CULTURE as the format provider, and
        // NumberStyles.Float allows signs, a decimal point and exponents.
        if (float.TryParse(stringValue, NumberStyles.Float, Converter.INTERNAL_CULTURE, out r))
        {
            return r;
        }
    }


    return float.NaN;
}
        #endregion
    }
}
