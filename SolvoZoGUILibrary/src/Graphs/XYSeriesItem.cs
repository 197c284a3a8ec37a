using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Media;
using DColor = System.Drawing.Color;

namespace SolvoZo.GUILibrary.Graphs {

    /// <summary>
    /// X, Y series
    /// </summary>
    public class XYSeriesItem : INotifyPropertyChanged {

        // Series name
        public string Name { get; set; }

        // Data for the chart is a collection of x/y points
        public ObservableCollection<XYDataPoint> DataPoints { get; set; }

        // Chart series type
        public Type SeriesType { get; set; }

        /// <summary>
        /// Constructor
        /// </summary>
        public XYSeriesItem() {
            // The series starts with an empty collection, so points can be added straight away.
            DataPoints = new ObservableCollection<XYDataPoint>();
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }

    /// <summary>
    /// X, Y, color series
    /// </summary>
    public class XYColorSeriesItem {

        // Series name
        public string Name { get; set; }

        // Data for the chart is a collection of x/y points
        public ObservableCollection<XYColorDataPoint> DataPoints { get; set; }

        /// <summary>
        /// Constructor
        /// </summary>
        public XYColorSeriesItem() {
            DataPoints = new ObservableCollection<XYColorDataPoint>();
        }
    }

    /// <summary>
    /// XY data points
    /// </summary>
    public class XYDataPoint : INotifyPropertyChanged {
        public double X { get; set; }
        /// <summary>
        /// Y is nullable so a point can have an X with no value.
        /// </summary>
        public double? Y { get; set; }

        /// <summary>
        /// Constructor
        /// </summary>
        public XYDataPoint() {
        }
        public XYDataPoint(double x, double? y) {
            X = x;
            Y = y;
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
    
    /// <summary>
    /// XY data point with color
    /// </summary>
    public class XYColorDataPoint : XYDataPoint {
        public Color Color { get; set; }

        /// <summary>
        /// Constructor
        /// </summary>
        public XYColorDataPoint() {
        }

        /// <summary>
        /// Setting the properties directly gives the same result as chaining to the base
        /// constructor.
        /// </summary>
        public XYColorDataPoint(double x, double? y, Color color) {
            X = x;
            Y = y;
            Color = color;
        }
        /// <summary>
        /// This overload takes a non-nullable y, so a point without a value needs the WPF Color
        /// overload. The colour is converted channel by channel, keeping alpha.
        /// </summary>
        public XYColorDataPoint(double x, double y, DColor color) {
            X = x;
            Y = y;
            Color = Color.FromArgb(color.A, color.R, color.G, color.B);
        }
    }
}
