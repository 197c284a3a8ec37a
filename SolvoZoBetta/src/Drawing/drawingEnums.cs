using System;

namespace SolvoZo.Betta.Drawing
{
    // Graphing Enums
    [Flags]
    public enum GraphApproximationType
    {
        None = 0,
        Leq = 1,    // Set if LEQ is to be drawn
        Max = 2,    // Set if LASmax is to be drawn
        /// <summary>
        /// Both equals Leq | Max, so testing either single bit also matches Both.
        /// </summary>
        Both = 3    // Set if both LEQ and LASmax are to be drawn
    }

    public enum GraphLineStyle
    {
        SolidLine,
        DashLine,
        Stepped,
        Dots
    }

    public enum GraphRecalculationType
    {
        None,
        Leq,
        MinMax
    }
}
