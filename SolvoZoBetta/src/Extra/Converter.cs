/*
 * Static conversion helpers shared by the data code. They cover culture-fixed parsing of numbers,
 * hex and compact timestamps, and text-to-byte conversion through a single-byte code page. They
 * also decode two-byte Leq samples and energy-average decibel levels. Framework parse failures are
 * rewrapped as ConversionException with the original as inner exception, and null inputs raise
 * ArgumentNullException. The Leq arithmetic turns each level L into energy as base^(L/divisor),
 * sums or averages, then converts back with divisor·log_base. Plain decibels use base 10 and
 * divisor 10, and an Integrator can switch this to base 2.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using SolvoZo.Betta.Data.Calculation;

namespace SolvoZo.Betta.Extra
{
    public static class Converter
    {
        /// <summary>
        /// Fixed en-GB culture without user overrides, so parsing and formatting don't follow the
        /// user's regional settings.
        /// </summary>
        public static readonly CultureInfo INTERNAL_CULTURE = new CultureInfo("en-GB", false);
        /// <summary>
        /// Code page 1252 maps each character to exactly one byte. The Leq decoding relies on this
        /// when it turns a two-character string into two bytes.
        /// </summary>
        public static readonly System.Text.Encoding ENCODING = System.Text.CodePagesEncodingProvider.Instance.GetEncoding(1252);
        /// <summary>
        /// Added to a decoded Leq value when its overload bit is set, lifting it far above the
        /// valid level range.
        /// </summary>
        public const int OVERLOAD_INDICATOR_VALUE = 1000;
        public const int OVERLOAD_INDICATOR_VALUE_SMALL = 256;

        public static int HexToNumber(string hex)
        {
            if (hex == null)
                throw new ArgumentNullException(nameof(hex));

            try
            {
                // HexNumber takes bare hex digits without a "0x" prefix, so "FF" gives 255. Eight
                // digits are read as a 32-bit pattern, so "FFFFFFFF" gives -1, and more than eight
                // significant digits overflow.
                return int.Parse(hex, NumberStyles.HexNumber, INTERNAL_CULTURE);
            }
            catch (FormatException exception)
            {
                throw new ConversionException("Number string Invalid " + hex, exception);
            }
            catch (OverflowException exception)
            {
                throw new ConversionException("Number string Invalid " + hex, exception);
            }
            catch (ArgumentException exception)
            {
                throw new ConversionException("Number string Invalid " + hex, exception);
            }
        }

        public static int StringToInt(string number)
        {
            if (number == null)
                throw new ArgumentNullException(nameof(number));
            try
            {
                return int.Parse(number, INTERNAL_CULTURE);
            }
            catch (FormatException exception)
            {
                throw new ConversionException("Number string Invalid " + number, exception);
            }
            catch (OverflowException exception)
            {
                throw new ConversionException("Number string Invalid " + number, exception);
            }
        }

        public static float StringToFloat(string number)
        {
            if (number == null)
                throw new ArgumentNullException(nameof(number));
            try
            {
                // Uses the fixed en-GB culture, so '.' is the decimal separator on every machine.
                return float.Parse(number, INTERNAL_CULTURE);
            }
            catch (FormatException exception)
            {
                throw new ConversionException("Number string Invalid " + number, exception);
            }
            catch (OverflowException exception)
            {
                throw new ConversionException("Number string Invalid " + number, exception);
            }
        }
        public static string BytesToHex(IList<byte> data)
        {
            if (data == null)
                throw new ArgumentNullException(nameof(data));

            // Each byte becomes two upper-case hex digits: { 0x0A, 0xFF } gives "0AFF", and an
            // empty list gives an empty string.
            StringBuilder builder = new StringBuilder(data.Count * 2);
            foreach (byte nibble in data)
                builder.Append(nibble.ToString("X2"));
            return builder.ToString();
        }

        public static byte[] HexToBytes(string hex)
        {
            if (hex == null)
                throw new ArgumentNullException(nameof(hex));

            try
            {
                // Each pair of digits fills one byte, so "0AFF" gives { 10, 255 }. With an odd
                // length the last pair reads past the end, which surfaces as a
                // ConversionException. A non-hex digit fails in HexToNumber with its own
                // ConversionException.
                byte[] bytes = new byte[hex.Length / 2];
                char[] nibbles = hex.ToCharArray();
                for (int i = 0; i < nibbles.Length; i += 2)
                {
                    int number = HexToNumber(nibbles[i].ToString() + nibbles[i + 1]);
                    bytes[i / 2] = (byte)number;
                }
                return bytes;
            }
            catch (IndexOutOfRangeException exception)
            {
                throw new ConversionException("Hex string Invalid", exception);
            }
            catch (OverflowException exception)
            {
                throw new ConversionException("Hex string Invalid", exception);
            }
        }

        public static string TextToHex(string text)
        {
            if (text == null)
                throw new ArgumentNullException(nameof(text));

            // Hex of the text's code page 1252 bytes; HexToText reverses it.
            return BytesToHex(StringToBytes(text));
        }

        public static string HexToText(string hex)
        {
            if (hex == null)
                throw new ArgumentNullException(nameof(hex));

            return BytesToString(HexToBytes(hex));
        }

        public static byte[] StringToBytes(string data)
        {
            if (data == null)
                throw new ArgumentNullException(nameof(data));
            try
            {
                return ENCODING.GetBytes(data);
            }
            catch (ArgumentException exception)
            {
                throw new ConversionException("Unable to convert data", exception);
            }
        }

        public static string BytesToString(byte[] data)
        {
            if (data == null)
                throw new ArgumentNullException(nameof(data));
            try
            {
                return ENCODING.GetString(data);
            }
            catch (ArgumentException exception)
            {
                throw new ConversionException("Unable to convert data", exception);
            }
        }


        public static DateTime TimestampToDateTime(string timestamp)
        {
            if (timestamp == null)
                throw new ArgumentNullException(nameof(timestamp));

            try
            {
                // Twelve digits: day, month, two-digit year, hour, minute, second. The culture's
                // calendar expands the two-digit year.
                return DateTime.ParseExact(timestamp, "ddMMyyHHmmss", Converter.INTERNAL_CULTURE);
            }
            catch (FormatException exception)
            {
                throw new ConversionException("Timestamp string Invalid", exception);
            }
        }

        public static DateTime Timestamp2ToDateTime(string timestamp)
        {
            if (timestamp == null)
                throw new ArgumentNullException(nameof(timestamp));

            try
            {
                // The same fields as TimestampToDateTime in reverse order, starting with seconds
                // and ending with the two-digit year.
                return DateTime.ParseExact(timestamp, "ssmmHHddMMyy", Converter.INTERNAL_CULTURE);
            }
            catch (FormatException exception)
            {
                throw new ConversionException("Timestamp string Invalid", exception);
            }
        }

        public static string DateTimeToTimestamp(DateTime date)
        {
            try
            {
                // Produces the layout that TimestampToDateTime reads back. Seconds are the finest
                // unit kept.
                return date.ToString("ddMMyyHHmmss", INTERNAL_CULTURE);
            }
            catch (FormatException exception)
            {
                throw new ConversionException("Date Invalid", exception);
            }
        }

        public static DateTime DateToDateTime(string date)
        {
            if (date == null)
                throw new ArgumentNullException(nameof(date));

            try
            {
                return DateTime.ParseExact(date, "ddMMyy", Converter.INTERNAL_CULTURE);
            }
            catch (FormatException exception)
            {
                throw new ConversionException("Date string Invalid", exception);
            }
        }

        /// <remarks>
        /// rate 16: hh:mm:ss.ffff
        /// rate 8: hh:mm:ss.fff
        /// rate 4: hh:mm:ss.ff
        /// rate 2: hh:mm:ss.f
        /// rate 1: hh:mm:ss
        /// </remarks>
        public static string TimeSpanToString(TimeSpan timeSpan, double timeHistoryRate, bool isTimeOfDay = true)
        {
            // A time of day uses the current culture's long time pattern. A duration uses hours,
            // minutes and seconds joined by the culture's time separator, quoted because TimeSpan
            // custom formats need literal characters quoted.
            string format;
            if (isTimeOfDay)
                format = DateTimeFormatInfo.CurrentInfo.LongTimePattern;
            else
                format = "hh'" + DateTimeFormatInfo.CurrentInfo.TimeSeparator + "'mm'" + DateTimeFormatInfo.CurrentInfo.TimeSeparator + "'ss";
            // The rate sets how many fraction digits go after "ss": 16 gives four, 8 gives three,
            // 4 or 100 give two, 2 or 10 give one, and any other rate gives none. The decimal
            // separator comes from the current culture and is quoted as a literal.
            if (timeHistoryRate == 16)
                format = format.Replace("ss", "ss'" + NumberFormatInfo.CurrentInfo.NumberDecimalSeparator + "'ffff");
            else if (timeHistoryRate == 8)
                format = format.Replace("ss", "ss'" + NumberFormatInfo.CurrentInfo.NumberDecimalSeparator + "'fff");
            else if (timeHistoryRate == 4 || timeHistoryRate == 100)
                format = format.Replace("ss", "ss'" + NumberFormatInfo.CurrentInfo.NumberDecimalSeparator + "'ff");
            else if (timeHistoryRate == 2 || timeHistoryRate == 10)
                format = format.Replace("ss", "ss'" + NumberFormatInfo.CurrentInfo.NumberDecimalSeparator + "'f");
            string timeString;
            if (isTimeOfDay)
            {
                // Adds the span to the default DateTime so DateTime formatting, including any
                // AM/PM part of the pattern, applies. For a span of a day or more, only the
                // time-of-day part shows.
                DateTime time = new DateTime();
                time = time.Add(timeSpan);
                timeString = time.ToString(format);
            }
            else
            {
                // TimeSpan "hh" is the hours part within a day, so whole days are not shown. At
                // rate 2, 1.5 s gives "00:00:01.5" under a culture using ':' and '.'.
                timeString = timeSpan.ToString(format);
            }
            return timeString;
        }

        public static TimeSpan FromSecondsAccurately(double seconds)
        {
            // Converts straight to ticks and truncates toward zero. 1.23456789 s gives 12345678
            // ticks, keeping precision down to 100 ns.
            return TimeSpan.FromTicks((long)(seconds * TimeSpan.TicksPerSecond));
        }

        public static DateTime AddSecondsAccurately(this DateTime time, double seconds)
        {
            // Same tick conversion as FromSecondsAccurately, applied as an extension on DateTime.
            return time.AddTicks((long)(seconds * TimeSpan.TicksPerSecond));
        }

        /// <summary>
        /// Decodes a string of two-character samples into parallel lists of levels, overload flags
        /// and pause flags, each of length data.Length / 2.
        /// </summary>
        public static List<float> LeqStringToFloatArray(string data, out List<bool> overload, out List<bool> pause)
        {
            if (data == null || data.Length % 2 != 0)
                throw new ArgumentException("Leq String Null or Wrong Size");
            byte[] bytes = Converter.StringToBytes(data);
            List<float> values = new List<float>();
            overload = new List<bool>();
            pause = new List<bool>();
            for (int i = 0; i < bytes.Length; i += 2)
            {
                byte b1 = bytes[i];
                byte b2 = bytes[i + 1];

                // Bit 0x20 of the first byte flags overload and bit 0x40 flags pause. Both are
                // cleared before decoding, so LeqToNumber never sees the overload bit here and the
                // returned level carries no overload offset.
                if ((b1 & 0x20) == 0x20)
                {
                    overload.Add(true);
                    b1 = (byte)(b1 & ~0x20);
                }
                else
                {
                    overload.Add(false);
                }

                if ((b1 & 0x40) == 0x40)
                {
                    pause.Add(true);
                    b1 = (byte)(b1 & ~0x40);
                }
                else
                {
                    pause.Add(false);
                }
                
                try
                {
                    values.Add(Converter.LeqToNumber(b1, b2));
                }
                catch (ConversionException)
                {
                    // A pair that decodes out of range is stored as 0 so the three lists stay
                    // aligned.
                    values.Add(0);
                }
            }
            return values;
        }

        public static float LeqToNumber(string leq)
        {
            if(leq == null || leq.Length < 2)
                throw new ArgumentException("Leq String Null or Wrong Size");
            // Only the first two characters are decoded; any further characters are ignored.
            byte[] bytes = Converter.StringToBytes(leq);
            return Converter.LeqToNumber(bytes[0], bytes[1]);
        }

        public static float LeqToNumber(byte b1, byte b2)
        {
            float value;
            int overload = 0;
            try
            {
                // Only the low six bits of each byte carry data.
                const byte clearBits = 0x3F;
                b1 = (byte)(b1 & clearBits);
                b2 = (byte)(b2 & clearBits);
                if ((b1 & 0x20) == 0x20)  // check upper byte for overload
                {
                    b1 = (byte)(b1 & 0x1F);
                    overload = Converter.OVERLOAD_INDICATOR_VALUE;
                }
                // The first byte supplies the high bits of an 11-bit count in tenths above -10.
                // Bytes 3 and 20 give 3·64+20 = 212, which is 21.2 − 10 = 11.2. With the overload
                // bit set, 0x23 and 20 give 11.2 + 1000 = 1011.2.
                value = (ushort)((ushort)(b1 << 6) + b2) / 10f - 10;
                // The lowest possible value is -10, so only values above 190 fail. The largest
                // count, 2047, gives 194.7.
                if (value > 190 || value < -10)  // if everything failed give an error!
                {
                    // These two error codes are returned before the overload offset and rounding
                    // are applied, so they come back unchanged even with the overload bit set.
                    if(value == 194.7f)  // special error value Dataway+
                        return value;
                    if(value == 194.6f)  //special error value Edge
                        return value;
                    throw new ConversionException("Out Of Range " + value.ToString());
                }
            }
            catch (InvalidCastException exception)
            {
                throw new ConversionException("Unable to Extract Leq value", exception);
            }
            catch (ArithmeticException exception)
            {
                throw new ConversionException("Unable to Extract Leq value", exception);
            }
            // Rounding to two decimals removes float noise left by the division by ten.
            return (float)Math.Round(value + overload, 2);
        }

        public static IList<float> RecalculateLeq(IList<float> data, int samplesPerLeq, int start, int length, bool allowShorter)
        {
            return Converter.RecalculateLeq(data, samplesPerLeq, start, length, allowShorter, null, false, 0, 0);
        }

        public static IList<float> RecalculateLeq(IList<float> data, int samplesPerLeq, int start, int length, bool allowShorter, SolvoZo.Betta.Data.Calculation.Integrator integrator, bool applyThreshold)
        {
            return Converter.RecalculateLeq(data, samplesPerLeq, start, length, allowShorter, integrator, applyThreshold, 0, 0);
        }

        /// <summary>
        /// Averages consecutive blocks of samplesPerLeq samples over data[start .. start+length),
        /// stopping early at the end of data, so the last block may be partial. NaN samples and
        /// samples equal to InputEmptyValue are skipped. The shorter overloads pass 0 as
        /// InputEmptyValue, so a level of exactly 0 counts as empty.
        /// </summary>
        public static IList<float> RecalculateLeq(IList<float> data, int samplesPerLeq, int start, int length, bool allowShorter, SolvoZo.Betta.Data.Calculation.Integrator integrator, bool applyThreshold, float InputEmptyValue, float OutputEmptyValue)
        {
            int pow = 10;
            int logmul = 10;
            if (integrator is not null)
            {
                // Plain decibel averaging (base 10, divisor 10) applies unless the integrator has
                // a non-Q3 exchange rate or a time weighting. In that case energies use base 2,
                // with the divisor from ToBigQ.
                if (integrator.exchangeRate != ExchangeRate.Q3 || integrator.timeWeighting != TimeWeighting.None)
                {
                    pow = 2;
                    logmul = integrator.exchangeRate.ToBigQ();
                }
            }
            // A zero length yields a single NaN rather than an empty list.
            if (length == 0)
                return new List<float>() { float.NaN };
            List<float> recalculated = new List<float>(length / samplesPerLeq + 1);
            for (int i = start; i < length + start && i < data.Count;)
            {
                double sum = 0;
                int valid = 0;
                for (int j = 0; j < samplesPerLeq; ++j)
                {
                    if (i >= length + start || i >= data.Count)
                        break;
                    if (!float.IsNaN(data[i]) && data[i] != InputEmptyValue)
                    {
                        // When a threshold is active, a sample below it still counts as valid but
                        // adds no energy, which lowers the block's average.
                        if (applyThreshold == false || integrator is null || integrator.threshold == 0 || (data[i] >= integrator.threshold))
                            sum = sum + Math.Pow(pow, data[i] / logmul);
                        ++valid;
                    }
                    ++i;
                }
                if (valid > 0 && sum > 0)
                {
                    // Two samples of 60 average to 60. If one is NaN, the sum 10^6 is divided by 2
                    // and gives about 57.0. With allowShorter, the sum is divided by the single
                    // valid sample instead, giving 60 again.
                    if (allowShorter == true && valid < samplesPerLeq)
                        recalculated.Add((float)(logmul * Math.Log(sum / valid, pow)));
                    else
                        recalculated.Add((float)(logmul * Math.Log(sum / samplesPerLeq, pow)));
                }
                else
                {
                    // A block with no valid samples, or with every sample below the threshold,
                    // gets OutputEmptyValue.
                    recalculated.Add(OutputEmptyValue);
                }
            }
            return recalculated;
        }

        public static float CombineLeq(IList<Tuple<float, float>> data)
        {
            return Converter.CombineLeq(data, null, 0, 0);
        }

        public static float CombineLeq(IList<Tuple<float, float>> data, SolvoZo.Betta.Data.Calculation.Integrator integrator)
        {
            return Converter.CombineLeq(data, integrator, 0, 0);
        }

        /// <summary>
        /// Weighted energy average, where Item1 is the level and Item2 its weight. (60, 1) and (70,
        /// 1) give 10·log10((10^6 + 10^7)/2) ≈ 67.4. The base and divisor follow the integrator as
        /// in RecalculateLeq. With the shorter overloads, a level of exactly 0 counts as empty.
        /// </summary>
        public static float CombineLeq(IList<Tuple<float, float>> data, SolvoZo.Betta.Data.Calculation.Integrator integrator, float InputEmptyValue, float OutputEmptyValue, double period = 0)
        {
            int pow = 10;
            int logmul = 10;
            if (integrator != null)
            {
                if (integrator.exchangeRate != ExchangeRate.Q3 || integrator.timeWeighting != TimeWeighting.None)
                {
                    pow = 2;
                    logmul = integrator.exchangeRate.ToBigQ();
                }
            }
            double sum = 0;
            double valid = 0;
            foreach (Tuple<float, float> datum in data)
            {
                if (!float.IsNaN(datum.Item1) && datum.Item1 != InputEmptyValue)
                {
                    sum = sum + Math.Pow(pow, datum.Item1 / logmul) * datum.Item2;
                    valid += datum.Item2;
                }
            }
            if (valid > 0 && sum > 0)
            {
				// With period 4, the same pair is divided by 4 instead of 2 and gives about 64.4,
				// so any weight not covered by data counts as silence.
				if (period > 0)
					valid = period; //adjust weighting to fill periodLeq
                return (float)(logmul * Math.Log(sum / valid, pow));
            }
            else
            {
                return OutputEmptyValue;
            }
        }

        public static IList<float> LeqSum(IList<float> data, int samplesPerLeq, int start, int length)
        {
            return Converter.LeqSum(data, samplesPerLeq, start, length, 0, 0);
        }

        /// <summary>
        /// Adds, rather than averages, the energies of each block of samplesPerLeq samples, always
        /// in base 10. Two samples of 60 give 10·log10(2·10^6) ≈ 63.0. Blocks are formed as in
        /// RecalculateLeq. A NaN sample makes the sum NaN, so its block gets OutputEmptyValue, and
        /// a zero length gives an empty list.
        /// </summary>
        public static IList<float> LeqSum(IList<float> data, int samplesPerLeq, int start, int length, float InputEmptyValue, float OutputEmptyValue)
        {
            List<float> recalculated = new List<float>(length / samplesPerLeq + 1);
            for (int i = start; i < length + start && i < data.Count;)
            {
                double sum = 0;
                int valid = 0;
                for (int j = 0; j < samplesPerLeq; ++j)
                {
                    if (i >= length + start || i >= data.Count)
                        break;
                    if (data[i] != InputEmptyValue)
                    {
                        sum = sum + Math.Pow(10, data[i] / 10);
                        ++valid;
                    }
                    ++i;
                }
                if (valid > 0 && sum > 0)
                {
                    recalculated.Add((float)(Math.Log10(sum) * 10));
                }
                else
                {
                    recalculated.Add(OutputEmptyValue);
                }
            }
            return recalculated;
        }

        /// <summary>
        /// Duration-weighted energy average of the day, evening and night levels, with the evening
        /// and night levels raised by their penalties. The levels are passed in the order evening,
        /// night, day, but the lengths in the order day, night, evening. With all levels at 50 and
        /// lengths day 12, evening 4, night 8, the result is about 56.4.
        /// </summary>
        public static float Lden(float levening, float lnight, float lday, float dayLength, float nightLength, float eveningLength, float eveningPenalty = 5, float nightPenalty = 10)
        {
            return (float)Math.Log10((dayLength * Math.Pow(10, lday / 10) + eveningLength * Math.Pow(10, (levening + eveningPenalty) / 10) + nightLength * Math.Pow(10, (lnight + nightPenalty) / 10)) / (dayLength + eveningLength + nightLength)) * 10;
        }

        /// <summary>
        /// The same without an evening period. With both levels at 50, day length 15 and night
        /// length 9, the result is 10·log10((15·10^5 + 9·10^6)/24) ≈ 56.4.
        /// </summary>
        public static float Ldn(float lnight, float lday, float dayLength, float nightLength, float nightPenalty = 10)
        {
            return (float)Math.Log10((dayLength * Math.Pow(10, lday / 10) + nightLength * Math.Pow(10, (lnight + nightPenalty) / 10)) / (dayLength + nightLength)) * 10;
        }

		/// <summary>
		/// Base64 using the URL-safe characters '-' and '_' in place of '+' and '/', with trailing
		/// '=' padding removed.
		/// </summary>
		public static string ToBase64Url(byte[] data) =>
		  Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
		public static byte[] FromBase64Url(string data)
		{
			string padded = data.Replace('_', '/').Replace('-', '+');
			// Restores padding from the length: a remainder of 2 needs "==", 3 needs "=", and 0
			// needs none. A remainder of 1 is not valid Base64, so Convert.FromBase64String throws
			// FormatException.
			switch (data.Length % 4)
			{
				case 2: padded += "=="; break;
				case 3: padded += "="; break;
			}
			return Convert.FromBase64String(padded);
		}

		public static string FormatLatLon(decimal number)
		{
			// Invariant culture gives a '.' separator. The format keeps at least one integer digit
			// and at least four decimals, up to twenty, so 1.5 gives "1.5000".
			return number.ToString("##0.0000################", CultureInfo.InvariantCulture);
		}
    }
}
