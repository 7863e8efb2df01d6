/*
 * Groups settings, license, user, permission and license-server calls behind IConfigurationFacade.
 * Each member is a one-line forward to a static method on the matching model or on
 * LicenseServerService, and the class keeps no state.
 */
using PelreTo.DatabaseLayer.Models;
using PelreTo.LicenseServerLayer;

namespace PelreTo.Facades.Implementations;

public sealed class ConfigurationFacade : IConfigurationFacade
{
    public Setting? GetSettingsByName(string name) => Setting.GetSettingsByName(name);
    public Setting? SaveSetting(Setting setting) => Setting.SaveSettings(setting);

    public License? GetCurrentLicense() => License.GetCurrentLicense();
    public int GetLicenseDeviceCount(int deviceTypeId) => License.GetLicenseDeviceCount(deviceTypeId);
    public License? GetLicenseInfo() => License.GetLicenseInfo();
    public void SaveLicenseInfo(License license) => License.SaveLicenseInfo(license);
    public License? GetBackupLicense() => License.GetBackupLicense();
    /// <summary>
    /// Restores license data through License.RestoreFromBackup; it does not touch the database
    /// backups handled by BackupFacade.
    /// </summary>
    public void RestoreFromBackup() => License.RestoreFromBackup();

    public User? GetUserByUserName(string userName) => User.GetUserByUserName(userName);
    /// <summary>
    /// Takes the plain password first and the stored hash second; swapping them still compiles
    /// because both are strings.
    /// </summary>
    public bool CheckUserLogin(string password, string correctHash) => User.CheckUserLogin(password, correctHash);
    public List<User> GetAllUsers() => User.GetAllUsers();
    public User? SaveUser(User user) => User.SaveUser(user);

    public List<UserPermission> GetPermissionsByUserId(int userId) => UserPermission.GetPermissionByUserID(userId);
    public void UpdateUserPermissions(int userId, List<UserPermission> permissions) => UserPermission.UpdateUserPermissions(userId, permissions);

    public Task<bool> GetServerLicenceAsync(string key) => LicenseServerService.GetServerLicenceAsync(key);
    /// <summary>
    /// The optional message and contact email default to null and are passed on as null.
    /// </summary>
    public Task<bool> ContactSupportAsync(string key, string serverId, string problemType, string? message = null, string? contactEmail = null)
        => LicenseServerService.ContactSupportAsync(key, serverId, problemType, message, contactEmail);
}
