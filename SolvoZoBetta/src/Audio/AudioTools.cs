using System;

namespace SolvoZo.Betta.Audio
{
    /// <summary>
    /// Window functions: the value of sample i of a window n samples long.
    /// </summary>
    public static class AudioTools
    {
        public static double Window(WindowType type, int i, int n)
        {
            if (n <= 1)
                return 1;
            double x = (double)i / (n - 1);
            switch (type)
            {
                case WindowType.Blackman:
                    return 0.42 - 0.5 * Math.Cos(2 * Math.PI * x) + 0.08 * Math.Cos(4 * Math.PI * x);
                case WindowType.BlackmanHarris:
                    return 0.35875 - 0.48829 * Math.Cos(2 * Math.PI * x) + 0.14128 * Math.Cos(4 * Math.PI * x) - 0.01168 * Math.Cos(6 * Math.PI * x);
                case WindowType.Hamming:
                    return 0.54 - 0.46 * Math.Cos(2 * Math.PI * x);
                case WindowType.Hann:
                    return 0.5 - 0.5 * Math.Cos(2 * Math.PI * x);
                case WindowType.Cosine:
                    return Math.Sin(Math.PI * x);
                case WindowType.Tukey:
                    // Tapered cosine with half the window flat (alpha 0.5).
                    const double alpha = 0.5;
                    if (x < alpha / 2)
                        return 0.5 * (1 - Math.Cos(2 * Math.PI * x / alpha));
                    if (x > 1 - alpha / 2)
                        return 0.5 * (1 - Math.Cos(2 * Math.PI * (1 - x) / alpha));
                    return 1;
                case WindowType.Triangular:
                    return 1 - Math.Abs(2 * x - 1);
                case WindowType.Gaussian:
                    // Standard deviation 0.4 of the half width.
                    double t = (2 * x - 1) / 0.4;
                    return Math.Exp(-0.5 * t * t);
                default:
                    return 1;
            }
        }

        /// <summary>
        /// The rising (first) or falling (second) half of a cosine window 2n samples long, for
        /// fading in or out over n samples.
        /// </summary>
        public static double HalfWindow(HalfWindowType type, int i, int n)
        {
            if (type == HalfWindowType.FirstHalfCosine)
                return Window(WindowType.Cosine, i, 2 * n);
            return Window(WindowType.Cosine, n + i, 2 * n);
        }
    }
}
