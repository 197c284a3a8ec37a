/*
 * Shows a Telerik report document in print preview with localized toolbar strings. The constructor
 * puts the strings into Resources and wraps the document in an InstanceReportSource. It sizes the
 * window to the work-area height and to 800 wide, or 1000 for landscape, centered on the primary
 * screen. Rendering starts only when the window loads. Ctrl plus the mouse wheel zooms in steps of
 * 10 between 20 and 600 percent, and exported document names have their colons replaced.
 */
using SolvoZo.GUILibrary;
using SolvoZo.Squid.Languages;
using System.Windows;
using System.Windows.Input;
using Telerik.Reporting;
using Telerik.ReportViewer.Wpf;

namespace SolvoZo.Betta.GUI.Report
{
    /// <summary>
    /// Interaction logic for ViewTelerikReport.xaml
    /// </summary>
    public partial class ViewTelerikReport : BasicWindow
    {
        IReportDocument report;

        public ViewTelerikReport(string reportName, IReportDocument report)
        {
            InitializeComponent();
            this.report = report;
            Title = Squid.Languages.Language.Report + " - " + reportName;

            Resources.Add("PrintLabel", Squid.Languages.Language.Print);
            Resources.Add("PrintToolTip", Squid.Languages.Language.Print);
            Resources.Add("SaveLabel", Squid.Languages.Language.Save);
            Resources.Add("ExportToolTip", Squid.Languages.Language.Save);
            Resources.Add("CancelButtonText", Squid.Languages.Language.Cancel);
            Resources.Add("FirstPageToolTip", Squid.Languages.Language.FirstPage);
            Resources.Add("PreviousPageToolTip", Squid.Languages.Language.PreviousPage);
            Resources.Add("CurrentPageToolTip", Squid.Languages.Language.CurrentPage);
            Resources.Add("LabelOf", Squid.Languages.Language.Of);
            Resources.Add("TotalPagesToolTip", Squid.Languages.Language.TotalPages);
            Resources.Add("NextPageToolTip", Squid.Languages.Language.NextPage);
            Resources.Add("LastPageToolTip", Squid.Languages.Language.LastPage);
            Resources.Add("PageSetupToolTip", Squid.Languages.Language.PageSetup);
            Resources.Add("ZoomToolTip", Squid.Languages.Language.Zoom);



            reportViewer1.ViewMode = ViewMode.PrintPreview;
            reportViewer1.ZoomMode = ZoomMode.Percent;
            reportViewer1.ZoomPercent = 50;
            reportViewer1.ReportSource = new InstanceReportSource()
            {
                ReportDocument = report,
            };

            Width = 800;
            // Only Telerik.Reporting.Report instances are checked; other IReportDocument kinds, or
            // null PageSettings, keep the width at 800.
            if (report is Telerik.Reporting.Report report1)
            {
                if (report1.PageSettings != null)
                {
                    if (report1.PageSettings.Landscape)
                    {
                        Width = 1000;
                    }
                }
            }
            Top = 0;
            Height = SystemParameters.WorkArea.Height;
            // Example: with a screen width of 1920 and a width of 1000, Left = 960 - 500 = 460; on
            // a narrower screen the window starts at 0.
            if (SystemParameters.PrimaryScreenWidth > Width)
            {
                Left = (SystemParameters.PrimaryScreenWidth / 2) - (Width / 2);
            }
            else
            {
                Left = 0;
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Rendering is deferred until the window has loaded.
            reportViewer1.RefreshReport();
        }

        private void OnMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Only the left Ctrl key is checked; with right Ctrl the wheel is not handled here.
            if (Keyboard.IsKeyDown(Key.LeftCtrl))
            {
                if (e.Delta > 0)
                {
                    // Example: 595 + 10 = 605 is clamped to 600; going the other way, 25 - 10 = 15
                    // is clamped to 20.
                    reportViewer1.ZoomPercent += 10;
                    if (reportViewer1.ZoomPercent > 600)
                    {
                        reportViewer1.ZoomPercent = 600;
                    }
                }
                if (e.Delta < 0)
                {
                    reportViewer1.ZoomPercent -= 10;
                    if (reportViewer1.ZoomPercent < 20)
                    {
                        reportViewer1.ZoomPercent = 20;
                    }
                }
                // The event is marked handled only in zoom mode, so a plain wheel movement still
                // reaches the viewer.
                e.Handled = true;
            }
        }

        private void reportViewer1_ExportEnd(object sender, Telerik.ReportViewer.Common.ExportEndEventArgs args)
        {
            // Colons cannot appear in Windows file names, so a name such as 10:30 becomes 10_30.
            args.DocumentName = args.DocumentName.Replace(":", "_");
        }
    }
}
