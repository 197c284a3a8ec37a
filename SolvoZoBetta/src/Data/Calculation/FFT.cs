/*
 * Computes a windowed power spectrum of integer samples. Assigning Data zero-pads the samples to a
 * power of two and resizes the block, which rebuilds the window table and the frequency axis.
 * GetMagnitudeSpectrum windows the samples, transforms them in place and returns one value per
 * FreqScale entry.
 */
using SolvoZo.Betta.Audio;
using SolvoZo.Betta.Extra;
using MathNet.Numerics;
using MathNet.Numerics.IntegralTransforms;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace SolvoZo.Betta.Data.Calculation;

public class FFT {

    /// <summary>
    /// Samples with zero imaginary part, padded with zeros to blockSize; null until Data is
    /// assigned.
    /// </summary>
    private List<Complex> complexData;
    private double[] freqScale;
    private double maxFreq;
    /// <summary>
    /// Last bin kept in freqScale; n/2 keeps every bin from 0 to half the sampling rate.
    /// </summary>
    private int maxFreqIndex;
    private int samplingRate;
    private WindowType windowType;
    private int blockSize;
    /// <summary>
    /// One window coefficient per sample, rebuilt when blockSize or windowType changes.
    /// </summary>
    private double[] windowValues;

    public WindowType WindowType {
        get { return windowType; }
        set {
            if (windowType != value) {
                windowType = value;
                PreComputeWindow();
            }
        }
    }

    public int BlockSize {
        get { return blockSize; }
        set {
            if (blockSize != value) {
                blockSize = value;
                PreComputeWindow();
                UpdateFreqScale();
            }
        }
    }

    public int SamplingRate {
        get { return samplingRate; }
        set {
            if (samplingRate != value) {
                samplingRate = value;
                UpdateFreqScale();
            }
        }
    }

    public int[] Data {
        set {
            // 3000 samples give 4096 and 5000 give 8192; two or fewer give 2.
            int tmp = FindNextDyatic(value.Length);
            if (BlockSize != tmp) {
                BlockSize = tmp;
            }
            complexData = new List<Complex>();
            foreach (int val in value) {
                complexData.Add(new Complex(val, 0));
            }
            if (tmp > complexData.Count) {
                complexData.AddRange(new Complex[tmp - complexData.Count]);
            }
        }
    }

    public double[] FreqScale {
        get { return freqScale; }
    }

    public double MaxFreq {
        get { return maxFreq; }
        set {
            if (maxFreq != value) {
                maxFreq = value;
                UpdateFreqScale();
            } else {
                maxFreq = value;
            }
        }
    }

    public FFT() {
        WindowType = WindowType.BlackmanHarris;
        BlockSize = 4096;
        freqScale = [];
    }

    public FFT(WindowType window, int samplingRate, int[] data) {
        WindowType = window;
        BlockSize = 4096;
        SamplingRate = samplingRate;
        Data = data;
    }

    private int FindNextDyatic(int num) {
        int i = 1;
        while (Math.Pow(2, i) < num) { i++; }
        return (int)Math.Pow(2, i);
    }

    private void UpdateFreqScale() {
        if (blockSize > 0 && samplingRate != 0) {
            List<double> fs = new List<double>(Fourier.FrequencyScale(blockSize, samplingRate));
            // With no limit, a 4096 block at 48000 keeps 2049 bins spaced about 11.72 apart.
            if (maxFreq == 0) {
                maxFreqIndex = fs.Count / 2;
            } else {
                maxFreqIndex = 0;
                if (maxFreq >= fs.Max()) {
                    maxFreqIndex = fs.Count / 2;
                } else {
                    // Keeps the last bin below maxFreq: at 11.72 spacing, 1000 first reaches bin
                    // 86 (1007.8), so index 85 is kept.
                    for (int i = 0; i < fs.Count / 2 + 1; i++) {
                        if (fs[i] >= maxFreq) {
                            maxFreqIndex = i - 1;
                            break;
                        }
                    }
                }
            }
            if (maxFreq != 0) {
                // Snaps maxFreq to the kept bin, e.g. 1000 becomes about 996.1.
                maxFreq = fs[maxFreqIndex];
            }
            freqScale = fs.GetRange(0, maxFreqIndex + 1).ToArray();
        } else {
            freqScale = [];
            maxFreqIndex = 0;
        }
    }

    private void PreComputeWindow() {
        if (blockSize != 0) {
            windowValues = new double[blockSize];
            for (int i = 0; i < windowValues.Length; i++) {
                windowValues[i] = AudioTools.Window(windowType, i, blockSize);
            }
        } else {
            windowValues = [];
        }
    }

    public double[] GetMagnitudeSpectrum() {
        // Gives an empty array if BlockSize changed after Data was set, since the padded samples
        // no longer match the window.
        if (complexData.Count > 0 && SamplingRate != 0 && complexData.Count == blockSize) {
            Complex[] cD = new Complex[complexData.Count];
            for (int i = 0; i < complexData.Count; i++) {
                cD[i] = (Complex)(complexData[i].Real * windowValues[i]);
            }
            Fourier.Forward(cD);
            double[] retVal = new double[freqScale.Length];
            for (int i = 0; i < retVal.Length; i++) {
                // Squared magnitudes, i.e. power per bin.
                retVal[i] = cD[i].MagnitudeSquared();
            }
            return retVal;
        } else {
            return [];
        }
    }
}
