/*
 * Outcome of a license update, with optional validation result or error.
 */
using PelreTo.Models;

namespace PelreTo.Operations;
public record LicenseUpdateResponse(bool Success, LicenseValidationResult? ValidationResult = null, string? Error = null);
