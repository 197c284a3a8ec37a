/*
 * Holds one named extra action, which is an executable plus its command-line arguments.
 */
using System;

namespace SolvoZo.SMS.Data {
    [Serializable]
    public class ExtraAction {
        public string Name { get; set; }
        public string Executable { get; set; }
        public string Arguments { get; set; }
    }
}
