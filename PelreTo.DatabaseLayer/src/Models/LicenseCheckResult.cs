/*
 * Immutable outcome of a license check, optionally carrying problem state and license.
 */
namespace PelreTo.DatabaseLayer.Models;

public record LicenseCheckResult
(
    LicenseProblemType ProblemType,
    bool IsValid,
    string Message,
    LicenseProblemState? ProblemState = null,
    License? License = null
);
