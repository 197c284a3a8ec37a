/*
 * Describes one extra named command, an executable with arguments, stored in a software's XML
 * record.
 */
using System;

namespace SolvoZo.SMS.Data
{
    [Serializable()]
    public class ExtraAction
    {
        public string Name { get; set; }
        public string Executable { get; set; }
        public string Arguments { get; set; }
    }
}
