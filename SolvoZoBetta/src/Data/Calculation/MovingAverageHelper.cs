namespace SolvoZo.Betta.Data.Calculation
{
    /// <summary>
    /// Moving-average Leq time histories (LeqT1, LeqT2) carry their averaging settings as a
    /// parameter text, as the time history's description gives it.
    /// </summary>
    public static class MovingAverageHelper
    {
        /// <summary>
        /// The type name followed by its averaging settings, e.g. "LeqT1 T=60s".
        /// </summary>
        public static string GetTypeName_Display(string type, string parameters)
        {
            if (string.IsNullOrEmpty(parameters))
                return type;
            return type + " " + parameters;
        }

        /// <summary>
        /// Whether two moving averages were taken with the same settings.
        /// </summary>
        public static bool CompareMovingAverageLeqParam(string parameters1, string parameters2)
        {
            return string.Equals(parameters1?.Trim(), parameters2?.Trim(), System.StringComparison.OrdinalIgnoreCase);
        }
    }
}
