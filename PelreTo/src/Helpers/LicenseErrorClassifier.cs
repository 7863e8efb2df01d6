/*
 * Maps a license server ErrorResponse to a LicenseErrorType, and then to a LicenseProblemState for
 * display. Classify checks the structured Expired and Disabled blocks first. Only when both are
 * absent does it match the message text, ignoring case. ToProblemState calls Classify, turns the
 * type into a lowercase string code, and attaches metadata from whichever detail block applies.
 */
using PelreTo.DatabaseLayer.Models;
using PelreTo.Enums.UI;
using PelreTo.LicenseServerLayer.Helpers;
using PelreTo.LicenseServerLayer.Models.Responses;

namespace PelreTo.Helpers
{
    public static class LicenseErrorClassifier
    {
        public static LicenseErrorClassification Classify(ErrorResponse error)
        {
            LicenseErrorType errorType;

            // The order of checks decides precedence. A response carrying both Expired and
            // Disabled is classified Expired. For an "Invalid server id" message, a Reassignment
            // with Allowed false gives ReassignmentBlocked, and a missing or allowed one gives
            // ServerMismatch.
            if (error.Expired != null)
                errorType = LicenseErrorType.Expired;
            else if (error.Disabled != null)
                errorType = LicenseErrorType.Disabled;
            else if (error.Message.Contains("Invalid license key", StringComparison.OrdinalIgnoreCase))
                errorType = LicenseErrorType.NoLicense;
            else if (error.Message.Contains("Invalid server id", StringComparison.OrdinalIgnoreCase))
                errorType = error.Reassignment != null && !error.Reassignment.Allowed
                    ? LicenseErrorType.ReassignmentBlocked
                    : LicenseErrorType.ServerMismatch;
            else
            {
                LicenseLogger.LogWarning($"[License] MapErrorResponseToValidationResult - Unrecognized server error message: \"{error.Message}\"");
                // Any message that matches neither phrase ends here, including an empty one.
                errorType = LicenseErrorType.Unknown;
            }

            // Reassignment details are carried along even when the error type has nothing to do
            // with reassignment.
            return new LicenseErrorClassification(errorType, error.Reassignment);
        }

        public static LicenseProblemState ToProblemState(ErrorResponse error)
        {
            var classification = Classify(error);

            var state = new LicenseProblemState
            {
                Message = error.Message
            };

            state.ProblemType = classification.ErrorType switch
            {
                LicenseErrorType.Expired            => "expired",
                LicenseErrorType.Disabled           => "disabled",
                LicenseErrorType.NoLicense          => "nolicense",
                LicenseErrorType.ReassignmentBlocked => "reassignment_blocked",
                LicenseErrorType.ServerMismatch     => "servermismatch",
                _                                   => "unknown"
            };

            // Metadata is set only for the expired, disabled and blocked-reassignment cases. A
            // null date becomes an empty string, and the wait seconds are written with ToString,
            // so 90 becomes "90".
            if (error.Expired != null)
                state.Metadata = new Dictionary<string, string>
                {
                    ["expiration_date"] = error.Expired.ExpirationDate ?? ""
                };
            else if (error.Disabled != null)
                state.Metadata = new Dictionary<string, string>
                {
                    ["disabled_at"] = error.Disabled.DisabledAt ?? ""
                };
            else if (classification.ErrorType == LicenseErrorType.ReassignmentBlocked && error.Reassignment != null)
                state.Metadata = new Dictionary<string, string>
                {
                    ["reason"] = error.Reassignment.Reason,
                    ["remaining_wait_seconds"] = error.Reassignment.RemainingWaitSeconds.ToString()
                };

            return state;
        }
    }
}
