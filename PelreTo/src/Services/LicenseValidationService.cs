/*
 * Turns the outcome of a local license check, a stored problem state or a license-server error
 * response into one LicenseValidationResult. PerformLocalValidation calls License.CheckLicense and
 * picks a branch: a valid license, a stored problem state (passed on to BuildProblemResult), an
 * analyzer overflow, or a mapping from the problem type to an error type with messages from
 * LicenseErrorMessages. The other branches add masked license info from BuildLicenseInfo and a
 * HasStoredKey flag. BuildProblemResult and MapErrorResponseToValidationResult set neither of
 * these, so callers must fill them in if they need them.
 */
using System.Collections.Generic;
using PelreTo.DatabaseLayer.Models;
using PelreTo.Enums.UI;
using PelreTo.Helpers;
using PelreTo.Helpers.Core;
using PelreTo.LicenseServerLayer.Models.Responses;
using PelreTo.Models;

namespace PelreTo.Services
{
    /// <summary>
    /// Transport-agnostic license validation service.
    /// </summary>
    public static class LicenseValidationService
    {
        /// <summary>
        /// Performs a local-only license check (no server communication).
        /// </summary>
        public static LicenseValidationResult PerformLocalValidation()
        {
            LicenseCheckResult localCheck = License.CheckLicense();

            // A valid check returns at once, so the problem-type branches below only see failed
            // checks. BuildLicenseInfo is called on localCheck.License without a null check here.
            if (localCheck.IsValid)
            {
                return new LicenseValidationResult
                {
                    Valid = true,
                    LicenseInfo = BuildLicenseInfo(localCheck.License),
                    HasStoredKey = HasStoredKey()
                };
            }

            // Server control state — block with the stored problem state
            if (localCheck.ProblemType == LicenseProblemType.ProblemState && localCheck.ProblemState != null)
            {
                // BuildProblemResult leaves HasStoredKey and LicenseInfo unset, so the
                // with-expression copies its result and fills in those two properties. Error type,
                // messages and reassignment info are kept as they were.
                var result = BuildProblemResult(localCheck.ProblemState);
                return result with
                {
                    HasStoredKey = HasStoredKey(),
                    LicenseInfo = localCheck.License != null ? BuildLicenseInfo(localCheck.License) : null
                };
            }

            // Overflow without server state
            if (localCheck.ProblemType == LicenseProblemType.AnalyzerOverflow)
            {
                // Overflow does not block: the result stays Valid = true and only lists the
                // devices over their limit. If the license has no device list, OverflowDetected is
                // still true but the list is empty.
                var overflowDevices = BuildOverflowDevices(localCheck.License);
                return new LicenseValidationResult
                {
                    Valid = true,
                    LicenseInfo = BuildLicenseInfo(localCheck.License),
                    HasStoredKey = HasStoredKey(),
                    OverflowDetected = true,
                    OverflowDevices = overflowDevices
                };
            }

            // Map problem type to ErrorType and messages
            LicenseErrorType errorType;
            string message, messageEn;
            // Only the MinimumVersionRequired branch sets this. Every other result carries null.
            VersionInfoDto versionInfo = null;

            // Any problem type not named below, including future values, becomes
            // LicenseErrorType.Unknown. This keeps errorType and the messages definitely assigned
            // before the return.
            switch (localCheck.ProblemType)
            {
                case LicenseProblemType.NoLicense:
                    errorType = LicenseErrorType.NoLicense;
                    (message, messageEn) = LicenseErrorMessages.GetMessages(LicenseErrorType.NoLicense);
                    break;

                case LicenseProblemType.ServerKeyMismatch:
                    errorType = LicenseErrorType.ServerMismatch;
                    (message, messageEn) = LicenseErrorMessages.GetMessages(LicenseErrorType.ServerMismatch);
                    break;

                case LicenseProblemType.Expired:
                    errorType = LicenseErrorType.Expired;
                    (message, messageEn) = LicenseErrorMessages.GetMessages(LicenseErrorType.Expired);
                    break;

                case LicenseProblemType.MinimumVersionRequired:
                    errorType = LicenseErrorType.MinimumVersionRequired;
                    (message, messageEn) = LicenseErrorMessages.GetMessages(LicenseErrorType.MinimumVersionRequired);
                    // RequiredVersion is null when the check returned no License. InstalledVersion
                    // comes from the running application.
                    versionInfo = new VersionInfoDto
                    {
                        InstalledVersion = Helper.GetApplicationVersion(),
                        RequiredVersion = localCheck.License?.MinimumAllowedVersion
                    };
                    break;

                default:
                    errorType = LicenseErrorType.Unknown;
                    (message, messageEn) = LicenseErrorMessages.GetMessages(LicenseErrorType.Unknown);
                    break;
            }

            // HasStoredKey reads the stored license info again rather than using
            // localCheck.License. LicenseInfo is null when there is no License or its key is
            // empty.
            return new LicenseValidationResult
            {
                Valid = false,
                ErrorType = errorType,
                ReassignmentInfo = null,
                VersionInfo = versionInfo,
                Message = message,
                MessageEn = messageEn,
                LicenseInfo = localCheck.License != null ? BuildLicenseInfo(localCheck.License) : null,
                HasStoredKey = HasStoredKey()
            };
        }

        /// <summary>
        /// Builds a LicenseValidationResult from a stored LicenseProblemState.
        /// </summary>
        public static LicenseValidationResult BuildProblemResult(LicenseProblemState problemState)
        {
            // Map stored problem type to LicenseErrorType
            LicenseErrorType? errorType;
            string message, messageEn;

            // The match is case-sensitive on exact strings. "Expired" or "expired " fall to the
            // default and become Unknown, and so does a null ProblemType.
            switch (problemState.ProblemType)
            {
                case "expired":
                    errorType = LicenseErrorType.Expired;
                    (message, messageEn) = LicenseErrorMessages.GetMessages(LicenseErrorType.Expired);
                    break;

                case "disabled":
                    errorType = LicenseErrorType.Disabled;
                    (message, messageEn) = LicenseErrorMessages.GetMessages(LicenseErrorType.Disabled);
                    break;

                case "nolicense":
                    errorType = LicenseErrorType.NoLicense;
                    (message, messageEn) = LicenseErrorMessages.GetMessages(LicenseErrorType.NoLicense);
                    break;

                case "servermismatch":
                    errorType = LicenseErrorType.ServerMismatch;
                    (message, messageEn) = LicenseErrorMessages.GetMessages(LicenseErrorType.ServerMismatch);
                    break;

                case "reassignment_blocked":
                // Both spellings map to the same error type. The check below uses the same two
                // strings, so a new spelling has to be added in both places.
                case "reassignment":
                    errorType = LicenseErrorType.ReassignmentBlocked;
                    (message, messageEn) = LicenseErrorMessages.GetMessages(LicenseErrorType.ReassignmentBlocked);
                    break;

                case "unknown":
                    errorType = LicenseErrorType.Unknown;
                    (message, messageEn) = LicenseErrorMessages.GetMessages(LicenseErrorType.Unknown);
                    break;

                default:
                    errorType = LicenseErrorType.Unknown;
                    (message, messageEn) = LicenseErrorMessages.GetMessages(LicenseErrorType.Unknown);
                    break;
            }

            ReassignmentInfoDto reassignmentInfo = null;
            // Reassignment details come only from Metadata. Missing numeric keys become 0, and
            // missing string keys or a null Metadata give null for NextAllowedAt and Reason.
            if (problemState.ProblemType is "reassignment" or "reassignment_blocked")
            {
                reassignmentInfo = new ReassignmentInfoDto
                {
                    WaitHours = TryParseInt(problemState.Metadata, "wait_hours_required"),
                    RemainingSeconds = TryParseInt(problemState.Metadata, "remaining_wait_seconds"),
                    NextAllowedAt = problemState.Metadata?.GetValueOrDefault("next_allowed_at"),
                    Reason = problemState.Metadata?.GetValueOrDefault("reason")
                };
            }

            return new LicenseValidationResult
            {
                Valid = false,
                ErrorType = errorType,
                ReassignmentInfo = reassignmentInfo,
                Message = message,
                MessageEn = messageEn
            };
        }

        /// <summary>
        /// Maps an ErrorResponse from the license server to a LicenseValidationResult.
        /// </summary>
        public static LicenseValidationResult MapErrorResponseToValidationResult(ErrorResponse error)
        {
            // LicenseErrorClassifier decides the error type, and the messages are looked up for
            // that type. The wording therefore follows the classification and not the raw
            // response.
            var classification = LicenseErrorClassifier.Classify(error);
            var (message, messageEn) = LicenseErrorMessages.GetMessages(classification.ErrorType);

            ReassignmentInfoDto reassignmentInfo = null;
            // The property pattern is false both when Reassignment is null and when Allowed is
            // true. In either case ReassignmentInfo stays null, so wait details appear only when
            // reassignment was refused.
            if (classification.Reassignment is { Allowed: false })
            {
                reassignmentInfo = new ReassignmentInfoDto
                {
                    WaitHours = classification.Reassignment.WaitHoursRequired,
                    RemainingSeconds = classification.Reassignment.RemainingWaitSeconds,
                    NextAllowedAt = classification.Reassignment.NextAllowedAt,
                    Reason = classification.Reassignment.Reason
                };
            }

            return new LicenseValidationResult
            {
                Valid = false,
                ErrorType = classification.ErrorType,
                ReassignmentInfo = reassignmentInfo,
                Message = message,
                MessageEn = messageEn
            };
        }

        /// <summary>
        /// Builds a LicenseInfoDto from a local License model.
        /// </summary>
        public static LicenseInfoDto BuildLicenseInfo(License license)
        {
            // A license with no key yields null rather than a DTO with an empty key. The license
            // object itself must be non-null.
            if (string.IsNullOrEmpty(license.LicenseKey))
                return null;

            return new LicenseInfoDto
            {
                LicenseKey = MaskKey(license.LicenseKey),
                ExpirationDate = license.ExpirationDate?.ToString()
            };
        }

        /// <summary>
        /// Masks a license key showing first and last 4 characters.
        /// </summary>
        public static string MaskKey(string key)
        {
            if (string.IsNullOrEmpty(key) || key.Length < 8)
                return "****";

            // The middle is replaced by one asterisk per hidden character, so the length is kept.
            // For example, "ABCD1234EFGH" (12 characters) gives "ABCD" + "****" + "EFGH".
            return key[..4] + new string('*', key.Length - 8) + key[^4..];
        }

        /// <summary>
        /// Checks whether a license key is stored locally.
        /// </summary>
        public static bool HasStoredKey()
        {
            // Reads the stored license info independently of any check already made. A null info
            // or an empty key both count as no stored key.
            var info = License.GetLicenseInfo();
            return !string.IsNullOrEmpty(info?.LicenseKey);
        }

        /// <summary>
        /// Checks whether a license model has a stored key.
        /// </summary>
        public static bool HasStoredKey(License license)
        {
            // This overload tests an object the caller already holds instead of reading storage.
            return license != null && !string.IsNullOrEmpty(license.LicenseKey);
        }

        private static List<OverflowDeviceInfo> BuildOverflowDevices(License license)
        {
            // A null license or device list gives an empty list, not null, so callers can iterate
            // without checking.
            if (license?.Devices == null)
                return [];

            var overflow = new List<OverflowDeviceInfo>();
            foreach (var deviceMeta in license.Devices)
            {
                // A Count of zero or less is not treated as a limit, so those devices are never
                // reported.
                if (deviceMeta.Count <= 0) continue;
                // The installed analyzer count is looked up per device ID. For example, Count 3
                // with 5 analyzers adds an entry with MaxAllowed 3 and CurrentCount 5, while
                // exactly 3 analyzers adds nothing.
                int actual = Analyzer.GetAnalyzersCount(deviceMeta.ID);
                if (actual > deviceMeta.Count)
                {
                    overflow.Add(new OverflowDeviceInfo
                    {
                        SupportedDeviceId = deviceMeta.ID,
                        DeviceName = deviceMeta.Name,
                        MaxAllowed = deviceMeta.Count,
                        CurrentCount = actual
                    });
                }
            }
            return overflow;
        }

        private static int TryParseInt(Dictionary<string, string> dict, string key)
        {
            // A null dictionary, a missing key or a value int.TryParse rejects (for example "12h")
            // all give 0. Callers cannot tell these cases apart from a real zero.
            if (dict != null && dict.TryGetValue(key, out var val) && int.TryParse(val, out var result))
                return result;
            return 0;
        }
    }
}
