using System;

namespace SolvoZo.Betta.Data.Calculation
{
    //These need to be serialised in config file. Using enum rather than bool to make
    //simple to extend with more time weightings in the future.
    [Serializable()]
    public enum TimeWeighting
    {
        /// <summary>
        /// Members have no explicit values, so the config file depends on this order; add new
        /// weightings only at the end.
        /// </summary>
        None,
        Fast,
        Slow
    }

    [Serializable()]
    public enum FrequencyWeighting
    {
        A,
        C,
        Z
    }

    [Serializable()]
    public enum ExchangeRate
    {
        /// <summary>
        /// Values here are ordinal indices, not the numbers 3 to 6, unlike GFData.ExchangeRate.
        /// </summary>
        Q3,
        Q4,
        Q5,
        Q6
    }
}
