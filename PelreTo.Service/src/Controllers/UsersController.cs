/*
 * Serves user administration over HTTP: listing and fetching users, creating and updating them
 * with password hashing, toggling the active flag, reading and replacing a user's permissions, and
 * returning the permission keys grouped for display. Persistence goes through
 * IConfigurationFacade, except that PatchActive loads the user through the model's static lookup
 * before saving through the facade. Permission updates always re-add the keys held in
 * MandatoryPermissions, and the catalogue marks the same key as mandatory, so the two must stay in
 * step.
 */
using PelreTo.DatabaseLayer.Helpers;
using PelreTo.DatabaseLayer.Models;
using PelreTo.DTOs;
using Microsoft.AspNetCore.Authorization;
using PelreTo.Facades;
using Microsoft.AspNetCore.Mvc;

namespace PelreTo.Controllers;

[ApiController]
[Route("api/[controller]")]
[Authorize(Policy = "SecurityUsers")]
public class UsersController : ControllerBase
{
    private readonly IConfigurationFacade _config;

    public UsersController(IConfigurationFacade config)
    {
        _config = config;
    }

    [HttpGet]
    public ActionResult<List<User>> GetAll()
    {
        return _config.GetAllUsers();
    }

    [HttpGet("{userName}")]
    public ActionResult<User> GetByUserName(string userName)
    {
        var user = _config.GetUserByUserName(userName);
        // A user whose ID is 0 counts as not found.
        return user.ID != 0 ? Ok(user) : NotFound();
    }

    [HttpPost]
    public ActionResult<User> Create(User user)
    {
        // Only a non-blank password is hashed; a blank one reaches SaveUser unchanged.
        if (!string.IsNullOrWhiteSpace(user.Password))
            user.Password = PasswordHash.CreateHash(user.Password);
        return Ok(_config.SaveUser(user));
    }

    [HttpPut("{id}")]
    public ActionResult<User> Update(int id, User user)
    {
        // The route id overrides any ID in the body.
        user.ID = id;
        if (!string.IsNullOrWhiteSpace(user.Password))
            user.Password = PasswordHash.CreateHash(user.Password);
        return Ok(_config.SaveUser(user));
    }

    [HttpPatch("{id}/active")]
    public ActionResult<User> PatchActive(int id, [FromBody] UserPatchActiveRequest request)
    {
        var user = PelreTo.DatabaseLayer.Models.User.GetUserByID(id);
        if (user.ID == 0)
            return NotFound();

        // Only Active is taken from the request; every other field comes from the loaded record.
        user.Active = request.Active;
        return Ok(_config.SaveUser(user));
    }

    /// <summary>
    /// These keys are kept for every user, whatever a permissions update sends.
    /// </summary>
    private static readonly HashSet<string> MandatoryPermissions = new() { "Dashboard" };

    [HttpGet("{userId}/permissions")]
    [Authorize(Policy = "SecurityUserPermissions")]
    public ActionResult<List<UserPermission>> GetPermissions(int userId)
    {
        return _config.GetPermissionsByUserId(userId);
    }

    [HttpPut("{userId}/permissions")]
    [Authorize(Policy = "SecurityUserPermissions")]
    public IActionResult UpdatePermissions(int userId, List<UserPermission> permissions)
    {
        // Client entries for mandatory keys are dropped, and one fresh entry per key is appended,
        // so each appears exactly once. For example, [Dashboard, SettingsAnalyzers, Dashboard]
        // becomes [SettingsAnalyzers, Dashboard].
        var filtered = permissions.Where(p => !MandatoryPermissions.Contains(p.Permission)).ToList();

        foreach (var perm in MandatoryPermissions)
            filtered.Add(new UserPermission { UserID = userId, Permission = perm });

        _config.UpdateUserPermissions(userId, filtered);
        return Ok();
    }

    /// <summary>
    /// Literal segments take routing precedence over the {userName} template, so GET
    /// api/Users/permissions reaches this action rather than GetByUserName.
    /// </summary>
    [HttpGet("permissions")]
    [Authorize(Policy = "SecurityUserPermissions")]
    public ActionResult<List<PermissionGroupDto>> GetPermissionDefinitions()
    {
        // Several keys match policy names used in Authorize attributes, such as SettingsTestsData,
        // SettingsCopyTests, SecurityUsers and SecurityUserPermissions; Title and Icon only shape
        // how each group is shown.
        var groups = new List<PermissionGroupDto>
        {
            new()
            {
                // Dashboard is the only item marked IsMandatory, matching MandatoryPermissions.
                Title = "Dashboard",
                Icon = "ic:twotone-dashboard",
                Permissions =
                [
                    new PermissionItemDto { Key = "Dashboard", Label = "Dashboard", IsMandatory = true }
                ]
            },
            new()
            {
                Title = "Settings",
                Icon = "ic:twotone-settings",
                Permissions =
                [
                    new PermissionItemDto { Key = "SettingsConnectionLis", Label = "LIS Connection" },
                    new PermissionItemDto { Key = "SettingsDeviceTestLists", Label = "Device Test Lists" },
                    new PermissionItemDto { Key = "SettingsTestsData", Label = "Tests Data" },
                    new PermissionItemDto { Key = "SettingsAnalyzers", Label = "Analyzers" },
                    new PermissionItemDto { Key = "UpdateLicense", Label = "License" },
                    new PermissionItemDto { Key = "ExtraOptions", Label = "Extra Options" },
                    new PermissionItemDto { Key = "SettingsCopyTests", Label = "Copy Tests" }
                ]
            },
            new()
            {
                Title = "Monitor",
                Icon = "ic:twotone-monitor",
                Permissions =
                [
                    new PermissionItemDto { Key = "MonitorDevices", Label = "Devices Monitor" }
                ]
            },
            new()
            {
                Title = "Users Security",
                Icon = "ic:twotone-admin-panel-settings",
                Permissions =
                [
                    new PermissionItemDto { Key = "SecurityUsers", Label = "Users" },
                    new PermissionItemDto { Key = "SecurityUserPermissions", Label = "User Permissions" },
                    new PermissionItemDto { Key = "CliAccess", Label = "CLI Access" }
                ]
            },
            new()
            {
                Title = "Tools",
                Icon = "ic:twotone-build",
                Permissions =
                [
                    new PermissionItemDto { Key = "BackupManager", Label = "Backup Manager" },
                    new PermissionItemDto { Key = "NameTranslation", Label = "Name Translation" },
                    new PermissionItemDto { Key = "LISTest", Label = "LIS Test" },
                    new PermissionItemDto { Key = "LogViewer", Label = "Log Viewer" },
                    new PermissionItemDto { Key = "TCPTest", Label = "Device Communication" },
                    new PermissionItemDto { Key = "FirewallDiagnostics", Label = "System Diagnostics" }
                ]
            }
        };

        return Ok(groups);
    }
}
