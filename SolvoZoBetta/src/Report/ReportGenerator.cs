/*
 * Loads a Telerik report definition from an XML file and collects the type names its object data
 * sources are bound to. It can also point those sources and nested sub-reports at a given report
 * id. The constructor loads the template once and caches the distinct source names, logging a
 * warning when there are none. SetDataSourceReportId writes a "reportId" parameter onto every
 * ObjectDataSource, then walks the item tree to rewrite sub-report sources. Data sources are read
 * by reflection from a non-public DataSources property. The listed reflection and cast exceptions
 * are swallowed, keeping whatever was done before the failure.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Threading.Tasks;


using SolvoZo.Goldfish.Languages;
using SolvoZo.SMS.Error;

using Telerik.Reporting;
using Telerik.Reporting.Drawing;
using Telerik.Reporting.XmlSerialization;
using System.Xml;
using System.Linq;
using System.Reflection;
using System.Collections;

namespace SolvoZo.Betta.Report
{
	public class ReportGenerator
    {
        #region Constants

        /// <summary>
        /// This is the executable's folder plus "reports" and a trailing separator, e.g. "/app/"
        /// becomes "/app/reports/".
        /// </summary>
        public static readonly string REPORTS_DIR = Path.GetDirectoryName(Environment.ProcessPath) + Path.DirectorySeparatorChar + "reports" + Path.DirectorySeparatorChar;	

		#endregion
		#region Fields

		private Telerik.Reporting.Report report;
		/// <summary>
		/// Only stored here; protected so derived generators can use it.
		/// </summary>
		protected Core core;
		private IList<string> sources;

		#endregion
		#region Properties
		/// <summary>
		/// Состояние отчета: сформирован он или нет.
		/// </summary>
		public bool HasData { get; set; }

        /// <summary>
        /// Ид отчета для которого будет сформирован отчет
        /// </summary>
        public int ReportId { get; set; }
        /// <summary>
        /// Параметры отчета
        /// </summary>
        public ReportParameterCollection Parameters
		{
			// Returns the loaded report's own parameter collection, so edits change that report
			// directly.
			get { return report.ReportParameters; }
		}

		public IList<string> Sources => sources;

        #endregion
        /// <summary>
        /// Конструктор отчета
        /// </summary>
        /// <param name="reportName">имя файла шаблонна</param>
        /// <param name="core"></param>
        public ReportGenerator(string reportName, Core core)
		{
			this.core = core;
			HasData = false;

			// The report must be loaded before its sources can be read. Errors from opening or
			// deserializing the file propagate out of the constructor.
			report = LoadReportFromFile(reportName);

			sources = GetDataSources(report);
			if (sources.Count == 0)
			{
				Logger.Warning("Report.Warning", "Report has no valid data sources", reportName);
			}
		}

		/// <summary>
		/// Генератор отчетов.
		/// </summary>
		/// <returns>Готовый к выводу отчет.</returns>
		public virtual Task<Telerik.Reporting.Report> Generate()
		{
			// The base version returns the loaded template unchanged as an already completed task
			// and leaves HasData as it is.
			return Task.FromResult<Telerik.Reporting.Report>(report);
		}

		/// <summary>
		/// Whitespace nodes are skipped while reading. The result is null when the deserialized
		/// object is not a Report.
		/// </summary>
		public static Telerik.Reporting.Report LoadReportFromFile(string reportName)
		{
			Telerik.Reporting.Report report = null;

			XmlReaderSettings settings = new XmlReaderSettings();
			settings.IgnoreWhitespace = true;

			using (XmlReader xmlReader = XmlReader.Create(reportName, settings))
			{
				ReportXmlSerializer report_xml = new ReportXmlSerializer();
				report = report_xml.Deserialize(xmlReader) as Telerik.Reporting.Report;
			}

			return report;
		}

		/// <summary>
		/// The temporary report is disposed once its names are read; only the list survives.
		/// </summary>
		public static IList<string> GetDataSources(string reportName)
		{
			using (Telerik.Reporting.Report report = LoadReportFromFile(reportName))
			{
				return GetDataSources(report);
			}
		}

        public static IList<string> GetDataSources(Telerik.Reporting.Report report)
        {
            List<string> sources = new List<string>();

            try{
	            // Only ObjectDataSources whose DataSource is a Type contribute a name. Sources
	            // given as instances or of other kinds are skipped.
	            foreach (var source in ((IList)typeof(Telerik.Reporting.Report).GetProperty("DataSources", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(report, null)))
	            {
	                if (source is ObjectDataSource objSource)
	                {
	                    if (objSource.DataSource is Type type)
	                    {
	                        sources.Add(type.Name);
	                    }
	                }
	            }
	        }
	        catch (ArgumentException) { }
            catch (InvalidCastException) { }
            catch (MethodAccessException) { }
            catch (TargetInvocationException) { }

            // Distinct keeps the first occurrence's order, so two sources bound to one type yield
            // a single name.
            sources = sources.Distinct().ToList();

            return sources;
        }
        /// <summary>
        /// Установка ReportId для источника данных. Чтобы данные отображались корректно, необходимо установить
        /// ReportId, для которого необходимо показать данные.
        /// </summary>
        public static void SetDataSourceReportId(Telerik.Reporting.Report report, int reportId)
        {
        	try{
	            foreach (var source in ((IList)typeof(Telerik.Reporting.Report).GetProperty("DataSources", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(report, null)))
	            {
	                if (source is ObjectDataSource objSource)
	                {
	                    // An existing reportId parameter is overwritten in place. Otherwise a new
	                    // one is added with type Int32.
	                    if (objSource.Parameters.Contains("reportId"))
	                    {
	                        objSource.Parameters["reportId"].Value = reportId;
	                    }
	                    else
	                    {
	                        objSource.Parameters.Add("reportId", reportId.GetType(), reportId);
	                    }
	                }
	            }
	        }
	        catch (ArgumentException) { }
	        catch (InvalidCastException) { }
	        catch (MethodAccessException) { }
	        catch (TargetInvocationException) { }

			// Sub-reports are rewritten even if the data-source loop stopped on a caught
			// exception.
			EditSubReportBinding(report, reportId);
        }

        /// <summary>
        /// Recursive walk over the item tree. SubReport items are rewritten, while Report,
        /// ReportSection, List and Panel items descend into their Items; any other item is ignored.
        /// </summary>
        private static void EditSubReportBinding(ReportItemBase item, int reportId)
        {
            if (item is SubReport)
            {
                if (item.Bindings.Count > 0)
                {
                    foreach (Binding bind in item.Bindings)
                    {
                        if (bind.Path == "ReportSource" && 
                            bind.Expression.Contains("SolvoZo.Betta.Report.Helper.FindSubReport"))
                        {
                            // The sub-report name is the text between the first ("  and the next
                            // quote; e.g. FindSubReport("Foo", 7) yields Foo, and the call is
                            // rewritten with the new id.
                            int start = bind.Expression.IndexOf("(\"", StringComparison.Ordinal);
                            int end = bind.Expression.IndexOf("\"", start + 2, StringComparison.Ordinal);
                            // The opening ("  must not sit at index 0, and a closing quote must
                            // exist. Otherwise the binding is left unchanged.
                            if (start > 0 && end > start)
                            {
                                string name = bind.Expression.Substring(start + 2, end - start - 2);
                                bind.Expression = "= SolvoZo.Betta.Report.Helper.FindSubReport(\"" + name + "\", "
                                    + reportId + ")";
                            }
                        }
                    }
                }
                else
                {
                    // Without bindings, the string form of ReportSource decides.
                    // "LargeMarkersSubReport" is tested first because it also contains
                    // "MarkersSubReport"; swapping the checks would route large markers to the
                    // small sub-report.
                    if (((SubReport)item).ReportSource.ToString().Contains("LargeMarkersSubReport"))
                    {
                        var source = Helper.FindSubReport("LargeMarkersSubReport", reportId);
                        // The new sub-report takes Name and Colour from the current row, with
                        // Colour converted to text by CStr.
                        source.Parameters.Add(new Parameter("Name", "= Fields.Name"));
                        source.Parameters.Add(new Parameter("Colour", "= CStr(Fields.Colour)"));
                        
                        ((SubReport)item).ReportSource = source;
                    }
                    else
                    {
                        if (((SubReport)item).ReportSource.ToString().Contains("MarkersSubReport"))
                        {
                            var source = Helper.FindSubReport("MarkersSubReport", reportId);
                            source.Parameters.Add(new Parameter("Name", "= Fields.Name"));
                            source.Parameters.Add(new Parameter("Colour", "= CStr(Fields.Colour)"));
                            
                            ((SubReport)item).ReportSource = source;

                        }
                    }
                }
            }
            else
            {
                if (item is Telerik.Reporting.Report || item is ReportSection || item is List || item is Telerik.Reporting.Panel)
                {
                    foreach (ReportItemBase b_it in item.Items)
                    {
                        EditSubReportBinding(b_it, reportId);
                    }
                }
            }
        }
    }
}
