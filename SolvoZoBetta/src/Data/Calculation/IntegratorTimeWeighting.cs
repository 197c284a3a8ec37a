using System;
using System.Xml.Serialization;

namespace SolvoZo.Betta.Data.Calculation
{
    /// <summary>
    /// Tidsvägning för integratorn.
    /// </summary>
    [Serializable]
    public enum IntegratorTimeWeighting : ushort { None = 0, Fast = 1, Slow = 2 }
}
