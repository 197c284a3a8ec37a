/*
 * Maps an exchange rate to its level step bigQ (3 to 6, with 3 for unknown values) and to
 * bigQ/log10(2) for time corrections.
 */
using System;

namespace SolvoZo.Betta.Data.Calculation;

public static class ExchangeRateExtensions {
    public static int ToBigQ(this ExchangeRate exchangeRate) {
        return exchangeRate switch {
            ExchangeRate.Q3 => 3,
            ExchangeRate.Q4 => 4,
            ExchangeRate.Q5 => 5,
            ExchangeRate.Q6 => 6,
            _ => 3
        };
    }

    public static double ToLittleQ(this ExchangeRate exchangeRate) {
        if (exchangeRate == ExchangeRate.Q3) {
            // Q3 uses exactly 10 instead of 3/log10(2) ≈ 9.97.
            return 10d;
        } else {
            return exchangeRate.ToBigQ() / Math.Log10(2);
        }
    }
}
