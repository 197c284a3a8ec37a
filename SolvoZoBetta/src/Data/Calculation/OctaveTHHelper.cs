using System;
using System.Collections.Generic;

namespace SolvoZo.Betta.Data.Calculation
{
    /// <summary>
    /// Decodes octave time histories: records of one value per band in OctaveHelper's band order,
    /// all octave bands or, when the description names "third", all third-octave bands. The
    /// description also names the value encoding, as the broadband time histories do
    /// ("ushort*100", "ushort*10", "short*100", "ushort[+50*100]"); without one, each value is a
    /// 4-byte float as in the instrument's octave file.
    /// </summary>
    public static class OctaveTHHelper
    {
        /// <summary>
        /// The levels of one band, one per record.
        /// </summary>
        public static IList<float> ReadLevels(int bandNumber, byte[] data, string parameterData)
        {
            int bands = GetBandCount(parameterData);
            int size = GetValueSize(parameterData);
            List<float> levels = new List<float>(data.Length / (bands * size));
            for (int offset = bandNumber * size; offset + size <= data.Length; offset += bands * size)
                levels.Add(ReadValue(data, offset, parameterData));
            return levels;
        }

        /// <summary>
        /// The levels of every band: one list a band, one value a record.
        /// </summary>
        public static IList<IList<float>> ReadLevels(byte[] data, string parameterData)
        {
            IList<IList<float>> levels = new List<IList<float>>();
            for (int band = 0; band < GetBandCount(parameterData); band++)
                levels.Add(ReadLevels(band, data, parameterData));
            return levels;
        }

        private static int GetBandCount(string parameterData)
        {
            if (parameterData != null && parameterData.Contains("third", StringComparison.OrdinalIgnoreCase))
                return OctaveHelper.GetThirdOctaveBands().Length;
            return OctaveHelper.GetOctaveBands().Length;
        }

        private static int GetValueSize(string parameterData)
        {
            return parameterData != null && parameterData.Contains("short") ? 2 : 4;
        }

        private static float ReadValue(byte[] data, int offset, string parameterData)
        {
            float value;
            if (parameterData == null || !parameterData.Contains("short"))
                value = BitConverter.ToSingle(data, offset);
            else if (parameterData.Contains("ushort[+50*100]"))
                value = BitConverter.ToUInt16(data, offset) / 100f - 50;
            else if (parameterData.Contains("ushort*100"))
                value = BitConverter.ToUInt16(data, offset) / 100f;
            else if (parameterData.Contains("ushort*10"))
                value = BitConverter.ToUInt16(data, offset) / 10f;
            else
                value = BitConverter.ToInt16(data, offset) / 100f;
            return (float)Math.Round(value, 2);
        }
    }
}
