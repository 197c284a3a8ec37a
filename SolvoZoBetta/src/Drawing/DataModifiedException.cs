using System;

namespace SolvoZo.Betta.Drawing
{
    /// <summary>
    /// Exception thrown when the underlying data to a chart is modified while drawing or processing
    /// </summary>
    [global::System.Serializable]
    public class DataModifiedException : Exception
    {
        /// <summary>
        /// Constructs a new data modified exception
        /// </summary>
        public DataModifiedException() : base() { }
    }
}
