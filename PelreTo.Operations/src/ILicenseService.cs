/*
 * Declares reading license info, validation, asynchronous reactivation and updating by a license
 * key.
 */
using PelreTo.Models;

namespace PelreTo.Operations;

public interface ILicenseService
{
    LicenseInfoResult GetLicenseInfo();
    LicenseValidationResult Validate();
    Task<LicenseValidationResult> ReactivateAsync();
    Task<LicenseUpdateResponse> UpdateAsync(string licenseKey);
}
