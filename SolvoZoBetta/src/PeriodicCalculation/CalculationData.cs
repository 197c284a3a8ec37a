/*
 * Enums that select the calculation, weightings, marker usage and period type for periodic
 * calculations.
 */
namespace SolvoZo.Betta.PeriodicCalculation;

public enum CalculationType
{
    Leq,
    Max,
    Min,
    Ln,
    TaktMax,
    LE
}

public enum FrequencyWeighting
{
    A,
    C
}

public enum MarkerUsage
{
    Default,
    Auto,
    Custom
}

public enum PeriodType
{
    Single,
    Fixed,
    Repeat
}

public enum TimeWeighting
{
    Fast,
    Slow
}
