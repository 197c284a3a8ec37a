using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using DColor = System.Drawing.Color;

namespace SolvoZo.GUILibrary.Graphs {

    /// <summary>
    /// Name value/ value series
    /// </summary>
    public class NameValueSeriesItem : INotifyPropertyChanged {

        // Series name
        public string Name { get; set; }

        // Data for the chart is a collection of name/value points
        public ObservableCollection<NameValueDataPoint> DataPoints { get; set; }

        /// <summary>
        /// Constructor
        /// </summary>
        public NameValueSeriesItem() {
            // The collection expression creates an empty ObservableCollection, so points can be
            // added without creating one.
            DataPoints = [];
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }

    /// <summary>
    /// Name, value, color series
    /// </summary>
    public class NameValueColorSeriesItem {

        // Series name
        public string Name { get; set; }

        // Data for the chart is a collection of name/value points
        public ObservableCollection<NameValueColorDataPoint> DataPoints { get; set; }

        /// <summary>
        /// Constructor
        /// </summary>
        public NameValueColorSeriesItem() {
            DataPoints = [];
        }
    }

    /// <summary>
    /// Name value datapoints class
    /// </summary>
    public class NameValueDataPoint : INotifyPropertyChanged {
        public string Name { get; set; }
        public double Value { get; set; }

        /// <summary>
        /// Constructor
        /// </summary>
        public NameValueDataPoint() { }
        public NameValueDataPoint(string name, double value) { Name = name; Value = value; }

        public event PropertyChangedEventHandler PropertyChanged;
    }

    /// <summary>
    /// Name, value, color datapoint
    /// </summary>
    public class NameValueColorDataPoint : NameValueDataPoint {
        public Color Color { get; set; }

        /// <summary>
        /// Constructor
        /// </summary>
        public NameValueColorDataPoint() { }
        public NameValueColorDataPoint(string name, double value, Color color) : base(name, value) { Color = color; }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="name"></param>
        /// <param name="value"></param>
        /// <param name="color"></param>
        public NameValueColorDataPoint(string name, double value, DColor color) : base(name, value) {
            // Copies the System.Drawing colour channel by channel, keeping alpha, e.g. A=128 R=255
            // G=0 B=0 gives half-transparent red.
            Color = Color.FromArgb(color.A, color.R, color.G, color.B);
        }
    }

    /// <summary>
    /// Name, value, type
    /// </summary>
    public class NameValueTypeSeriesItem {

        // Series name
        public string Name { get; set; }

        /// <summary>
        /// There is no parameterless constructor, so every instance gets this at construction.
        /// Nothing here checks which Type is given.
        /// </summary>
        public Type SeriesType { get; set; }

        /// <summary>
        /// This property has no default and stays null until assigned.
        /// </summary>
        public SolidColorBrush Stroke { get; set; }

        // Data for the chart is a collection of name/value points
        public ObservableCollection<NameValueBarDataPoint> DataPoints { get; set; }

        /// <summary>
        /// Constructor
        /// </summary>
        public NameValueTypeSeriesItem(Type seriesType) {
            DataPoints = [];
            SeriesType = seriesType;
        }
    }

    /// <summary>
    /// Name value bar datapoints class
    /// </summary>
    public class NameValueBarDataPoint : NameValueDataPoint {

        // Bar fill
        public Brush Fill { get; set; }

        // Bar stroke
        public Brush Stroke { get; set; }

        // Bar stroke thickness
        public Thickness Thickness { get; set; }

        /// <summary>
        /// Constructor
        /// </summary>
        public NameValueBarDataPoint() {
            // By default a bar shows only its royal blue fill, with a transparent stroke of zero
            // thickness.
            Fill = new SolidColorBrush(Colors.RoyalBlue);
            Stroke = new SolidColorBrush(Colors.Transparent);
            Thickness = new Thickness(0);
        }
        /// <summary>
        /// The given brushes are stored as they are, so several points can share one brush
        /// instance.
        /// </summary>
        public NameValueBarDataPoint(string name, double value, Brush fill, Brush stroke, int thickness) : base(name, value) { 
            Fill = fill; 
            Stroke = stroke; 
            // Thickness(int) applies the same value to all four sides.
            Thickness = new Thickness(thickness); 
        }
        public NameValueBarDataPoint(string name, double value, Color fill, Color stroke, int thickness) : base(name, value) {
            Fill = new SolidColorBrush(fill);
            Stroke = new SolidColorBrush(stroke);
            Thickness = new Thickness(thickness);
        }
        public NameValueBarDataPoint(string name, double value, DColor fill, DColor stroke, int thickness) : base(name, value) {
            // Alpha is carried over for both colours, so a transparent System.Drawing colour stays
            // transparent.
            Fill = new SolidColorBrush(Color.FromArgb(fill.A, fill.R, fill.G, fill.B));
            Stroke = new SolidColorBrush(Color.FromArgb(stroke.A, stroke.R, stroke.G, stroke.B));
            Thickness = new Thickness(thickness);
        }
    }
}
