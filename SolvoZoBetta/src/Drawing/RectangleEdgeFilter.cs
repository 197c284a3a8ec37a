/*
 * Corner-selection bit flags combined with bitwise OR; All sets all four bits.
 */
using System.Windows.Controls;

namespace SolvoZo.Betta.Drawing
{
    public enum RectangleEdgeFilter
    {
        None = 0,
        TopLeft = 0x01,
        TopRight = 0x02,
        BottomLeft = 0x04,
        BottomRight = 0x08,
        All = TopLeft | TopRight | BottomLeft | BottomRight
    }
}
