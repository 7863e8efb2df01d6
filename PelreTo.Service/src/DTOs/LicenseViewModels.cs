using PelreTo.Models;

namespace PelreTo.DTOs
{
    /// <summary>Represents a license update request.</summary>
    public record LicenseUpdateRequest
    {
        public string LicenseKey { get; init; } = "";
    }

    /// <summary>Represents a license update result.</summary>
    public record LicenseUpdateResult
    {
        public bool Success { get; init; }
        /// <summary>
        /// May be null, so check it before reading the validation outcome.
        /// </summary>
        public LicenseValidationResult? ValidationResult { get; init; }
        public string? Error { get; init; }
    }

    /// <summary>Represents a contact support request.</summary>
    public record ContactSupportRequest
    {
        /// <summary>
        /// Only ProblemType defaults to empty; the other fields may stay null when left out.
        /// </summary>
        public string ProblemType { get; init; } = "";
        public string? ContactEmail { get; init; }
        public string? Message { get; init; }
        public string? LicenseKey { get; init; }
    }
}
