/*
 * Enums for licence problems and session kinds; the explicit numbers keep each member's integer
 * value fixed even if members are reordered.
 */
using System.ComponentModel.DataAnnotations;

namespace PelreTo.DatabaseLayer.Models
{
    #region Services License
    public enum LicenseProblemType
    {
        None = 0,
        NoLicense = 1,
        ProblemState = 2,
        ServerKeyMismatch = 3,
        Expired = 4,
        AnalyzerOverflow = 5,
        MinimumVersionRequired = 6
    }

    public enum SessionType
    {
        Order = 1,
        Result = 2
    }
    #endregion Services License
}
