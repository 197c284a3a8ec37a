using System;
using System.CodeDom.Compiler;
using System.Xml.Serialization;

namespace SolvoZo.Betta.Data
{
    [Serializable()]
    [GeneratedCode("xsd", "2.0.50727.3038")]
    [XmlType(Namespace = "http://www.instrument-update.example/goldfish/update", IncludeInSchema = false)]
    public enum ItemsChoiceType
    {
        command,
        format,
        optimisefs,
        reboot,
        run,
        upload,
        wait
    }
}
