using Gibraltar.Agent;

namespace SolvoZo.SMS
{
    /// <summary>
    /// A private class containing state information.
    /// </summary>
    internal class State
    {
        /// <summary>
        /// Starts at zero. No range or overflow check is applied here.
        /// </summary>
        public int Counter { get; set; }

    }
}
