/*
 * Declares the audio-side enumerations: window shapes, the two halves of a cosine window, sample
 * encodings, and a byte-array chunk holder.
 */
using System.Runtime.InteropServices;
using SolvoZo.Betta.Drawing;
using SolvoZo.Betta.GFData;
using NAudio.Wave;

namespace SolvoZo.Betta.Audio
{
    public enum HalfWindowType
    {
        FirstHalfCosine,
        SecondHalfCosine
    }
    public enum WindowType
    {
        Blackman,
        BlackmanHarris,
        Hamming,
        Hann,
        Rectangular,
        Cosine,
        Tukey,
        Triangular,
        Gaussian
    }

    /// <summary>
    /// The values are the standard WAVE format tags: 1 for PCM, 3 for float and 7 for mu-law.
    /// </summary>
    public enum AudioFormat : int
    {
        PCM = 0x0001,
        Float = 0x0003,
        MuLaw = 0x0007
    }

    /// <summary>
    /// The single array field is a reference, so the struct holds no bytes inline.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct DummyChunk
    {
        public byte[] data;
    }
}
