/*
 * Describes one periodic calculation setting: which data series, which statistic (percentile
 * level, Leq, max, min, takt max, LE), optional time and frequency weightings, a takt time and
 * free-form parameters. Instances act as values. Equals and GetHashCode cover every property
 * except Parameters, and CompareTo gives a fixed ordering over the same fields. ToString builds
 * the label that is shown for the setting.
 */
using System;
using System.Text;
using SolvoZo.Betta.Data.Calculation;

namespace SolvoZo.Betta.PeriodicCalculation {
	public class Calculation : IComparable {
		#region Property

		public string DataType { get; set; }
		public CalculationType CalcType { get; set; }
		public float Ln { get; set; }
		public TimeWeighting? TimeWeighting { get; set; }
		public FrequencyWeighting? FrequencyWeighting { get; set; }
		public int TaktMaxTime { get; set; }
		public string Parameters { get; set; }

		#endregion

		#region ctor

		/// <summary>
		/// Defaults are the Max statistic, percentile 0 and takt time 3. DataType and both
		/// weightings stay null.
		/// </summary>
		public Calculation() {
			this.CalcType = CalculationType.Max;
			this.Ln = 0;
			this.TaktMaxTime = 3;
			this.Parameters = null;
		}

		/// <summary>
		/// Copies each property one to one, so the copy equals the source. calc must not be null.
		/// </summary>
		public Calculation(Calculation calc) {
			this.DataType = calc.DataType;
			this.CalcType = calc.CalcType;
			this.Ln = calc.Ln;
			this.TimeWeighting = calc.TimeWeighting;
			this.FrequencyWeighting = calc.FrequencyWeighting;
			this.TaktMaxTime = calc.TaktMaxTime;
			this.Parameters = calc.Parameters;
		}

		#endregion

		#region Object members

		/// <summary>
		/// Only another Calculation can be equal. Null or any other type gives false.
		/// </summary>
		public override bool Equals(object obj) {
			var value = obj as Calculation;
			if (value != null)
				return this.Equals(value);
			else
				return false;
		}

		public bool Equals(Calculation value) {
			if (value == null) return false;

			if (System.Object.ReferenceEquals(this, value)) return true;

			// Parameters is not compared, and GetHashCode leaves it out as well.
			return (Object.Equals(DataType, value.DataType) &&
				CalcType.Equals(value.CalcType) &&
				Ln == value.Ln &&
				Object.Equals(this.TimeWeighting, value.TimeWeighting) &&
				Object.Equals(this.FrequencyWeighting, value.FrequencyWeighting) &&
				TaktMaxTime == value.TaktMaxTime);
		}

		/// <summary>
		/// Combines the same six values that Equals compares, so equal instances hash alike.
		/// </summary>
		public override int GetHashCode() {
			return HashCode.Combine(DataType, CalcType, Ln, TimeWeighting, FrequencyWeighting, TaktMaxTime);
		}


		/// <summary>
		/// The label is the statistic name, then the data type in parentheses, followed by optional
		/// weighting words. For example, Ln with Ln 90, DataType "LAF", Fast and A gives "L90 (LAF
		/// " plus the localized Fast text plus " A)".
		/// </summary>
		public override string ToString() {
			var result = new StringBuilder();

			switch (CalcType) {
				case CalculationType.Ln:
					result.Append("L" + Ln.ToString());
					break;
				case CalculationType.Leq:
					result.Append("Leq");
					break;
				case CalculationType.Max:
					result.Append(Goldfish.Languages.Language.Max);
					break;
				case CalculationType.Min:
					result.Append(Goldfish.Languages.Language.Min); ;
					break;
				// Takt max labels are built letter by letter. DataType "LAFMax" with TaktMaxTime 5
				// gives "LAFT5eq". Any other takt time prints 3, so 4 also gives "T3", and other
				// data types drop the F or I.
				case CalculationType.TaktMax:
					result.Append("LA");
					if (DataType == "LAFMax")
						result.Append('F');
					else if (DataType == "LAIMax")
						result.Append('I');
					result.Append('T');
					if (TaktMaxTime == 5)
						result.Append('5');
					else
						result.Append('3');
					result.Append("eq");
					break;
				case CalculationType.LE:
					result.Append("LE");
					break;
			}

			// Data types starting with "LeqT" use a display name from MovingAverageHelper, but
			// only when Parameters is set. Otherwise the raw DataType is shown.
			if (DataType != null && DataType.StartsWith("LeqT") && Parameters != null)
				result.Append(" (" + MovingAverageHelper.GetTypeName_Display(DataType, Parameters));
			else
				result.Append(" (" + DataType);

			// Weighting values other than Fast/Slow or A/C add nothing to the label.
			if (TimeWeighting != null) {
				if (TimeWeighting == SolvoZo.Betta.PeriodicCalculation.TimeWeighting.Fast) {
					result.Append(" " + Goldfish.Languages.Language.Fast);
				}
				else if (TimeWeighting == SolvoZo.Betta.PeriodicCalculation.TimeWeighting.Slow) {
					result.Append(" " + Goldfish.Languages.Language.Slow);
				}
			}

			if (FrequencyWeighting != null) {
				if (FrequencyWeighting == SolvoZo.Betta.PeriodicCalculation.FrequencyWeighting.A) {
					result.Append(" A");
				}
				else if (FrequencyWeighting == SolvoZo.Betta.PeriodicCalculation.FrequencyWeighting.C) {
					result.Append(" C");
				}
			}

			result.Append(')');

			return result.ToString();
		}

		/// <summary>
		/// Sorts by DataType, then CalcType, frequency weighting, time weighting, Ln, and finally
		/// TaktMaxTime. The first field that differs decides.
		/// </summary>
		public int CompareTo(object obj) {
			var src = obj as Calculation;

			if (src != null) {
				if (DataType.CompareTo(src.DataType) != 0) { return DataType.CompareTo(src.DataType); }
				if (CalcType.CompareTo(src.CalcType) != 0) { return CalcType.CompareTo(src.CalcType); }
				// An unset weighting sorts before any set weighting.
				if (Nullable.Compare(FrequencyWeighting, src.FrequencyWeighting) != 0) { return Nullable.Compare(FrequencyWeighting, src.FrequencyWeighting); }
				if (Nullable.Compare(TimeWeighting, src.TimeWeighting) != 0) { return Nullable.Compare(TimeWeighting, src.TimeWeighting); }
				if (Ln.CompareTo(src.Ln) != 0) { return Ln.CompareTo(src.Ln); }
				if (TaktMaxTime.CompareTo(src.TaktMaxTime) != 0) { return TaktMaxTime.CompareTo(src.TaktMaxTime); }
				return 0;
			}

			// A non-Calculation returns 1.
			return 1;
		}

		#endregion
	}
}
