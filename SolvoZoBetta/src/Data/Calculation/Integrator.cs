/*
 * Describes a sound-exposure integrator setup (exchange rate, time weighting, threshold, criterion
 * level and time in seconds, frequency weighting, plus an ultLevel value) and a fixed list of
 * presets. Value equality compares only the measurement parameters, so a renamed copy of a preset
 * still equals it; CompleteEqualityComparer also compares the display name. Integrators are stored
 * as a comma-separated "key=value" string, and parsing starts from ISO LAeq defaults.
 * CheckPredefinedIntegrators names an integrator after a matching preset, or marks it "Unknown".
 * Sorting puts Leq-type integrators before Lavg ones, then follows preset order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Language = SolvoZo.Goldfish.Languages.Language;
using SquidLanguage = SolvoZo.Squid.Languages.Language;
using Newtonsoft.Json;

namespace SolvoZo.Betta.Data.Calculation
{
    [Serializable]
    public class Integrator : IComparable<Integrator>, IEquatable<Integrator>
    {
        /// <summary>
        /// Not part of Equals or GetHashCode; the value "Unknown" is shown to users as
        /// Language.Custom through FriendlyName.
        /// </summary>
        public string name;
        public ExchangeRate exchangeRate;
        public TimeWeighting timeWeighting;
        public float threshold;
        public float criterionLevel;
        public int criterionTime;
        public FrequencyWeighting freqWeighting;
        /// <summary>
        /// Set to 115 by both parameter constructors and to 105 by the MSHA presets. It is not
        /// compared, hashed or written by ToDBParamData, so FromDBParamData keeps the value copied
        /// from ISO_LAEQ.
        /// </summary>
        public int ultLevel;

        public string FriendlyName => name == "Unknown" ? Language.Custom : name;
        public string ExchangeRateFriendlyName => exchangeRate.ToBigQ() + " dB";
        /// <summary>
        /// A threshold of exactly 0 means no threshold; AbridgedParam treats any value not above 0
        /// the same way.
        /// </summary>
        public string ThresholdString => threshold == 0 ? SquidLanguage.None : threshold + " dB";

        /// <summary>
        /// criterionTime is in seconds: 28800 / 3600 gives 8 in CriterionTimeHours.
        /// </summary>
        public static readonly Integrator ISO_LAEQ = new("ISO LAeq", ExchangeRate.Q3, TimeWeighting.None, 0f, 85f, 28800, FrequencyWeighting.A);
        public static readonly Integrator ISO_LCEQ = new("ISO LCeq", ExchangeRate.Q3, TimeWeighting.None, 0f, 85f, 28800, FrequencyWeighting.C);
        public static readonly Integrator OSHA_HC = new("OSHA HC", ExchangeRate.Q5, TimeWeighting.Slow, 80, 90, 28800, FrequencyWeighting.A);
        public static readonly Integrator OSHA_PEL = new("OSHA PEL", ExchangeRate.Q5, TimeWeighting.Slow, 90f, 90f, 28800, FrequencyWeighting.A);
        public static readonly Integrator OSHA_HC_C = new("OSHA HC/C", ExchangeRate.Q5, TimeWeighting.Slow, 80, 90, 28800, FrequencyWeighting.C);
        public static readonly Integrator MSHA_HC = new("MSHA HC", ExchangeRate.Q5, TimeWeighting.Slow, 80, 90, 28800, FrequencyWeighting.A) { ultLevel = 105 };
        public static readonly Integrator MSHA_PEL = new("MSHA PEL", ExchangeRate.Q5, TimeWeighting.Slow, 90f, 90f, 28800, FrequencyWeighting.A) { ultLevel = 105 };
        public static readonly Integrator ACGIH = new("ACGIH", ExchangeRate.Q3, TimeWeighting.Slow, 80f, 85f, 28800, FrequencyWeighting.A);
        /// <summary>
        /// Order matters. CompareSameType sorts presets by their index here, and
        /// GetIntegratorByName and CheckPredefinedIntegrators return the first match.
        /// </summary>
        public static readonly Integrator[] PREDEFINED_INTEGRATORS = new Integrator[]
        {
            ISO_LAEQ, ISO_LCEQ, 
            OSHA_HC, OSHA_PEL,
            OSHA_HC_C, MSHA_HC, MSHA_PEL, 
            ACGIH 
        };

        /// <summary>
        /// Integer division truncates, so 28800 gives 8 and 5400 gives 1.
        /// </summary>
        public int CriterionTimeHours => criterionTime / (60 * 60);

        /// <summary>
        /// Equal only when the parameters match (Integrator.Equals) and FriendlyName matches too.
        /// Names "Unknown" and Language.Custom therefore compare equal.
        /// </summary>
        public class CompleteEqualityComparer : EqualityComparer<Integrator>
        {
            public override bool Equals(Integrator x, Integrator y)
            {
                // Two nulls are equal; one null is never equal to an instance.
                if (x is null)
                    return y is null ? true : false;
                if (y is null)
                    return false;

                if (!x.Equals(y) || !x.FriendlyName.Equals(y.FriendlyName))
                    return false;
                return true;
            }

            public override int GetHashCode(Integrator obj)
            {
                // A null obj hashes two nulls instead of throwing. Equal parameters and
                // FriendlyName give equal hashes, as Equals requires.
                return HashCode.Combine(obj?.GetHashCode(), obj?.FriendlyName);
            }
        }

        public Integrator(string name, ExchangeRate excRate, TimeWeighting timeWeighting, float threshold, float critLevel, int critTime, FrequencyWeighting freqWeighting)
        {
            this.name = name;
            this.exchangeRate = excRate;
            this.timeWeighting = timeWeighting;
            this.threshold = threshold;
            this.criterionLevel = critLevel;
            this.criterionTime = critTime;
            this.freqWeighting = freqWeighting;
            this.ultLevel = 115;
        }

        /// <summary>
        /// Enum.Parse is case-sensitive here and throws ArgumentException for a name the enum does
        /// not define.
        /// </summary>
        public Integrator(string name, string excRate, string timeWeighting, float threshold, float critLevel, int critTime, string freqWeighting)
        {
            this.name = name;
            this.exchangeRate = Enum.Parse<ExchangeRate>(excRate);
            this.timeWeighting = Enum.Parse<TimeWeighting>(timeWeighting);
            this.threshold = threshold;
            this.criterionLevel = critLevel;
            this.criterionTime = critTime;
            this.freqWeighting = Enum.Parse<FrequencyWeighting>(freqWeighting);
            this.ultLevel = 115;
        }

        /// <summary>
        /// Copies every field, ultLevel included, so the copy is equal to i under
        /// CompleteEqualityComparer.
        /// </summary>
        public Integrator(Integrator i)
        {
            this.name = i.name;
            this.exchangeRate = i.exchangeRate;
            this.timeWeighting = i.timeWeighting;
            this.threshold = i.threshold;
            this.criterionLevel = i.criterionLevel;
            this.criterionTime = i.criterionTime;
            this.freqWeighting = i.freqWeighting;
            this.ultLevel = i.ultLevel;
        }

        /// <summary>
        /// Leaves every field at its default (null name, zero enums, ultLevel 0) for Json.NET to
        /// fill.
        /// </summary>
        [JsonConstructor]
        public Integrator() { }

        /// <summary>
        /// Changes result.name in place. It returns true only when result already is a preset, or
        /// was unnamed or custom-named and gets a preset's name.
        /// </summary>
        public static bool CheckPredefinedIntegrators(Integrator result)
        {
            CompleteEqualityComparer comparer = new CompleteEqualityComparer();
            foreach (Integrator pre in PREDEFINED_INTEGRATORS)
            {
                // An exact match needs the same parameters and the same FriendlyName.
                if (comparer.Equals(pre, result))
                    return true;
            }

            const string legacyName = "Custom";
            string lang = Language.Custom;
            // Only unnamed or custom-labelled integrators may take a preset's name. For example,
            // parameters Q3, None, 0, 85, 28800, C with the name "Custom" become "ISO LCeq".
            if (string.IsNullOrEmpty(result.name) || result.name == "Unknown" || result.name == legacyName ||
                result.name == lang)
            {
                foreach (Integrator pre in PREDEFINED_INTEGRATORS)
                {
                    if (result.Equals(pre))
                    {
                        result.name = pre.name;
                        return true;
                    }
                }
            }

            // When a preset name has other parameters, or the name is empty, the name is reset to
            // "Unknown", so a custom setup never shows a preset name.
            if (string.IsNullOrEmpty(result.name) || Array.Exists(PREDEFINED_INTEGRATORS, x => x.name == result.name))
                result.name = "Unknown";

            return false;
        }

        /// <summary>
        /// For ISO_LAEQ this gives "N=ISO LAeq,ER=Q3,T=0,TW=None,CT=28800,CL=85,FW=A". Numbers use
        /// the invariant culture so FromDBParamData can parse them whatever the locale; enums are
        /// written by name.
        /// </summary>
        public string ToDBParamData()
        {
            System.Text.StringBuilder newdata = new System.Text.StringBuilder();

            newdata.Append("N=");
            newdata.Append(this.name);
            newdata.Append(",ER=");
            newdata.Append(this.exchangeRate);
            newdata.Append(",T=");
            newdata.Append(this.threshold.ToString(CultureInfo.InvariantCulture));
            newdata.Append(",TW=");
            newdata.Append(this.timeWeighting);
            newdata.Append(",CT=");
            newdata.Append(this.criterionTime.ToString(CultureInfo.InvariantCulture));
            newdata.Append(",CL=");
            newdata.Append(this.criterionLevel.ToString(CultureInfo.InvariantCulture));
            newdata.Append(",FW=");
            newdata.Append(this.freqWeighting.ToString());

            return newdata.ToString();
        }

        public static Integrator FromDBParamData(string parameterData)
        {
            // Starts from a copy of ISO_LAEQ, so a null or empty string, or any key left out,
            // keeps ISO LAeq values.
            Integrator result = new Integrator(ISO_LAEQ);
            if (parameterData is null || parameterData.Length == 0)
                return result;

            // Entries are matched by prefix in any order; "TW=" and "CT=" never match "T=".
            // Unknown keys are skipped, a repeated key overwrites the earlier value, and a bad
            // number or enum name throws.
            foreach (string entry in parameterData.Split(','))
            {
                if (entry.StartsWith("ER="))
                {
                    result.exchangeRate = Enum.Parse<ExchangeRate>(entry.Remove(0, 3));
                    continue;
                }

                if (entry.StartsWith("T="))
                {
                    result.threshold = float.Parse(entry.Remove(0, 2), CultureInfo.InvariantCulture);
                    continue;
                }

                if (entry.StartsWith("TW="))
                {
                    result.timeWeighting = Enum.Parse<TimeWeighting>(entry.Remove(0, 3));
                    continue;
                }

                if (entry.StartsWith("N="))
                {
                    // Only the name is trimmed; the other values are parsed as they stand.
                    result.name = entry.Remove(0, 2).Trim();
                    continue;
                }

                if (entry.StartsWith("FW="))
                {
                    result.freqWeighting = Enum.Parse<FrequencyWeighting>(entry.Remove(0, 3));
                    continue;
                }

                if (entry.StartsWith("CT="))
                {
                    result.criterionTime = int.Parse(entry.Remove(0, 3), CultureInfo.InvariantCulture);
                    continue;
                }

                if (entry.StartsWith("CL="))
                {
                    result.criterionLevel = float.Parse(entry.Remove(0, 3), CultureInfo.InvariantCulture);
                    continue;
                }
            }

            return result;
        }


        /// <summary>
        /// Returns the raw name, so "Unknown" stays "Unknown" here, unlike FriendlyName.
        /// </summary>
        public override string ToString() { return name; }


        /// <summary>
        /// Only Q3 with no time weighting counts as Leq. ACGIH uses Q3 but Slow weighting, so it is
        /// Lavg.
        /// </summary>
        public bool IsLeqIntegrator => exchangeRate == ExchangeRate.Q3 && timeWeighting == TimeWeighting.None;
        public bool IsLavgIntegrator => !IsLeqIntegrator;

        /// <summary>
        /// For OSHA_HC this builds "Q=5dB, " + CriterionLevelAbridged + " 90dB 8" + HourAbridged +
        /// ", " + ThresholdAbridged + " 80dB, " + Language.Slow + ", " and then the
        /// frequency-weighting text for "A". Q3 and any rate not listed give "Q=3dB".
        /// TimeWeighting.None adds nothing. "F0" rounds the levels to whole decibels.
        /// </summary>
        public string AbridgedParam
        {
            get
            {
                string result = "";
                switch (exchangeRate)
                {
                    case ExchangeRate.Q6:
                        result += "Q=6dB, ";
                        break;
                    case ExchangeRate.Q5:
                        result += "Q=5dB, ";
                        break;
                    case ExchangeRate.Q4:
                        result += "Q=4dB, ";
                        break;
                    default:
                        result += "Q=3dB, ";
                        break;
                }

                result += Language.CriterionLevelAbridged;
                result = result + " " + criterionLevel.ToString("F0") + "dB ";
                result = result + CriterionTimeHours + SquidLanguage.HourAbridged + ", ";

                if (threshold > 0)
                {
                    result = result + Language.ThresholdAbridged + " ";
                    result = result + threshold.ToString("F0") + "dB, ";
                }
                else
                {
                    result = result + Language.NoThresholdAbridged + ", ";
                }

                switch (timeWeighting)
                {
                    case TimeWeighting.Fast:
                        result = result + Language.Fast + ", ";
                        break;
                    case TimeWeighting.Slow:
                        result = result + Language.Slow + ", ";
                        break;
                }

                result += string.Format(Language.XFreqWeightingAbridged, freqWeighting.ToString());
                return result;
            }
        }

        /// <summary>
        /// ISO_LCEQ gives "LCeq", and OSHA_PEL gives "Lavg (OSHA PEL)". GetIntegratorByTypeString
        /// reads the name back out of the parentheses.
        /// </summary>
        public string LeqTypeString => IsLeqIntegrator ? "L" + (freqWeighting switch
        {
            FrequencyWeighting.A => "A",
            FrequencyWeighting.C => "C",
            FrequencyWeighting.Z => "Z",
            _ => "A"
        }) + "eq" : "Lavg (" + FriendlyName + ")";

        public string ShortTypeString => IsLeqIntegrator ? "L" + (freqWeighting switch
        {
            FrequencyWeighting.A => "A",
            FrequencyWeighting.C => "C",
            FrequencyWeighting.Z => "Z",
            _ => "A"
        }) + "eq" : "Lavg";

        /// <summary>
        /// == compares parameters, not references, so any integrator with ISO LAeq parameters gets
        /// no suffix, whatever its name.
        /// </summary>
        public string AppendTypeString => this == ISO_LAEQ ? "" : " (" + FriendlyName + ")";

        /// <summary>
        /// Matches the raw name exactly and case-sensitively. It falls back to ISO_LAEQ and never
        /// returns null.
        /// </summary>
        public static Integrator GetIntegratorByName(string name)
        {
            foreach (Integrator intg in PREDEFINED_INTEGRATORS)
            {
                if (intg.name == name)
                    return intg;
            }

            return Integrator.ISO_LAEQ;
        }

        /// <summary>
        /// Takes the text between the first '(' and the next ')', so "Lavg (OSHA PEL)" gives "OSHA
        /// PEL". It returns null if there are no parentheses or no FriendlyName in the list
        /// matches.
        /// </summary>
        public static Integrator GetIntegratorByTypeString(string typeString, IList<Integrator> list)
        {
            Integrator res = null;
            if (typeString.Contains('(') && typeString.Contains(')'))
            {
                string temp = typeString.Substring(typeString.IndexOf('(') + 1);
                temp = temp.Substring(0, temp.IndexOf(')'));
                res = list.FirstOrDefault(x => x.FriendlyName == temp);
            }

            return res;
        }

        /// <summary>
        /// number is 1-based: 1 gives list[0]. Out-of-range numbers and null entries give null.
        /// </summary>
        public static Integrator GetIntegratorByNumber(int number, IList<Integrator> list)
        {
            int index = number - 1;
            if (index >= 0 && index < list.Count)
            {
                Integrator result = list[index];
                if (result is not null)
                    return result;
            }

            return null;
        }

        /// <summary>
        /// Leq integrators always sort before Lavg ones; within each group CompareSameType decides.
        /// </summary>
        public int CompareTo(Integrator other)
        {
            if (IsLeqIntegrator && other.IsLeqIntegrator)
                return CompareSameType(other, true);

            if (IsLeqIntegrator)
                return -1;
            if (other.IsLeqIntegrator)
                return 1;

            return CompareSameType(other, false);
        }

        /// <summary>
        /// Presets sort by array index, and presets come before custom integrators. Two custom
        /// integrators sort by frequency weighting (Leq only) and then by FriendlyName. For
        /// example, OSHA_HC (index 2) against ACGIH (index 7) gives a negative result.
        /// </summary>
        private int CompareSameType(Integrator other, bool leq)
        {
            int thisIdx = Array.FindIndex(PREDEFINED_INTEGRATORS, x => x.FriendlyName == this.FriendlyName);
            int otherIdx = Array.FindIndex(PREDEFINED_INTEGRATORS, x => x.FriendlyName == other.FriendlyName);
            if (thisIdx == -1 && otherIdx == -1)
            {
                if (leq)
                {
                    int cmp = this.freqWeighting.CompareTo(other.freqWeighting);
                    if (cmp != 0)
                        return cmp;
                }

                return this.FriendlyName.CompareTo(other.FriendlyName);
            }

            if (thisIdx == -1)
                return 1;
            if (otherIdx == -1)
                return -1;
            return thisIdx.CompareTo(otherIdx);
        }

        public override bool Equals(object obj) => Equals(obj as Integrator);

        /// <summary>
        /// The name and ultLevel are ignored, and float fields must match exactly.
        /// </summary>
        public bool Equals(Integrator other)
        {
            return other is not null &&
                   exchangeRate == other.exchangeRate &&
                   timeWeighting == other.timeWeighting &&
                   threshold == other.threshold &&
                   criterionLevel == other.criterionLevel &&
                   criterionTime == other.criterionTime &&
                   freqWeighting == other.freqWeighting;
        }

        public override int GetHashCode()
        {
            // Hashes the same fields Equals compares, so equal integrators hash alike in
            // dictionaries and sets.
            return HashCode.Combine(exchangeRate, timeWeighting, threshold, criterionLevel, criterionTime, freqWeighting);
        }

        /// <summary>
        /// EqualityComparer.Default handles null on either side and then calls Equals(Integrator),
        /// so == is value equality rather than reference equality.
        /// </summary>
        public static bool operator ==(Integrator left, Integrator right) => EqualityComparer<Integrator>.Default.Equals(left, right);

        public static bool operator !=(Integrator left, Integrator right) => !(left == right);

    }
}
