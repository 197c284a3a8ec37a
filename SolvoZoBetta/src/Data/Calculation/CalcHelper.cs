/*
 * Converts between sound levels and summed energies, applies time corrections to get exposure
 * levels, averages and doses, estimates protected levels, and parses measurement type names.
 * Energy and time terms come from the integrator's exchange rate: bigQ is the level step that
 * doubles energy, littleQ scales log10 time ratios, and criterionTime and criterionLevel are the
 * references.
 */
using SolvoZo.Betta.Extra;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SolvoZo.Betta.Data.Calculation;

public static class CalcHelper {

    public static float Calc_TWAFromEnergy(IList<double> energy, IList<double> duration, Integrator? integrator) {
        integrator ??= Integrator.ISO_LAEQ;
        double bigQ = integrator.exchangeRate.ToBigQ();
        double littleQ = integrator.exchangeRate.ToLittleQ();
        double eSum = 0;
        foreach (double energ in energy) {
            eSum += energ;
        }
        double t = 0;
        foreach (double dur in duration) {
            t += dur;
        }
        // An energy sum at or below 1, or zero total time, gives 0. Example with Q3: eSum/t = 2^30
        // and t equal to criterionTime gives 3*30 + 0 = 90.
        if (t > 0 && eSum > 1) {
            return (float)(bigQ * Math.Log(eSum / t, 2) + littleQ * Math.Log10(t / integrator.criterionTime));
        }
        return 0f;
    }

    public static double ConvertTWAToEnergy(double twa, double thrate, int timeIndex, Integrator? integrator) {

        if (timeIndex == 0) {
            return 0.0;
        }
        integrator ??= Integrator.ISO_LAEQ;
        double bigQ = integrator.exchangeRate.ToBigQ();
        double littleQ = integrator.exchangeRate.ToLittleQ();
        // Inverts Calc_TWAFromEnergy over the time timeIndex*thrate, so passing the result back
        // with that duration returns twa.
        double tmp = twa - littleQ * Math.Log10(timeIndex * thrate / integrator.criterionTime);
        return timeIndex * thrate * Math.Pow(2, tmp / bigQ);
    }

    /// <summary>
    /// "LAF90" gives true; "LAFT3eq" and "LAeq" are excluded above. An empty type throws at the
    /// digit check, because index -1 is out of range.
    /// </summary>
    public static bool IsLnType(string type) {
        if (type.EndsWith("eq") || type.EndsWith("eqI") || type.StartsWith("Lavg")
             || type.EndsWith("eqT1") || type.EndsWith("eqT2")
             || type.EndsWith("Peak") || type.EndsWith("Max")
             || type.EndsWith("Min") || type.EndsWith("Hz3", StringComparison.InvariantCulture)
             || type.EndsWith("Hz", StringComparison.InvariantCulture) || type.Contains("Time") || type.Contains("Above")
             || type.Contains("Dose") || type.Contains("Exp") || type.Contains("ProjLex")
             || type.Contains("LEX")) {
            return false;
        }

        if (char.IsDigit(type, type.Length - 1)) {
            return true;
        }
        return false;
    }

    public static float GetLnIndex(string name) {
        return GetLnIndexAndType(name, out string type);
    }

    /// <summary>
    /// Splits at the first digit: "LAF90" gives type "LAF" and 90. Null or empty gives 0 and ""; a
    /// name with no digit leaves an empty number part, which makes float.Parse throw.
    /// </summary>
    public static float GetLnIndexAndType(string name, out string type) {
        float percentNumber = 0;
        type = "";
        if (name != null && name != "") {
            int pos = 0;
            for (int i = 0; i < name.Length; i++) {
                if (char.IsDigit(name[i])) {
                    break;
                }
                pos++;
            }
            type = name[..pos];
            percentNumber = float.Parse(name[pos..], Converter.INTERNAL_CULTURE);
        }
        return percentNumber;
    }

    public static bool IsTaktMaxType(string type) {
        if (type == "LAFT3eq" || type == "LAFT5eq" || type == "LAIT3eq" || type == "LAIT5eq" || type == "LAST3eq" || type == "LAST5eq") {
            return true;
        }
        return false;
    }

    /// <summary>
    /// The six names IsTaktMaxType accepts map to a base type and 3 or 5, e.g. "LAIT5eq" gives
    /// "LAI" and 5; any other name gives "" and 0.
    /// </summary>
    public static string GetTaktMaxTypeAndTime(string type, out int time) {
        if (type == "LAFT3eq") {
            time = 3;
            return "LAF";
        } else if (type == "LAFT5eq") {
            time = 5;
            return "LAF";
        }

        if (type == "LAIT3eq") {
            time = 3;
            return "LAI";
        } else if (type == "LAIT5eq") {
            time = 5;
            return "LAI";
        }

        if (type == "LAST3eq") {
            time = 3;
            return "LAS";
        } else if (type == "LAST5eq") {
            time = 5;
            return "LAS";
        }
        time = 0;
        return "";
    }

    public static float GetLeFromLeq(float leq, int duration) {
        if (leq == 0 || duration == 0) {
            return 0;
        }
        return (float)(leq + 10 * Math.Log10(duration));
    }

    public static float GetLexFromLeq(float leq, int duration, Integrator integrator) {
        if (leq == 0 || duration == 0) {
            return 0;
        }
        double littleQ = integrator.exchangeRate.ToLittleQ();
        // With Q3, a duration of half of criterionTime lowers leq by 3.01.
        return (float)(leq + littleQ * Math.Log10((float)duration / (float)integrator.criterionTime));
    }

    public static float GetTwaFromLavg(float lavg, int duration, Integrator integrator) {
        return GetLexFromLeq(lavg, duration, integrator);
    }

    public static float GetDoseFromLavg(float lavg, int duration, Integrator integrator) {
        if (lavg == 0 || duration == 0) {
            return 0;
        }
        double littleQ = integrator.exchangeRate.ToLittleQ();
        // With Q5, lavg 5 above criterionLevel over exactly criterionTime gives 100 * 2 = 200.
        return (float)(100f * ((float)duration / (float)integrator.criterionTime) * Math.Pow(10, (lavg - integrator.criterionLevel) / littleQ));
    }

    public static float GetExposureFromLeq(float leq, int duration, Integrator integrator) {
        if (leq == 0 || duration == 0) {
            return 0;
        }
        // leq 94 over 3600 gives 1; leq 104 over 3600 gives 10.
        return (float)((duration / 3600f) * Math.Pow(10, (leq - 94f) / 10f));
    }

    public static double GetSnrResult(double lCeq, double snr) {
        // lCeq 100 with snr 30 gives 70; negative results clamp to 0.
        return Math.Max(0, lCeq - snr);
    }

    public static double GetHmlResult(double lAeq, double lCeq, double high, double medium, double low) {
        double correction;
        // The correction runs linearly from high at diff -2, through medium at 2, to low at 10,
        // and keeps going past those points. Example: high 30, medium 25, low 20, lAeq 90, lCeq 94
        // gives 23.75, so the result is 66.25.
        double diff = lCeq - lAeq;
        if (diff > 2) {
            correction = medium - ((medium - low) / 8.0f) * (diff - 2);
        } else {
            correction = medium - ((high - medium) / 4.0f) * (diff - 2);
        }
        return Math.Max(0, lAeq - correction);
    }

}
