/*
 * Four noise-system choices, numbered implicitly from zero in declaration order.
 */
namespace SolvoZo.Betta
{
    public enum NoiseSystem
    {
        NoiseHub,
        NoiseTools,
        CommsAPI,
        CustomCalculation
    }
}
