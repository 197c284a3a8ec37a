/*
 * Decides whether one band of a set of band levels holds a tone. The Improved method uses
 * per-range thresholds from ToneDetectionSettings, and the Standard method uses fixed margins. A
 * tone is a band that stands above its neighbours by the margin. In Improved it can also be a pair
 * of adjacent bands within 3 of each other that together stand above the bands around them.
 */
using SolvoZo.Betta.Data.Calculation;
using SolvoZo.Betta.GFData;

namespace SolvoZo.Betta.GUI.Triggers
{
    public class ToneDetectionSettings
    {
        // Used by tone detection method        
        public ToneDetectionMethod method;
        public ToneWeighting weighting;
        /// <summary>
        /// Threshold1 to Threshold5 apply only to Improved, covering band ranges 0-5, 6-13, 14-18,
        /// 19-32 and 33 up; a value of 0 turns that range off.
        /// </summary>
        public int Threshold1;
        public int Threshold2;
        public int Threshold3;
        public int Threshold4;
        public int Threshold5;
    }

    public class ToneDetection
    {
        /// <summary>
        /// Returns false for null data or for a method other than the two handled. Neighbour reads
        /// reach band 35 in Improved and bandIndex + 1 in Standard, so the array must extend to
        /// those indexes.
        /// </summary>
        public static bool DetectTone(float[] thirdData, int bandIndex, ToneDetectionSettings toneSettings)
        {
            if (thirdData == null) { return false; }

            // A-weighting is added to the caller's array in place, so afterwards it holds weighted
            // values. The weighting table needs at least as many entries as thirdData.
            if (toneSettings.weighting == ToneWeighting.A_WEIGHTING)
            {
                for (int i = 0; i < thirdData.Length; i++)
                {
                    thirdData[i] += (float)OctaveHelper.A_WEIGHTING_THIRD[i];
                }
            }

            bool res = false;

            if (toneSettings.method == ToneDetectionMethod.Improved)
            {
                int threshold1 = toneSettings.Threshold1;
                int threshold2 = toneSettings.Threshold2;
                int threshold3 = toneSettings.Threshold3;
                int threshold4 = toneSettings.Threshold4;
                int threshold5 = toneSettings.Threshold5;

                int firstBand = 0;
                int band10Hz = 6;
                int band80Hz = 14;
                int band160Hz = 19;
                int bandAbove160Hz = 32;
                int lastBand = 35;

                float minus2Value = 0;
                float minus1Value = 0;
                float currentValue = 0;
                float plus1Value = 0;
                float plus2Value = 0;

                float threshold;

                // Example: band 20 is 19 or more but not above 32, so Threshold4 applies; a
                // threshold of 0 ends the check with false.
                if (bandIndex > bandAbove160Hz) { threshold = threshold5; }
                else if (bandIndex >= band160Hz) { threshold = threshold4; }
                else if (bandIndex >= band80Hz) { threshold = threshold3; }
                else if (bandIndex >= band10Hz) { threshold = threshold2; }
                else { threshold = threshold1; }
                if (threshold == 0) { return false; }

                currentValue = thirdData[bandIndex];
                // Neighbours outside bands 0 to 35 are not read and stay 0.
                if (bandIndex > firstBand + 1) { minus2Value = thirdData[bandIndex - 2]; }
                if (bandIndex > firstBand) { minus1Value = thirdData[bandIndex - 1]; }
                if (bandIndex < lastBand) { plus1Value = thirdData[bandIndex + 1]; }
                if (bandIndex < lastBand - 1) { plus2Value = thirdData[bandIndex + 2]; }

                // Edge bands compare only the side that exists. Example with threshold 10: levels
                // 40, 55 and 43 around the band give 45 >= 40 and 45 >= 43, which is a tone.
                if (bandIndex == firstBand)
                {
                    if (currentValue - threshold >= plus1Value) { res = true; }
                    else if (plus1Value - threshold >= plus2Value && currentValue - plus1Value >= 0 && currentValue - plus1Value <= 3) { res = true; }
                }
                else if (bandIndex == firstBand + 1)
                {
                    if (currentValue - threshold >= minus1Value && currentValue - threshold >= plus1Value) { res = true; }
                    else if (currentValue - threshold >= plus1Value && currentValue - minus1Value >= 0 && currentValue - minus1Value <= 3) { res = true; }
                    else if (currentValue - threshold >= minus1Value && plus1Value - threshold >= plus2Value && currentValue - plus1Value >= 0 && currentValue - plus1Value <= 3) { res = true; }
                }
                else if (bandIndex == lastBand - 1)
                {
                    if (currentValue - threshold >= minus1Value && currentValue - threshold >= plus1Value) { res = true; }
                    else if (currentValue - threshold >= plus1Value && minus1Value - threshold >= minus2Value && currentValue - minus1Value >= 0 && currentValue - minus1Value <= 3) { res = true; }
                    else if (currentValue - threshold >= minus1Value && currentValue - plus1Value >= 0 && currentValue - plus1Value <= 3) { res = true; }
                }
                else if (bandIndex == lastBand)
                {
                    if (currentValue - threshold >= minus1Value) { res = true;  }
                    else if (minus1Value - threshold >= minus2Value && currentValue - minus1Value >= 0 && currentValue - minus1Value <= 3) { res = true; }
                }
                else
                {
                    // Middle bands pass as a single peak above both neighbours, or as a two-band
                    // peak. In the two-band case the other neighbour is 0 to 3 below this band and
                    // itself clears its own outer neighbour by the threshold. Example: levels 30,
                    // 53, 55, 44 with threshold 10 give 45 >= 44, 43 >= 30 and 55 - 53 = 2, which
                    // is a tone.
                    if (currentValue - threshold >= minus1Value && currentValue - threshold >= plus1Value) { res = true; }
                    else if (currentValue - threshold >= plus1Value && minus1Value - threshold >= minus2Value && currentValue - minus1Value >= 0 && currentValue - minus1Value <= 3) { res = true; }
                    else if (currentValue - threshold >= minus1Value && plus1Value - threshold >= plus2Value && currentValue - plus1Value >= 0 && currentValue - plus1Value <= 3) { res = true; }
                }

            }
            else if (toneSettings.method == ToneDetectionMethod.Standard)
            {
                int firstBand = 0;
                int band10Hz = 6;
                int band80Hz = 14;
                int band160Hz = 19;
                int bandAbove160Hz = 32;
                int lastBand = 35;

                // Standard ignores the thresholds and checks only bands 6 to 32.
                if (bandIndex > bandAbove160Hz) { return false; }

                float delta;
                // Required margin is 6 from band 19, 8 from band 14 and 15 from band 6; bands
                // below 6 return false. Example: band 20 at 70 with neighbours 63 and 64 clears 6
                // on both sides.
                if (bandIndex >= band160Hz) { delta = 6; }
                else if (bandIndex >= band80Hz) { delta = 8; }
                else if (bandIndex >= band10Hz) { delta = 15; } // < 80Hz
                else { return false; }

                float currentValue = thirdData[bandIndex];
                float minus1Value = thirdData[bandIndex - 1];
                float plus1Value = thirdData[bandIndex + 1];
                if (currentValue - delta >= minus1Value && currentValue - delta >= plus1Value) { res = true; }
            }

            return res;
        }
    }
}
