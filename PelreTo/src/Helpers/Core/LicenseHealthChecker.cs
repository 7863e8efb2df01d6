/*
 * Calls License.CheckLicense once and copies its license, problem state, validity flag and message
 * into a LicenseHealthResult for the UI.
 */
using PelreTo.DatabaseLayer.Models;
using PelreTo.DatabaseLayer;
using PelreTo.Models;

namespace PelreTo.Helpers.Core
{
    /// <summary>
    /// Läser aktuell licensstatus och returnerar ett UI-anpassat resultat.
    /// </summary>
    public static class LicenseHealthChecker
    {
        public static LicenseHealthResult Check()
        {
            var result = License.CheckLicense();

            return new LicenseHealthResult(
                result.License,
                result.ProblemState,
                result.IsValid,
                result.Message
            );
        }
    }

    /// <summary>
    /// Message defaults to null when a result is built without one.
    /// </summary>
    public record LicenseHealthResult(
        License License,
        LicenseProblemState ProblemState,
        bool IsValid,
        string? Message = null);
}
