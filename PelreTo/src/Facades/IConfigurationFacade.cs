/*
 * Contract grouping settings, licence, user and permission access. Apart from the two asynchronous
 * calls that return Task<bool>, every member is synchronous.
 */
using PelreTo.DatabaseLayer.Models;
using System.Collections.Generic;
using System.Threading.Tasks;


namespace PelreTo.Facades
{
    public interface IConfigurationFacade
    {
        Setting GetSettingsByName(string name);
        Setting SaveSetting(Setting setting);
        License GetCurrentLicense();
        int GetLicenseDeviceCount(int deviceTypeId);
        License GetLicenseInfo();
        void SaveLicenseInfo(License license);
        License GetBackupLicense();
        void RestoreFromBackup();
        User GetUserByUserName(string userName);
        /// <summary>
        /// This receives the plain password and the stored hash. How the comparison is done is left
        /// to the implementation.
        /// </summary>
        bool CheckUserLogin(string password, string correctHash);
        List<User> GetAllUsers();
        User SaveUser(User user);
        List<UserPermission> GetPermissionsByUserId(int userId);
        void UpdateUserPermissions(int userId, List<UserPermission> permissions);
        Task<bool> GetServerLicenceAsync(string key);
        /// <summary>
        /// The message and contact email are optional and may be null.
        /// </summary>
        Task<bool> ContactSupportAsync(string key, string serverId, string problemType, string? message = null, string? contactEmail = null);
    }
}
