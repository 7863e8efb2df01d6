/*
 * Returns the application version from Helper.GetApplicationVersion, together with fixed name and
 * description strings, to any authenticated caller.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using PelreTo.Helpers.Core;

namespace PelreTo.Controllers;

[ApiController]
[Route("api/system")]
[Authorize]
public class SystemController : ControllerBase
{
    [HttpGet("info")]
    public ActionResult GetSystemInfo()
    {
        return Ok(new
        {
            version = Helper.GetApplicationVersion(),
            copyright = "© 2026 Example Lab Software Ltd",
            company = "Example Lab Software Ltd",
            appName = "PelreTo",
            description = "Laboratory Device Management System"
        });
    }
}
