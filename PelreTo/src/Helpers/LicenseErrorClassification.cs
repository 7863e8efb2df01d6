using PelreTo.Enums.UI;
using PelreTo.LicenseServerLayer.Models.Responses;

namespace PelreTo.Helpers
{
    /// <summary>
    /// Error kind of a licence server error, with the server's reassignment details when it sent them.
    /// </summary>
    public record LicenseErrorClassification(LicenseErrorType ErrorType, ErrorResponse.ReassignmentInfo? Reassignment);
}
