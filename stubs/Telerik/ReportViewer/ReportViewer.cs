// Stand-in for the Telerik Reporting WPF viewer (see README.md). Rendering a report's pages is the
// reporting engine's work, which the stand-in does not rebuild: the viewer lists the report's name
// and its items, one a line and indented by depth, scaled by ZoomPercent.
using System;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Telerik.Reporting;
using Telerik.ReportViewer.Common;

namespace Telerik.ReportViewer.Wpf
{
    public enum ViewMode
    {
        Interactive,
        PrintPreview
    }

    public enum ZoomMode
    {
        FullPage,
        PageWidth,
        Percent
    }

    public class ReportViewer : ContentControl
    {
        private readonly TextBlock listing = new TextBlock { Margin = new Thickness(12), FontFamily = new FontFamily("Consolas, Courier New, monospace") };
        private readonly ScaleTransform scale = new ScaleTransform();
        private int zoomPercent = 100;

        public ReportViewer()
        {
            listing.LayoutTransform = scale;
            Content = new ScrollViewer { Content = listing, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto };
        }

        public ReportSource ReportSource { get; set; }

        public ViewMode ViewMode { get; set; }

        public ZoomMode ZoomMode { get; set; }

        public int ZoomPercent
        {
            get => zoomPercent;
            set
            {
                zoomPercent = value;
                scale.ScaleX = scale.ScaleY = value / 100.0;
            }
        }

        /// <summary>Raised when an export has been written; the stand-in renders no document, so it exports none.</summary>
        public event EventHandler<ExportEndEventArgs> ExportEnd;

        /// <summary>Shows the report that ReportSource gives.</summary>
        public void RefreshReport()
        {
            StringBuilder text = new StringBuilder();
            if (ReportSource is InstanceReportSource instance && instance.ReportDocument is ReportItemBase report)
                Describe(report, 0, text);
            else
                text.Append(ReportSource);
            listing.Text = text.ToString();
        }

        private static void Describe(ReportItemBase item, int depth, StringBuilder text)
        {
            text.Append(' ', depth * 2).Append(item.GetType().Name).Append(' ').AppendLine(item.Name);
            foreach (ReportItemBase child in item.Items)
                Describe(child, depth + 1, text);
        }
    }
}

namespace Telerik.ReportViewer.Common
{
    public class ExportEndEventArgs : EventArgs
    {
        /// <summary>The name the exported file is given; a handler may change it.</summary>
        public string DocumentName { get; set; }
    }
}
