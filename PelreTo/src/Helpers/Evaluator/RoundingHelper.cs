using System.Globalization;

namespace PelreTo.Helpers.Evaluator
{
    /// <summary>
    /// Helper class for decimal rounding with configurable precision and direction
    /// </summary>
    public static class RoundingHelper
    {
        /// <summary>
        /// Rounds a value according to the specified precision and rounding direction
        /// </summary>
        /// <param name="value">The value to round</param>
        /// <param name="precision">Number of decimal places (0-5)</param>
        /// <param name="roundUp">If true, midpoints round away from zero; if false, midpoints round down</param>
        /// <returns>The rounded value</returns>
        public static double RoundWithDirection(double value, int precision, bool roundUp)
        {
            // Out-of-range precision returns the value unchanged instead of throwing.
            if (precision < 0 || precision > 5)
                return value;

            if (roundUp)
            {
                return Math.Round(value, precision, MidpointRounding.AwayFromZero);
            }
            else
            {
                // Round half down
                double multiplier = Math.Pow(10, precision);
                double shifted = value * multiplier;
                // Binary floating point can make the scaled fraction land slightly off 0.5, so
                // values that look like exact midpoints may round either way.
                if (shifted - Math.Floor(shifted) <= 0.5)
                {
                    return Math.Floor(shifted) / multiplier;
                }
                else
                {
                    return Math.Ceiling(shifted) / multiplier;
                }
            }
        }

        /// <summary>
        /// Rounds and formats a value as a string with exact precision
        /// </summary>
        /// <param name="value">The value to round</param>
        /// <param name="precision">Number of decimal places (0-5)</param>
        /// <param name="roundUp">If true, midpoints round away from zero; if false, midpoints round down</param>
        /// <returns>The rounded value as a formatted string</returns>
        public static string RoundAndFormat(double value, int precision, bool roundUp)
        {
            var rounded = RoundWithDirection(value, precision, roundUp);
            // Fixed-point format with invariant culture always writes a dot and exactly precision
            // decimals, e.g. 2.4 at precision 2 gives "2.40".
            return rounded.ToString($"F{precision}", CultureInfo.InvariantCulture);
        }
    }
}
