// Stand-in for Telerik Reporting (see README.md): a graph item with its legend, plot area and
// coordinate systems, each with the styles their text is drawn in.
using System.Collections.ObjectModel;
using Telerik.Reporting.Drawing;

namespace Telerik.Reporting
{
    public partial class Graph : ReportItemBase
    {
        public GraphLegend Legend { get; set; } = new GraphLegend();

        public Style NoDataStyle { get; set; } = new Style();

        public Style PlotAreaStyle { get; set; } = new Style();

        public Collection<GraphCoordinateSystem> CoordinateSystems { get; } = new Collection<GraphCoordinateSystem>();
    }

    public partial class GraphLegend
    {
        public Style Style { get; set; } = new Style();

        public Style TitleStyle { get; set; } = new Style();
    }

    public abstract partial class GraphCoordinateSystem
    {
        public Style Style { get; set; } = new Style();
    }

    /// <summary>A coordinate system with a horizontal and a vertical axis.</summary>
    public partial class CartesianCoordinateSystem : GraphCoordinateSystem
    {
        public GraphAxis XAxis { get; set; } = new GraphAxis();

        public GraphAxis YAxis { get; set; } = new GraphAxis();
    }

    public partial class GraphAxis
    {
        public Style Style { get; set; } = new Style();

        public Style TitleStyle { get; set; } = new Style();
    }
}

namespace Telerik.Reporting.Drawing
{
    public partial class Style
    {
        public Font Font { get; set; } = new Font();
    }

    public partial class Font
    {
        public string Name { get; set; }
    }
}
