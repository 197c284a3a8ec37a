using System;
using System.Collections.Generic;
using SolvoZo.Betta.Extra;
using SolvoZo.Betta.GFData;
using System.Globalization;

namespace SolvoZo.Betta.Data.Calculation
{
    /// <summary>
    /// Statisk klass som kan använda sig av en rad olika funktioner
    /// </summary>
    public static class IntegratorHelper
    {
        /// <summary>
        /// Tar fram ett integratorobjekt baserat på text från databasen med formatet: "T=85,CL=85,CT=28800,FW=AS,TW=None,ER=Q4,N=Mynew3 min Integrator". 
        /// Uppräkningsvärdena ("ER=", "TW=", "FW=") tolkas med Enum.Parse.
        /// </summary>
        /// <param name="parameterData"></param>
        /// <returns></returns>
        public static Integrator FromDBParamData(string parameterData)
        {
            // Utgår från standardintegratorn och skriver över de värden som finns i texten
            Integrator I = new Integrator(Integrator.ISO);

            // Null or empty text yields the unchanged ISO default. Keys not present keep their ISO
            // values, unknown keys are ignored, and a repeated key is set by its last occurrence.
            if (parameterData == null || parameterData.Length == 0)
                return I;

            // Splitta upp i par
            string[] pairs = parameterData.Split(',');
            // Loopa igenom!
            foreach (var s in pairs)
            {
                // Exchange rate?
                if(s.StartsWith("ER="))
                {
                    // Enum.Parse is case-sensitive here and also accepts a numeric string, so
                    // "ER=1" is read as the enum member with value 1. A bad name or parse failure
                    // throws; this method does not catch it.
                    I.exchangeRate = (ExchangeRate)Enum.Parse(typeof(ExchangeRate), s.Remove(0, 3));
                }
                else if(s.StartsWith("T="))
                {
                    I.threshold = float.Parse(s.Remove(0, 2), CultureInfo.InvariantCulture);
                }
                else if (s.StartsWith("TW="))
                {
                    I.timeWeighting = (IntegratorTimeWeighting)Enum.Parse(typeof(IntegratorTimeWeighting), s.Remove(0, 3));
                }
                else if (s.StartsWith("N="))
                {
                    // The text is split on every comma first, so a name containing a comma keeps
                    // only its part before the first comma. The remainder is ignored unless it
                    // happens to start with a known key.
                    I.name = s.Remove(0, 2).Trim();
                }
                else if (s.StartsWith("FW="))
                {
                    I.freqWeighting = (FrequencyWeighting)Enum.Parse(typeof(FrequencyWeighting), s.Remove(0, 3));
                }
                else if (s.StartsWith("CT="))
                {
                    I.criterionTime = int.Parse(s.Remove(0, 3), CultureInfo.InvariantCulture);
                }
                else if (s.StartsWith("CL="))
                {
                    I.criterionLevel = float.Parse(s.Remove(0, 3), CultureInfo.InvariantCulture);
                }                        
            }
            // Malformed numbers throw FormatException to the caller instead of falling back to the
            // default.
            return I;
        }

        /// <summary>
        /// Skapar integratorobjekt från en binär bit från huvudfilen
        /// </summary>
        /// <param name="intChunk"></param>
        /// <returns></returns>
        public static Integrator FromFileChunk(IntUserA intChunk)
        {
            // The name is trimmed. The criterion time is cast to int for the Integrator
            // constructor.
            return new Integrator(
                intChunk.name.Trim(),
                intChunk.exchangeRate,
                intChunk.timeWeighting,
                intChunk.threshold,
                intChunk.criterionLevel,
                (int)intChunk.criterionTime,
                intChunk.freqWeighting);
        }

        /// <summary>
        /// Skapar ett integratorobjekt med utifrån dBLink-formatet:
        /// 
        /// "85.0 : 24000 : 85.0 : 141.0 dB : (Q=3) : (SLOW)"
        /// 
        /// nb = Viktigt att detta funkar utifrån olika kulturer eftersom detta sparas i binärt format globalt ( 24,0000 i svenskt format är 24000.00 i US-format).
        /// Alla flyttal som överför internt ska därför använda den INVARIANTA kulturen.
        /// </summary>
        /// <param name="settings"></param>
        /// <returns></returns>
        public static Integrator FromdBLink(string settings)
        {
            try
            {
                // Skapar en central integrator med default-inställningar
                Integrator I = new Integrator(Integrator.ISO);

                // ex: "85.0 : 24000 : 85.0 : 141.0 dB : (Q=3) : (SLOW)"
                string[] parts = settings.Split(new char[]{':',' '}, StringSplitOptions.RemoveEmptyEntries);

                // ex: "85.0 : 24000 : 85.0 : 141.0 dB : (Q=3) : (SLOW)"
                I.criterionLevel = float.Parse(parts[0], Converter.INTERNAL_CULTURE);

                // ex: "85.0 : 24000 : 85.0 : 141.0 dB : (Q=3) : (SLOW)"
                // T4=24000,
                I.criterionTime = int.Parse(parts[1], Converter.INTERNAL_CULTURE);

                // ex: "85.0 : 24000 : 85.0 : 141.0 dB : (Q=3) : (SLOW)"
                // T2=85
                I.threshold = float.Parse(parts[2], Converter.INTERNAL_CULTURE);

                // ex: "85.0 : 24000 : 85.0 : 141.0 dB : (Q=3) : (SLOW)"
                // Q=3
                string s = parts[5].Replace("(", "").Replace(")", ""); // Ta bort parenteserna från strängen
                // Both "Q=3" and "Q3" spellings are accepted. Any other value leaves the ISO
                // default exchange rate in place.
                if (s == "Q=3" || s=="Q3")
                    I.exchangeRate = ExchangeRate.Q3;
                else if (s == "Q=4" || s=="Q4")
                    I.exchangeRate = ExchangeRate.Q4;
                else if (s == "Q=5" || s=="Q5")
                    I.exchangeRate = ExchangeRate.Q5;

                // ex: "85.0 : 24000 : 85.0 : 141.0 dB : (Q=3) : (SLOW)"
                string s2 = parts[6].Replace("(", "").Replace(")", ""); // Ta bort parenteserna från strängen
                // Enum.Parse compares names ignoring case, and an unmatched name throws
                // ArgumentException, which the handler below turns into the default integrator.
                I.timeWeighting = (IntegratorTimeWeighting)Enum.Parse(typeof(IntegratorTimeWeighting), s2, true);

                // Called only after every field has been assigned, so it sees the final values.
                Integrator.CheckPredefinedIntegrators(I);

                return I;
            }
            // Vid fel returneras standardintegratorn.
            catch (FormatException)
            {
                // FormatException comes from the number parsing.
                return new Integrator(Integrator.ISO);
            }
            catch (ArgumentException)
            {
                // ArgumentException comes from Enum.Parse. Other exceptions, such as too few
                // parts, are not caught here.
                return new Integrator(Integrator.ISO);
            }
        }

        /// <summary>
        /// Skapar ett integratorobjekt med utifrån RC110-formatet.
        /// T.ex.: IntegratorHelper.FromRC110("0303", "020103");
        /// </summary>
        /// <param name="settings1"></param>
        /// <param name="settings2"></param>
        /// <returns></returns>
        public static Integrator FromRC110(string settings1, string settings2)
        {
            // Separera inställningarna i tvåsiffriga koder
            string T4 = settings1.Substring(0, 2);
            // Each setting is a two-digit code. Shorter strings make Substring throw
            // ArgumentOutOfRangeException, which is not caught.
            string T2 = settings1.Substring(2, 2);
            string er = settings2.Substring(0, 2);
            string tw = settings2.Substring(2, 2);
            string fw = settings2.Substring(4, 2);

            // Skapar en central integrator med default-inställningar 
            Integrator I = new Integrator(Integrator.ISO);

            // Criterion time is in seconds, for example 8 h = 8 * 3600 = 28800. An unlisted code
            // keeps the ISO value, and the same holds for every switch below.
            switch (T4)
            {
                case "01":
                    I.criterionTime = 28800; // 8h
                    break;
                case "02":
                    I.criterionTime = 43200; // 12h
                    break;
                case "03":
                    I.criterionTime = 57600; // 16h
                    break;
                case "04":
                    I.criterionTime = 64800; // 18h
                    break;
            }
            switch (T2)
            {
                case "01":
                    I.criterionLevel = 80; // dB(A)
                    break;
                case "02":
                    I.criterionLevel = 85; // dB(A)
                    break;
                case "03":
                    I.criterionLevel = 87; // dB(A)
                    break;
                case "04":
                    I.criterionLevel = 90; // dB(A)
                    break;
                case "05":
                    I.criterionLevel = 95; // dB(A)
                    break;
            }
            // The third code, taken from settings2, selects the threshold, not the exchange rate.
            // For example, "020103" gives threshold 80.
            switch (er) // Threshold
            {
                case "01":
                    I.threshold = 0; // dB(A)
                    break;
                case "02":
                    I.threshold = 80; // dB(A)
                    break;
                case "03":
                    I.threshold = 85; // dB(A)
                    break;
                case "04":
                    I.threshold = 90; // dB(A)
                    break;
            }
            // Only None and Slow can be chosen here; Fast is never set by this format.
            switch (tw) // Time weighting
            {
                case "01":
                    I.timeWeighting = IntegratorTimeWeighting.None;
                    break;
                case "02":
                    I.timeWeighting = IntegratorTimeWeighting.Slow;
                    break;
            }
            // The fifth code, the last pair of settings2, selects the exchange rate. For example,
            // "020103" gives Q5.
            switch (fw) // Exchange rate
            {
                case "01":
                    I.exchangeRate = ExchangeRate.Q3;
                    break;
                case "02":
                    I.exchangeRate = ExchangeRate.Q4;
                    break;
                case "03":
                    I.exchangeRate = ExchangeRate.Q5;
                    break;
            }

            // Called after all five codes are applied, so it sees the final values.
            Integrator.CheckPredefinedIntegrators(I);

            return I;
        }
    }
}
