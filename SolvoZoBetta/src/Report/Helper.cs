/*
 * Static helpers for Telerik reports. They look up localised strings through StringManager and
 * load sub-report definitions from ".trdx" files in the reports directory. Each loaded sub-report
 * has its fonts set for the current culture and is wrapped in an InstanceReportSource. The
 * overload that takes a report id sets the data source report id before the fonts are set.
 */
using SolvoZo.Localisation;
using Telerik.Reporting;
using System;
using System.Text;

namespace SolvoZo.Betta.Report
{
    public static class Helper
    {
        public static string Localise(string key)
        {
            return StringManager.GetString(key);
        }

        public static string Localise(string key, params object[] args)
        {
            // The localised string is used as a format pattern, so a string "{0} of {1}" with
            // arguments 2 and 5 gives "2 of 5".
            return string.Format(StringManager.GetString(key), args);
        }

        public static InstanceReportSource FindSubReport(string name)
        {
            // The path is plain concatenation, so REPORTS_DIR must end with a separator: name
            // "Summary" gives REPORTS_DIR + "Summary.trdx".
            Telerik.Reporting.Report rpt = ReportGenerator.LoadReportFromFile(ReportGenerator.REPORTS_DIR + name + ".trdx");
            OverrideFonts(rpt);
            return new InstanceReportSource { ReportDocument = rpt };
        }

        public static InstanceReportSource FindSubReport(string name, int reportId)
        {
            Telerik.Reporting.Report rpt = ReportGenerator.LoadReportFromFile(ReportGenerator.REPORTS_DIR + name + ".trdx");
            ReportGenerator.SetDataSourceReportId(rpt, reportId);
            OverrideFonts(rpt);
            return new InstanceReportSource { ReportDocument = rpt };
        }


        ///fixes font issues in sub reports
        public static void OverrideFonts(Telerik.Reporting.Report report)
        {
            string fontName;

            // Matching is by prefix of the current thread's culture name: "ko-KR" gives Batang,
            // "zh-Hans-CN" gives Microsoft JhengHei, and every other culture gets Tahoma.
            if (System.Threading.Thread.CurrentThread.CurrentCulture.Name.StartsWith("ko"))
            {
                fontName = "Batang";
            }
            else if (System.Threading.Thread.CurrentThread.CurrentCulture.Name.StartsWith("zh-Hans"))
            {
                fontName = "Microsoft JhengHei";
            }
            else
            {
                fontName = "Tahoma";
            }

            // This loop sets only the top-level items of the report; the recursive Find below
            // (second argument true) reaches graphs nested inside sections.
            foreach (ReportItemBase item in report.Items)
            {
                item.Style.Font.Name = fontName;
            }


            foreach (ReportItemBase reportItemBase in report.Items.Find(typeof(Telerik.Reporting.Graph), true))
            {
                Telerik.Reporting.Graph graph = (Telerik.Reporting.Graph)reportItemBase;
                graph.Style.Font.Name = fontName;
                graph.Style.Font.Name = fontName;
                graph.Legend.Style.Font.Name = fontName;
                graph.Legend.TitleStyle.Font.Name = fontName;
                graph.NoDataStyle.Font.Name = fontName;
                graph.PlotAreaStyle.Font.Name = fontName;
                graph.Report.Style.Font.Name = fontName;
                
                foreach (var axis in graph.CoordinateSystems)
                {
                    // The cast requires every coordinate system of a graph to be Cartesian.
                    var axisSystem = (CartesianCoordinateSystem)axis;

                    axisSystem.XAxis.TitleStyle.Font.Name = fontName;
                    axisSystem.YAxis.TitleStyle.Font.Name = fontName;
                    axisSystem.XAxis.Style.Font.Name = fontName;
                    axisSystem.XAxis.Style.Font.Name = fontName;
                    axis.Style.Font.Name = fontName;
                }
            }
        }
    }
}
