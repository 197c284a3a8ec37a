// Stand-in for Telerik Reporting (see README.md): what a report viewer shows, and a report's page
// settings.
namespace Telerik.Reporting
{
    /// <summary>A report document a viewer can show.</summary>
    public interface IReportDocument
    {
        string Name { get; }
    }

    public partial class Report : IReportDocument
    {
        public PageSettings PageSettings { get; set; } = new PageSettings();
    }

    public partial class PageSettings
    {
        public bool Landscape { get; set; }
    }
}
