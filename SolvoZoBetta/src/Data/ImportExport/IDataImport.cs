using System;
using System.Collections;
using System.Threading.Tasks;

namespace SolvoZo.Betta.Data.ImportExport
{
    public interface IDataImport
    {
        /// <summary>
        /// Upper limit on the arguments the command line version passes to an importer.
        /// </summary>
        int CmdLineImportMaxArguments { get; }
        int Progress { get; }
        bool Complete { get; }
        string Status { get; }
        string Name { get; }
        string FileExtension { get; }
        string[] ImportProperties { get; }

        /// <summary>
        /// Properties must be set before DoImport; Progress and Complete track the running task.
        /// </summary>
        void SetupImport(IDictionary properties);

        // Used by gui import plugin 'window' - do not invoke from command line version
        Task DoImport();
    }
}
