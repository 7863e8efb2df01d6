using PelreTo.Facades;
using PelreTo.Facades.Implementations;
using PelreTo.Enums.UI;
using PelreTo.Helpers;
using PelreTo.DatabaseLayer.Models;
using PelreTo.LicenseServerLayer.Helpers;
using PelreTo.LicenseServerLayer.Exceptions;
using PelreTo.Services;
using PelreTo.Models;

namespace PelreTo.Operations;

/// <summary>
/// Checks and replaces the licence against the licence server. Failures come back as result objects
/// carrying a local and an English message, not as exceptions.
/// </summary>
public class LicenseService : ILicenseService
{
	private readonly IConfigurationFacade _config;

	public LicenseService() : this(new ConfigurationFacade())
	{
	}

	/// <summary>
	/// Takes the configuration facade used for server calls. The parameterless constructor builds a
	/// ConfigurationFacade.
	/// </summary>
	public LicenseService(IConfigurationFacade config)
	{
		_config = config;
	}

	/// <summary>
	/// Returns the stored license info (key and expiry date).
	/// </summary>
	public LicenseInfoResult GetLicenseInfo()
	{
		var license = License.GetLicenseInfo();
		// Returns null when no licence is stored, so callers must handle null.
		if (license is null)
			return null;

		return new LicenseInfoResult(
			LicenseKey: license.LicenseKey,
			ExpirationDate: license.ExpirationDate?.ToString());
	}

	/// <summary>
	/// Performs local (offline) license validation.
	/// </summary>
	public LicenseValidationResult Validate()
	{
		return LicenseValidationService.PerformLocalValidation();
	}

	/// <summary>
	/// Reactivates the license by re-checking with the license server using the stored key.
	/// </summary>
	public async Task<LicenseValidationResult> ReactivateAsync()
	{
		var license = License.GetLicenseInfo();
		// With no stored key, the server is never contacted, and HasStoredKey is reported as
		// false.
		if (license is null || string.IsNullOrEmpty(license.LicenseKey))
		{
			var (noKeyMessage, noKeyMessageEn) = LicenseErrorMessages.GetMessages(LicenseErrorType.NoLicenseKey);
			return new LicenseValidationResult
			{
				Valid = false,
				ErrorType = LicenseErrorType.NoLicenseKey,
				Message = noKeyMessage,
				MessageEn = noKeyMessageEn,
				HasStoredKey = false
			};
		}

		// The HTTP response catch must stay above the general one, because C# rejects a general
		// catch placed first.
		try
		{
			var serverLicense = await _config.GetServerLicenceAsync(license.LicenseKey);
			// The problem state is cleared before local validation runs, so a previous blocked
			// state does not outlive a successful check.
			if (serverLicense)
			{
				// Clear problem state on successful reactivation
				License.SaveLicenseProblemState(null);
				return LicenseValidationService.PerformLocalValidation();
			}

			// Server returned false but no specific error was captured
			LicenseLogger.LogError("[License] ReactivateAsync - GetServerLicenceAsync returned false with no specific error type from server",
				"", "");
			var (noResponseMessage, noResponseMessageEn) = LicenseErrorMessages.GetMessages(LicenseErrorType.NotFoundOnServer);
			return new LicenseValidationResult
			{
				Valid = false,
				ErrorType = LicenseErrorType.NotFoundOnServer,
				Message = noResponseMessage,
				MessageEn = noResponseMessageEn,
				HasStoredKey = LicenseValidationService.HasStoredKey()
			};
		}
		catch (SimpleHttpResponseException httpEx)
		{
			// Server returned a specific error (expired, suspended, mismatch, etc.)
			return LicenseValidationService.MapErrorResponseToValidationResult(httpEx.FullMessage) with
			{
				HasStoredKey = LicenseValidationService.HasStoredKey()
			};
		}
		catch (Exception ex)
		{
			// Connection error, DNS failure, timeout, etc.
			var (connMessage, connMessageEn) = LicenseErrorMessages.GetMessages(LicenseErrorType.ConnectionError);
			// Only the English message gets the exception text appended. The local message stays
			// generic.
			return new LicenseValidationResult
			{
				Valid = false,
				ErrorType = LicenseErrorType.ConnectionError,
				Message = connMessage,
				MessageEn = connMessageEn + " (" + ex.Message + ")",
				HasStoredKey = LicenseValidationService.HasStoredKey()
			};
		}
	}

	/// <summary>
	/// Updates the license key, validates it with the license server, and saves it.
	/// </summary>
	public async Task<LicenseUpdateResponse> UpdateAsync(string licenseKey)
	{
		// Null, blank or wrong-length keys are rejected before any server call. The length must be
		// exactly 29.
		if (string.IsNullOrWhiteSpace(licenseKey) || licenseKey.Length != 29)
		{
			return new LicenseUpdateResponse(Success: false, Error: "License key must be exactly 29 characters");
		}

		try
		{
			var serverLicense = await _config.GetServerLicenceAsync(licenseKey);
			if (serverLicense)
			{
				// Clear problem state on successful update
				License.SaveLicenseProblemState(null);
				return new LicenseUpdateResponse(Success: true, ValidationResult: LicenseValidationService.PerformLocalValidation());
			}
			return new LicenseUpdateResponse(Success: false, Error: "License validation failed");
		}
		catch (SimpleHttpResponseException httpEx)
		{
			// Server returned a specific error (expired, suspended, mismatch, etc.)
			// Check if reassignment is blocked and save problem state if needed
			if (httpEx.FullMessage.Reassignment is { Allowed: false })
			{
				// Problem state is saved only when the server says reassignment is not allowed.
				// Metadata values are stored as strings, and a missing NextAllowedAt becomes an
				// empty string.
				License.SaveLicenseProblemState(new LicenseProblemState
				{
					ProblemType = httpEx.FullMessage.Reassignment.Reason ?? "reassignment_blocked",
					Message = "This license key is registered to another server. Reassignment is temporarily blocked for security reasons.",
					Metadata = new Dictionary<string, string>
					{
						["wait_hours_required"] = httpEx.FullMessage.Reassignment.WaitHoursRequired.ToString(),
						["remaining_wait_seconds"] = httpEx.FullMessage.Reassignment.RemainingWaitSeconds.ToString(),
						["next_allowed_at"] = httpEx.FullMessage.Reassignment.NextAllowedAt ?? ""
					}
				});
			}

			// Error carries the server's own message alongside the mapped result.
			return new LicenseUpdateResponse(Success: false, ValidationResult: LicenseValidationService.MapErrorResponseToValidationResult(httpEx.FullMessage) with
			{
				HasStoredKey = LicenseValidationService.HasStoredKey()
			}, Error: httpEx.FullMessage.Message);
		}
		catch (Exception ex)
		{
			// Connection error, DNS failure, timeout, etc.
			var (connMessage, connMessageEn) = LicenseErrorMessages.GetMessages(LicenseErrorType.ConnectionError);
			// Error gets only the English connection message, without the exception text.
			return new LicenseUpdateResponse(
				Success: false,
				ValidationResult: new LicenseValidationResult
				{
					Valid = false,
					ErrorType = LicenseErrorType.ConnectionError,
					Message = connMessage,
					MessageEn = connMessageEn + " (" + ex.Message + ")",
					HasStoredKey = LicenseValidationService.HasStoredKey()
				},
				Error: connMessageEn);
		}
	}
}
