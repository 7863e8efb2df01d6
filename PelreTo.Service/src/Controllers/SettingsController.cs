/*
 * Reads and writes named settings through IConfigurationFacade. Any authenticated user can read a
 * setting, but updating one also requires the SettingsWrite policy.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using PelreTo.Facades;
using Setting = PelreTo.DatabaseLayer.Models.Setting;

namespace PelreTo.Controllers;

[ApiController]
[Route("api/[controller]")]
[Authorize]
public class SettingsController : ControllerBase
{
    private readonly IConfigurationFacade _config;

    public SettingsController(IConfigurationFacade config)
    {
        _config = config;
    }

    [HttpGet("{name}")]
    public ActionResult<Setting> Get(string name)
    {
        var setting = _config.GetSettingsByName(name);
        // The facade reports a missing setting as one with ID 0 rather than null.
        return setting.ID != 0 ? Ok(setting) : NotFound();
    }

    [HttpPut("{name}")]
    [Authorize(Policy = "SettingsWrite")]
    public ActionResult<Setting> Update(string name, Setting setting)
    {
        // The name from the route replaces any Name in the body, so the URL decides which setting
        // is saved.
        setting.Name = name;
        return Ok(_config.SaveSetting(setting));
    }
}
