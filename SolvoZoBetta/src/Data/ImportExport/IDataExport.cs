using System;
using System.Collections;

namespace SolvoZo.Betta.Data.ImportExport
{
    public interface IDataExport
    {
        /// <summary>
        /// Upper limit on the arguments the command line version passes to an exporter.
        /// </summary>
        int CmdLineExportMaxArguments { get; }
        int Progress { get; }
        bool Complete { get; }
        string Status { get; }
        string Name { get; }
        string FileExtension { get; }
        string[] ExportProperties { get; }

        /// <summary>
        /// Properties must be set before export begins; DoExport reports completion through the
        /// callback.
        /// </summary>
        void SetupExport(IDictionary properties);

        // Used by gui export plugin 'window' - do not invoke from command line version
        void DoExport(Action callback);
    }
}
