namespace PelreTo.Enums.UI;

/// <summary>
/// Expired is 0, so a default-initialised value reports Expired, not Unknown.
/// </summary>
public enum LicenseErrorType
{
    Expired,               // Invalid or expired license
    Disabled,              // Administrator disabled, need password
    NoLicense,             // No license in claims header
    ReassignmentBlocked,   // License re-assignment blocked
    ServerMismatch,        // Server ID in claims is not same as current server
    ConnectionError,       // Cannot connect to license server
    MinimumVersionRequired, // 426 or X-Min-Version present
    Unknown,               // Any other unhandled claims header
    NoLicenseKey,          // No licence key stored locally
    NotFoundOnServer,      // Server gave no licence for the key
    SoftwareTemporarilyUnavailable // Software paused (service answers 503)
}
