using System;
using System.Diagnostics.Contracts;
using System.Globalization;
using System.Runtime.Serialization;
using Newtonsoft.Json;

namespace SolvoZo.Betta.Data
{
	/// <summary>
	/// Indicates a unique location in the world using latitude and longitude.
	/// </summary>
	[DataContract(Namespace = "")]
	[Serializable]
	public class GpsPosition
	{
		#region Constants

		const char DEG_CHAR = '°';
		const char MIN_CHAR = '\'';
		const char SEC_CHAR = '"';
		#endregion

		#region Enumerators

		[Serializable]
		[DataContract(Namespace = "")]
		public enum SignalQualityEnum
		{
			[EnumMember]
			None,
			[EnumMember]
			Poor,
			[EnumMember]
			Moderate,
			[EnumMember]
			Good,
			[EnumMember]
			Excellent,
		}

		#endregion

		#region Variables

		double latitude;
		double longitude;
		double altitude;
		float dilutionOfPrecision;

		#endregion

		#region Constructors

		/// <summary>
		/// Creates a position from a long/lat point on planet Earth.
		/// </summary>
		public GpsPosition()
		{
			// The parameterless constructor parses fixed degree/minute/second strings, so the
			// default position is the point those strings name rather than 0, 0.
			latitude = DegMinSecToDecimal("54° 10' 22\" N");
			longitude = DegMinSecToDecimal("0° 18' 35\" W");
			altitude = 0.0;
			dilutionOfPrecision = 0.0f;
		}

		/// <summary>
		/// Creates a position from a long/lat point on planet Earth.
		/// </summary>
		/// <param name="latitude">The decimal latitude.</param>
		/// <param name="longitude">The decimal longitude.</param>
		/// <param name="altitude">The altitude in metres.</param>
		/// <param name="dilutionOfPrecision">The Horizontal Dilution Of Precision (HDOP).</param>
		public GpsPosition(double latitude, double longitude, double altitude, float dilutionOfPrecision)
		{
			this.latitude = latitude;
			this.longitude = longitude;
			this.altitude = altitude;
			this.dilutionOfPrecision = dilutionOfPrecision;
		}

		/// <summary>
		/// Creates a position from a long/lat point on planet Earth.
		/// </summary>
		/// <param name="latitude">The decimal latitude.</param>
		/// <param name="longitude">The decimal longitude.</param>
		public GpsPosition(double latitude, double longitude) : this(latitude, longitude, 0.0, 0.0f) { }

		#endregion

		#region Os Static Methods

		/// <summary>
		/// Creates a position from a long/lat point on planet Earth.
		/// </summary>
		/// <param name="latitude">The degree/minute/second latitude.</param>
		/// <param name="longitude">The degree/minute/second longitude.</param>
		/// <returns></returns>
		public static GpsPosition FromDegMinSec(string latitude, string longitude)
		{
			Contract.Requires<ArgumentNullException>(latitude != null);
			Contract.Requires<ArgumentException>(latitude != "");
			Contract.Requires<ArgumentNullException>(longitude != null);
			Contract.Requires<ArgumentException>(longitude != "");

			return new GpsPosition(DegMinSecToDecimal(latitude), DegMinSecToDecimal(longitude), 0.0, 0.0f);
		}

		/// <summary>
		/// Creates a position from a long/lat point on planet Earth.
		/// </summary>
		/// <param name="latitude">The degree/minute latitude.</param>
		/// <param name="longitude">The degree/minute longitude.</param>
		/// <returns></returns>
		public static GpsPosition FromDegMin(string latitude, string longitude)
		{
			Contract.Requires<ArgumentNullException>(latitude != null);
			Contract.Requires<ArgumentException>(latitude != "");
			Contract.Requires<ArgumentNullException>(longitude != null);
			Contract.Requires<ArgumentException>(longitude != "");

			return new GpsPosition(DegMinToDecimal(latitude), DegMinToDecimal(longitude), 0.0, 0.0f);
		}

		/// <summary>
		/// Creates a position from a long/lat point on planet Earth.
		/// </summary>
		/// <param name="latitude">The NMEA formatted latitude.</param>
		/// <param name="longitude">The NMEA formatted longitude.</param>
		/// <param name="altitude">The altitude in metres.</param>
		/// <param name="dilutionOfPrecision">The Horizontal Dilution Of Precision (HDOP).</param>
		/// <returns></returns>
		public static GpsPosition FromNmea(string latitude, string latDirection,
													string longitude, string lonDirection,
													double altitude, float dilutionOfPrecision)
		{
			string degrees;
			string minutes;
			string degreesLon;
			string minutesLon;

			Contract.Requires<ArgumentNullException>(latitude != null);
			Contract.Requires<ArgumentException>(latitude != "");
			Contract.Requires<ArgumentNullException>(latDirection != null);
			Contract.Requires<ArgumentException>(latDirection != "");
			Contract.Requires<ArgumentNullException>(longitude != null);
			Contract.Requires<ArgumentException>(longitude != "");
			Contract.Requires<ArgumentNullException>(lonDirection != null);
			Contract.Requires<ArgumentException>(lonDirection != "");

			// split latitude and longitude into degrees and minutes
			try
			{
				int idx;
				// NMEA packs degrees and minutes together (ddmm.mmmm or dddmm.mmmm); the two
				// digits before the decimal point are whole minutes and everything earlier is
				// degrees. For example "5410.3667" splits into "54" and "10.3667".
				idx = latitude.IndexOf('.');
				// A value with no '.' gives idx of -1, or a '.' within the first two characters,
				// which makes the substring length negative; that ArgumentOutOfRangeException is
				// rethrown as a FormatException.
				degrees = latitude.Substring(0, idx - 2);
				minutes = latitude.Substring(idx - 2, latitude.Length - (idx - 2));
				idx = longitude.IndexOf('.');
				degreesLon = longitude.Substring(0, idx - 2);
				minutesLon = longitude.Substring(idx - 2, longitude.Length - (idx - 2));
			}
			catch(ArgumentOutOfRangeException ex)
			{
				throw new FormatException("value is not in the expected format", ex);
			}

			// The parts are rebuilt into the degree/minute text form so that one parser handles
			// both NMEA and typed input, direction letter included.
			return new GpsPosition(DegMinToDecimal(degrees + DEG_CHAR + minutes + MIN_CHAR + latDirection),
									DegMinToDecimal(degreesLon + DEG_CHAR + minutesLon + MIN_CHAR + lonDirection),
									altitude,
									dilutionOfPrecision);
		}

		private static double DegMinSecToDecimal(string value)
		{
			// split latitude and longitude into degrees, minutes and seconds
			value = value.Replace(" ", "");
			int degrees, minutes;
			double seconds, result;
			try
			{
				// IndexOf returns -1 when the symbol is absent, giving a negative Substring
				// length; that is caught below as a format error. Degrees and minutes must be
				// whole numbers, while seconds may carry a fraction.
				degrees = int.Parse(value.Substring(0, value.IndexOf(DEG_CHAR)), CultureInfo.InvariantCulture);
				value = value.Substring(value.IndexOf(DEG_CHAR) + 1, value.Length - (value.IndexOf(DEG_CHAR) + 1));
				minutes = int.Parse(value.Substring(0, value.IndexOf(MIN_CHAR)), CultureInfo.InvariantCulture);
				value = value.Substring(value.IndexOf(MIN_CHAR) + 1, value.Length - (value.IndexOf(MIN_CHAR) + 1));
				seconds = double.Parse(value.Substring(0, value.IndexOf(SEC_CHAR)), CultureInfo.InvariantCulture);
			}
			catch(ArgumentOutOfRangeException ex)
			{
				throw new FormatException("value is not in the expected format", ex);
			}
			// Example: 54° 10' 22" gives 54 + 10/60 + 22/3600, about 54.1728.
			result = (double)degrees;
			result += (double)minutes / 60.0;
			result += seconds / 60.0 / 60.0;
			// After the cuts, value still holds the seconds and the trailing direction letter, so
			// the letter decides the sign. N and E stay positive, S and W are negated, and a
			// missing letter is a format error.
			if(!value.EndsWith("N") && !value.EndsWith("E"))
			{
				if(value.EndsWith("S") || value.EndsWith("W"))
				{
					// This is result minus twice itself, which is a plain negation.
					result -= (result * 2);
				}
				else
				{
					throw new FormatException("no direction specified");
				}
			}
			return result;
		}

		private static string DecimalToDegMinSec(double value, bool latitude)
		{
			string direction;
			if(value < 0)
			{
				value = Math.Abs(value);
				direction = (latitude ? "S" : "W");
			}
			else
			{
				direction = (latitude ? "N" : "E");
			}
			// The cast truncates toward zero; the sign was removed above, so this gives the whole
			// degrees.
			int degrees = (int)value;
			int minutes = (int)((value - (double)degrees) * 60.0);
			// Seconds are the fractional minutes times 60. For example 54.1728 gives 54° 10' about
			// 22.08".
			double seconds = (((value - (double)degrees) * 60.0) - minutes) * 60.0;
			return (degrees.ToString(CultureInfo.InvariantCulture) + DEG_CHAR + " " +
					minutes.ToString(CultureInfo.InvariantCulture) + MIN_CHAR + " " +
					Math.Round(seconds, 2).ToString(CultureInfo.InvariantCulture) + SEC_CHAR + " " +
					direction);
		}

		/// <summary>
		/// Same layout as DegMinSecToDecimal, except that minutes may be fractional and there is no
		/// seconds field.
		/// </summary>
		private static double DegMinToDecimal(string value)
		{
			// split latitude and longitude into degrees, minutes and seconds
			value = value.Replace(" ", "");
			double minutes;
			int degrees;
			double result;
			try
			{
				degrees = int.Parse(value.Substring(0, value.IndexOf(DEG_CHAR)), CultureInfo.InvariantCulture);
				value = value.Substring(value.IndexOf(DEG_CHAR) + 1, value.Length - (value.IndexOf(DEG_CHAR) + 1));
				minutes = double.Parse(value.Substring(0, value.IndexOf(MIN_CHAR)), CultureInfo.InvariantCulture);
			}
			catch(ArgumentOutOfRangeException ex)
			{
				throw new FormatException("value is not in the expected format", ex);
			}
			result = (double)degrees;
			result += minutes / 60.0;
			if(!value.EndsWith("N") && !value.EndsWith("E"))
			{
				if(value.EndsWith("S") || value.EndsWith("W"))
				{
					result -= (result * 2);
				}
				else
				{
					throw new FormatException("no direction specified");
				}
			}
			return result;
		}

		private static string DecimalToDegMin(double value, bool latitude)
		{
			string direction;
			if(value < 0)
			{
				value = Math.Abs(value);
				direction = (latitude ? "S" : "W");
			}
			else
			{
				direction = (latitude ? "N" : "E");
			}
			int degrees = (int)value;
			// Minutes are rounded to 4 places when formatted, which matches the precision NMEA
			// minutes usually carry.
			double minutes = (((value - (double)degrees) * 60.0));
			return (degrees.ToString(CultureInfo.InvariantCulture) + DEG_CHAR + " " +
					Math.Round(minutes, 4).ToString(CultureInfo.InvariantCulture) + MIN_CHAR + " " + direction);
		}

		/// <summary>
		/// This is an iterative solution on the WGS-84 ellipsoid. It returns metres rounded to 3
		/// places, 0 for identical points, and NaN when the iteration does not converge.
		/// </summary>
		private static double Distance(double lat1, double lon1, double lat2, double lon2)
		{
			//http://en.wikipedia.org/wiki/Vincenty%27s_formulae

			double a = 6378137; // metres
			double b = 6356752.3142; // metres
			double f = 1 / 298.257223563; // WGS-84 ellipsiod
			double L = (lon2 - lon1) * (Math.PI / 180.0);
			double U1 = Math.Atan((1 - f) * Math.Tan(lat1 * (Math.PI / 180.0)));
			double U2 = Math.Atan((1 - f) * Math.Tan(lat2 * (Math.PI / 180.0)));
			double sinU1 = Math.Sin(U1);
			double cosU1 = Math.Cos(U1);
			double sinU2 = Math.Sin(U2);
			double cosU2 = Math.Cos(U2);

			double cosSqAlpha = 0;
			double sinSigma = 0;
			double cos2SigmaM = 0;
			double cosSigma = 0;
			double sigma = 0;

			double lambda = L, lambdaP = 2 * Math.PI;
			int iterLimit = 20;

			// The loop stops when lambda changes by 1e-12 or less, or after at most 19 iterations,
			// because the pre-decrement leaves iterLimit at 0 on exhaustion.
			while(Math.Abs(lambda - lambdaP) > 1.0e-12 && --iterLimit > 0)
			{
				double sinLambda = Math.Sin(lambda);
				double cosLambda = Math.Cos(lambda);
				sinSigma = Math.Sqrt((cosU2 * sinLambda) * (cosU2 * sinLambda) +
					  (cosU1 * sinU2 - sinU1 * cosU2 * cosLambda) * (cosU1 * sinU2 - sinU1 * cosU2 * cosLambda));
				if(sinSigma == 0)
				{
					return 0; // co-incident points
				}
				cosSigma = sinU1 * sinU2 + cosU1 * cosU2 * cosLambda;
				sigma = Math.Atan2(sinSigma, cosSigma);
				double sinAlpha = cosU1 * cosU2 * sinLambda / sinSigma;
				cosSqAlpha = 1 - sinAlpha * sinAlpha;
				// At the equator cosSqAlpha is 0, so this divides by zero and yields NaN, which
				// the next check replaces with 0.
				cos2SigmaM = cosSigma - 2 * sinU1 * sinU2 / cosSqAlpha;
				if(double.IsNaN(cos2SigmaM))
				{
					cos2SigmaM = 0; // equatorial line
				}
				double C = f / 16 * cosSqAlpha * (4 + f * (4 - 3 * cosSqAlpha));
				lambdaP = lambda;
				lambda = L + (1 - C) * f * sinAlpha *
				  (sigma + C * sinSigma * (cos2SigmaM + C * cosSigma * (-1 + 2 * cos2SigmaM * cos2SigmaM)));
			}

			// iterLimit only reaches 0 when the loop ran out without converging; nearly antipodal
			// points can cause this.
			if(iterLimit == 0)
			{
				return double.NaN; // formula failed to converge
			}

			double uSq = cosSqAlpha * (a * a - b * b) / (b * b);
			double A = 1 + uSq / 16384 * (4096 + uSq * (-768 + uSq * (320 - 175 * uSq)));
			double B = uSq / 1024 * (256 + uSq * (-128 + uSq * (74 - 47 * uSq)));
			double deltaSigma = B * sinSigma * (cos2SigmaM + B / 4 * (cosSigma * (-1 + 2 * cos2SigmaM * cos2SigmaM) -
			  B / 6 * cos2SigmaM * (-3 + 4 * sinSigma * sinSigma) * (-3 + 4 * cos2SigmaM * cos2SigmaM)));

			return Math.Round(b * A * (sigma - deltaSigma), 3);
		}

		/// <summary>
		/// Each argument must be degree/minute/second text with a direction letter.
		/// </summary>
		private static double Distance(string lat1, string lon1, string lat2, string lon2)
		{
			return Distance(
				Convert.ToDouble(DegMinSecToDecimal(lat1)),
				Convert.ToDouble(DegMinSecToDecimal(lon1)),
				Convert.ToDouble(DegMinSecToDecimal(lat2)),
				Convert.ToDouble(DegMinSecToDecimal(lon2)));
		}

		#endregion

		#region Properties

		/// <summary>
		/// Gets the latitude.
		/// </summary>
		[DataMember]
		public double Latitude
		{
			get
			{
				return latitude;
			}
			set
			{
				latitude = value;
			}
		}
		[JsonIgnore]
		[IgnoreDataMember]
		public string LatitudeDegMinSec
		{
			get
			{
				return DecimalToDegMinSec(latitude, true);
			}
		}
		[JsonIgnore]
		[IgnoreDataMember]
		public string LatitudeDegMin
		{
			get
			{
				return DecimalToDegMin(latitude, true);
			}
		}

		/// <summary>
		/// Gets the longitude.
		/// </summary>
		[DataMember]
		public double Longitude
		{
			get
			{
				return longitude;
			}
			set
			{
				longitude = value;
			}
		}
		[JsonIgnore]
		[IgnoreDataMember]
		public string LongitudeDegMinSec
		{
			get
			{
				return DecimalToDegMinSec(longitude, false);
			}
		}
		[JsonIgnore]
		[IgnoreDataMember]
		public string LongitudeDegMin
		{
			get
			{
				return DecimalToDegMin(longitude, false);
			}
		}

		/// <summary>
		/// Gets or sets the altitude in metres.
		/// </summary>
		[DataMember]
		public double Altitude
		{
			get
			{
				return altitude;
			}
			set
			{
				altitude = value;
			}
		}

		/// <summary>
		/// Gets the Horizontal Dilution Of Precision (HDOP).
		/// </summary>
		[DataMember]
		public float HorizontalDop
		{
			get
			{
				return dilutionOfPrecision;
			}
			set
			{
				dilutionOfPrecision = value;
			}
		}

		/// <summary>
		/// Gets the signal accuracy.
		/// </summary>
		[JsonIgnore]
		[IgnoreDataMember]
		public SignalQualityEnum Accuracy
		{
			get
			{
				// An HDOP of 0 is treated as "no fix reported" rather than perfect precision.
				if(HorizontalDop == 0.0f)
				{
					return SignalQualityEnum.None;
				}
				else if(HorizontalDop <= 5.0f)
				{
					return SignalQualityEnum.Excellent;
				}
				else if(HorizontalDop <= 10.0f)
				{
					return SignalQualityEnum.Good;
				}
				else if(HorizontalDop <= 20.0f)
				{
					return SignalQualityEnum.Moderate;
				}
				return SignalQualityEnum.Poor;
			}
		}

		/// <summary>
		/// Gets if the accuracy is considered good enough.
		/// </summary>
		[JsonIgnore]
		[IgnoreDataMember]
		public bool IsAccuracyOK
		{
			get
			{
				// Only Excellent and Good accuracy, with HDOP greater than 0 and at most 10, count
				// as OK.
				if(HorizontalDop > 0.0f && HorizontalDop <= 10.0f)
				{
					return true;
				}
				return false;
			}
		}

		#endregion

		#region Methods

		/// <summary>
		/// Gets the distance in metres between this point and the specified point.
		/// </summary>
		/// <param name="position">The target position to calculate the distance to.</param>
		/// <returns>The distance in metres.</returns>
		public double DistanceBetween(GpsPosition position)
		{
			Contract.Requires<ArgumentNullException>(position != null);

			return Distance(Latitude, Longitude, position.Latitude, position.Longitude);
		}

		/// <summary>
		/// Moves the position by the specified distance and altering the specified bearing.
		/// </summary>
		/// <param name="bearing">The bearing to adjust the position in degrees.</param>
		/// <param name="distance">The distance in metres to adjust the position.</param>
		public void Move(double bearing, double distance)
		{
			// Move uses a spherical Earth, unlike the ellipsoidal Distance, so moving and then
			// measuring will not round-trip exactly.
			const double r = 6371.0; // the radius of the earth in km

			//http://www.movable-type.co.uk/scripts/latlong.html
			double lat1 = latitude * (Math.PI / 180.0);
			double lon1 = longitude * (Math.PI / 180.0);
			bearing = bearing * (Math.PI / 180.0);
			distance = distance / 1000.0; // convert m to km, which is what the earth radius is in

			double lat2 = Math.Asin(Math.Sin(lat1) * Math.Cos(distance / r) + Math.Cos(lat1) * Math.Sin(distance / r) * Math.Cos(bearing));
			double lon2 = lon1 + Math.Atan2(Math.Sin(bearing) * Math.Sin(distance / r) * Math.Cos(lat1), Math.Cos(distance / r) - Math.Sin(lat1) * Math.Sin(lat2));
			// Because C# % keeps the sign of the dividend, longitudes below -PI after the shift
			// are not fully wrapped.
			lon2 = (lon2 + Math.PI) % (2.0 * Math.PI) - Math.PI; // normalise to -PI..PI

			// If the result is NaN the position is left unchanged rather than corrupted.
			if(double.IsNaN(lat2) || double.IsNaN(lon2))
				return;

			latitude = lat2 / (Math.PI / 180.0);
			longitude = lon2 / (Math.PI / 180.0);
		}

		/// <summary>
		/// The hash uses the same three fields as Equals; HorizontalDop is excluded from both.
		/// </summary>
		public override int GetHashCode()
		{
			return (
				  ((unchecked(17 * 23) + latitude.GetHashCode()) * 23 + longitude.GetHashCode()) * 23 + altitude.GetHashCode());
		}

		public bool Equals(GpsPosition value)
		{
			if((object)value == null)
			{
				return false;
			}

			// Optimization for a common success case.
			if(object.ReferenceEquals(this, value))
			{
				return true;
			}
			// Exact double comparison: positions that differ only by rounding are not equal.
			return (this.latitude == value.latitude
				 && this.longitude == value.longitude
				 && this.altitude == value.altitude);
		}

		public override bool Equals(object obj)
		{
			// If parameter is null, return false.
			GpsPosition valueObj = obj as GpsPosition;
			if(valueObj == null)
			{
				return false;
			}
			return Equals(valueObj);
		}

		public static bool operator ==(GpsPosition pos1, GpsPosition pos2)
		{
			if(object.ReferenceEquals(pos1, pos2))
			{
				return true;
			}
			// After the reference check, exactly one null means the two are unequal.
			if((object)pos1 == null || (object)pos2 == null)
			{
				return false;
			}
			return pos1.Equals(pos2);
		}

		public static bool operator !=(GpsPosition pos1, GpsPosition pos2)
		{
			return !(pos1 == pos2);
		}

		public override string ToString()
		{
			// The output uses degree/minute/second text, which rounds seconds to 2 places.
			return LatitudeDegMinSec + ", " + LongitudeDegMinSec;
		}

		#endregion
	}
}
