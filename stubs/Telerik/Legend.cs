// Stand-in for Telerik UI for WPF (see README.md): a legend listing a marker and a title per item.
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Shapes;
using Telerik.Windows.Controls.Legend;

namespace Telerik.Windows.Controls
{
    /// <summary>Shows each LegendItem of Items as a marker square followed by its title.</summary>
    public partial class RadLegend : ItemsControl
    {
        public static readonly DependencyProperty ItemsProperty = DependencyProperty.Register(
            nameof(Items), typeof(LegendItemCollection), typeof(RadLegend),
            new PropertyMetadata(null, (d, e) => ((RadLegend)d).ItemsSource = (LegendItemCollection)e.NewValue));

        public RadLegend()
        {
            // Each marker in this stub is a 12 by 12 rectangle. Telerik's LegendItem also has a
            // MarkerGeometry that sets the marker's shape, and this stub has no such property.
            FrameworkElementFactory marker = new FrameworkElementFactory(typeof(Rectangle));
            marker.SetValue(WidthProperty, 12.0);
            marker.SetValue(HeightProperty, 12.0);
            marker.SetValue(MarginProperty, new Thickness(0, 0, 4, 0));
            marker.SetBinding(Shape.FillProperty, new Binding(nameof(LegendItem.MarkerFill)));
            marker.SetBinding(Shape.StrokeProperty, new Binding(nameof(LegendItem.MarkerStroke)));
            FrameworkElementFactory title = new FrameworkElementFactory(typeof(TextBlock));
            title.SetBinding(TextBlock.TextProperty, new Binding(nameof(LegendItem.Title)));
            FrameworkElementFactory row = new FrameworkElementFactory(typeof(StackPanel));
            row.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
            row.SetValue(MarginProperty, new Thickness(4, 2, 4, 2));
            row.AppendChild(marker);
            row.AppendChild(title);
            ItemTemplate = new DataTemplate { VisualTree = row };
        }

        /// <summary>A dependency property, so that XAML can bind it to a chart's LegendItems.</summary>
        public new LegendItemCollection Items
        {
            get => (LegendItemCollection)GetValue(ItemsProperty);
            set => SetValue(ItemsProperty, value);
        }
    }
}

namespace Telerik.Windows.Controls.Legend
{
    public partial class LegendItem
    {
        public string Title { get; set; }

        public Brush MarkerFill { get; set; }

        public Brush MarkerStroke { get; set; }
    }

    public class LegendItemCollection : ObservableCollection<LegendItem>
    {
    }
}
