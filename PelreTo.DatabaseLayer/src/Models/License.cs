/*
 * Holds the application license and keeps it encrypted with AppKeys.Key in the "LicenseInfo"
 * setting; GetLicenseInfo decrypts and deserializes it on each call. SaveLicenseInfo encrypts the
 * new license and first copies any different previous value into the single "LicenseBackup" slot.
 * It also raises OnMaterialLicenseChange when LicenseChangeDetector reports a material difference.
 * CheckLicense runs its checks in a fixed order and returns the first failure as a
 * LicenseCheckResult. A separate encrypted "LicenseProblemState" setting can hold a recorded
 * problem that overrides the later checks.
 */
using System.Text.Json;
using PelreTo.DatabaseLayer.Helpers;

namespace PelreTo.DatabaseLayer.Models
{
    /// <summary>
    /// Represents the application license, including server identification, expiry, and supported devices.
    /// </summary>
    public class License
    {
        /// <summary>
        /// Shared by every read and write here, and lets JSON property names bind whatever their
        /// case.
        /// </summary>
        private static readonly JsonSerializerOptions jsonSerializerOptions = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true
        };

        public string ServerID { get; set; } = "";
        public string? LicenseKey { get; set; }
        public DateOnly? ExpirationDate { get; set; }
        public List<SupportedDevice>? Devices { get; set; }
        public string? MinimumAllowedVersion { get; set; }

        /// <summary>
        /// Valid only when ServerID is non-empty and equals DeviceSerial.GetDeviceSerial() exactly;
        /// string != is an ordinal, case-sensitive comparison.
        /// </summary>
        public bool IsServerKeyValid()
        {
            if (ServerID == "")
                return false;

            if (ServerID != DeviceSerial.GetDeviceSerial())
                return false;

            return true;
        }

        /// <summary>
        /// Returns false only when ExpirationDate is set and falls before today's local date, so a
        /// license expiring today still returns true, and so does a missing date. CheckLicense
        /// treats false as Expired.
        /// </summary>
        public bool IsServerKeyExpired()
        {
            if (ExpirationDate == null)
                return true; //invalid date

            DateOnly now = DateOnly.FromDateTime(DateTime.Now);
            if (ExpirationDate.Value < now)
                return false; //key was expired

            return true; //means license date was valid
        }

        public static License? GetCurrentLicense()
        {
            // Reads and decrypts the setting on every call; nothing is cached.
            return GetLicenseInfo();
        }

        /// <summary>
        /// Returns the Count of the first device entry whose ID matches. It returns 0 when there is
        /// no license, no device list, or no matching entry.
        /// </summary>
        public static int GetLicenseDeviceCount(int deviceID)
        {
            var license = GetCurrentLicense();
            var supportedDevices = license?.Devices;

            if (supportedDevices == null)
                return 0;

            var device = supportedDevices.Find(device => device.ID == deviceID);

            if (device == null)
                return 0;

            return device.Count;
        }

        /// <summary>
        /// Raised when a material license change is detected in SaveLicenseInfo.
        /// </summary>
        public static event Action<License, License>? OnMaterialLicenseChange;

        /// <summary>
        /// Decrypts the stored license JSON and deserializes it into a License object.
        /// </summary>
        public static License? GetLicenseInfo()
        {
            // Only decryption and deserialization sit inside the try, so an exception from
            // GetSettingsByName propagates.
            var licenseSetting = Setting.GetSettingsByName("LicenseInfo");

            try
            {
                var options = jsonSerializerOptions;
                return JsonSerializer.Deserialize<License>(
                    Encrypter.DecryptString(AppKeys.Key, licenseSetting.Value), options);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Encrypts and persists the license JSON to the database settings table.
        /// Backs up the current license before overwriting, retaining a copy for rollback.
        /// Notifies subscribers of any material change via OnMaterialLicenseChange.
        /// </summary>
        public static void SaveLicenseInfo(License license)
        {
            var options = jsonSerializerOptions;
            var text = JsonSerializer.Serialize(license, options);
            var newEncryptedValue = Encrypter.EncryptString(AppKeys.Key, text);

            var licenseSetting = Setting.GetSettingsByName("LicenseInfo");
            var oldEncryptedValue = licenseSetting.Value;

            // Compares the encrypted strings. A backup and a change check happen only when an
            // earlier value exists and differs from the new one.
            if (!string.IsNullOrEmpty(oldEncryptedValue) && oldEncryptedValue != newEncryptedValue)
            {
                BackupLicenseInfo(oldEncryptedValue);
                // A previous value that cannot be decrypted is still backed up, but no event is
                // raised.
                var oldLicense = TryDecryptLicense(oldEncryptedValue);
                if (oldLicense != null && LicenseChangeDetector.IsMaterialChange(oldLicense, license))
                {
                    // Subscribers run before the new value is saved, so while they run the setting
                    // still holds the old license.
                    OnMaterialLicenseChange?.Invoke(oldLicense, license);
                }
            }

            licenseSetting.Value = newEncryptedValue;
            Setting.SaveSettings(licenseSetting);
        }

        private static License? TryDecryptLicense(string encryptedValue)
        {
            try
            {
                return JsonSerializer.Deserialize<License>(
                    Encrypter.DecryptString(AppKeys.Key, encryptedValue), jsonSerializerOptions);
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Overwrites the one backup slot, so only the license immediately before the last save is
        /// kept.
        /// </summary>
        private static void BackupLicenseInfo(string encryptedValue)
        {
            var backupSetting = Setting.GetSettingsByName("LicenseBackup");
            backupSetting.Value = encryptedValue;
            Setting.SaveSettings(backupSetting);
        }

        /// <summary>
        /// Returns the license that was active before the last update, or null if no backup exists.
        /// </summary>
        public static License? GetBackupLicense()
        {
            var backupSetting = Setting.GetSettingsByName("LicenseBackup");
            try
            {
                if (string.IsNullOrEmpty(backupSetting.Value))
                    return null;
                var options = jsonSerializerOptions;
                return JsonSerializer.Deserialize<License>(
                    Encrypter.DecryptString(AppKeys.Key, backupSetting.Value), options);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Restores the license to the previous backup and clears the backup slot.
        /// </summary>
        public static void RestoreFromBackup()
        {
            // Decrypting the backup first means an unreadable or empty backup leaves the current
            // license untouched.
            var backup = GetBackupLicense();
            if (backup == null)
                return;

            var backupSetting = Setting.GetSettingsByName("LicenseBackup");
            var licenseSetting = Setting.GetSettingsByName("LicenseInfo");

            // Copies the encrypted text as it is, without backing up the license being replaced
            // and without raising OnMaterialLicenseChange. Clearing the slot afterwards makes a
            // second call do nothing.
            licenseSetting.Value = backupSetting.Value;
            Setting.SaveSettings(licenseSetting);

            backupSetting.Value = "";
            Setting.SaveSettings(backupSetting);
        }

        public static LicenseProblemState? GetLicenseProblemState()
        {
            var problemSetting = Setting.GetSettingsByName("LicenseProblemState");

            try
            {
                if (string.IsNullOrEmpty(problemSetting.Value))
                    return null;

                var options = jsonSerializerOptions;
                var decryptedJson = Encrypter.DecryptString(AppKeys.Key, problemSetting.Value);
                var state = JsonSerializer.Deserialize<LicenseProblemState>(decryptedJson, options);
                return state;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static void SaveLicenseProblemState(LicenseProblemState? state)
        {
            var problemSetting = Setting.GetSettingsByName("LicenseProblemState");

            // A null state is saved as an empty string, which GetLicenseProblemState reads back as
            // null.
            if (state == null)
            {
                problemSetting.Value = "";
                Setting.SaveSettings(problemSetting);
                return;
            }

            var options = jsonSerializerOptions;
            var text = JsonSerializer.Serialize(state, options);
            problemSetting.Value = Encrypter.EncryptString(AppKeys.Key, text);
            Setting.SaveSettings(problemSetting);
        }

        public static LicenseCheckResult CheckLicense()
        {
            var license = GetLicenseInfo();

            // Order matters, because the first failing check decides the result: missing license,
            // recorded problem, server mismatch, expiry, minimum version, and then device
            // overflow.
            if (license == null)
                return new LicenseCheckResult(LicenseProblemType.NoLicense, false, "No license found", null, null);

            var problemState = GetLicenseProblemState();
            // A recorded state whose ProblemType is "none" counts as no problem. Without a
            // Message, the text becomes "License issue: " plus the type.
            if (problemState != null && problemState.ProblemType != "none")
            {
                return new LicenseCheckResult(
                    LicenseProblemType.ProblemState,
                    false,
                    problemState.Message ?? "License issue: " + problemState.ProblemType,
                    problemState,
                    license);
            }

            if (!license.IsServerKeyValid())
                return new LicenseCheckResult(LicenseProblemType.ServerKeyMismatch, false, "License is registered to another server", null, license);

            if (!license.IsServerKeyExpired())
                return new LicenseCheckResult(LicenseProblemType.Expired, false, "License has expired", null, license);

            if (IsBelowMinimumAllowedVersion(license))
                return new LicenseCheckResult(
                    LicenseProblemType.MinimumVersionRequired,
                    false,
                    "Application version is below the minimum allowed version " + license.MinimumAllowedVersion + " required by this license",
                    null,
                    license);

            if (HasAnalyzerOverflow(license))
                return new LicenseCheckResult(LicenseProblemType.AnalyzerOverflow, false, "Analyzer overflow detected — exceeds licensed device count", null, license);

            return new LicenseCheckResult(LicenseProblemType.None, true, "License is valid", null, license);
        }

        /// <summary>
        /// Returns false, so nothing is blocked, when either version is missing or fails
        /// Version.TryParse. For example, a minimum of 2.1 against a current 2.0.5 compares minor 0
        /// below 1 and returns true.
        /// </summary>
        private static bool IsBelowMinimumAllowedVersion(License license)
        {
            if (string.IsNullOrEmpty(license.MinimumAllowedVersion))
                return false;

            if (!Version.TryParse(license.MinimumAllowedVersion, out Version? minimumVersion))
                return false;

            if (!Version.TryParse(ApplicationVersion.GetApplicationVersion(), out Version? currentVersion))
                return false;

            return currentVersion.CompareTo(minimumVersion) < 0;
        }

        /// <summary>
        /// Checks whether any licensed device type has more instances than the license allows.
        /// </summary>
        private static bool HasAnalyzerOverflow(License license)
        {
            if (license.Devices == null)
                return false;

            foreach (var device in license.Devices)
            {
                // An entry with a Count of zero or less is skipped and imposes no limit. Each
                // remaining entry costs one Analyzer.GetAnalyzersCount call.
                if (device.Count <= 0)
                    continue;

                var analyzersOfType = Analyzer.GetAnalyzersCount(device.ID);
                if (analyzersOfType > device.Count)
                    return true;
            }

            return false;
        }
    }
}
