/*
 * Exposes the device catalogue to authenticated callers through the data-access facade and reports
 * capability flags per device. To get these flags it resolves an evaluator type from the device's
 * class, then inspects that type with reflection and two helper classes.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using PelreTo.DatabaseLayer.Models;
using PelreTo.Evaluators;
using PelreTo.Facades;

namespace PelreTo.Controllers;

[ApiController]
[Route("api/[controller]")]
[Authorize]
public class DevicesController : ControllerBase
{
    private readonly IDataAccessFacade _data;

    public DevicesController(IDataAccessFacade data)
    {
        _data = data;
    }

    [HttpGet]
    public ActionResult<List<SupportedDevice>> GetAll()
    {
        return _data.GetAllDevices();
    }

    [HttpGet("available")]
    public ActionResult<List<SupportedDevice>> GetAvailable()
    {
        return _data.GetAllAvailableDevices();
    }

    [HttpGet("{id}")]
    public ActionResult<SupportedDevice> GetById(int id)
    {
        var device = _data.GetDeviceByID(id);
        // A missing ID yields 404 here. The list endpoints above return whatever the facade gives,
        // even when it is empty.
        if (device == null)
            return NotFound();

        return Ok(device);
    }

    [HttpGet("{id}/capabilities")]
    public ActionResult<object> GetCapabilities(int id)
    {
        var device = _data.GetDeviceByID(id);
        if (device is null)
            return NotFound();

        // If the class resolves to no type, all three flags below are false and the request still
        // succeeds with 200.
        var t = SupportedDevice.ResolveEvaluatorType(device.Class);
        // GetInterface matches by simple name, so any implemented interface called
        // IGroupResultSupport counts, whatever its namespace.
        var supportsGroupResult = t is not null && t.GetInterface("IGroupResultSupport") is not null;
        var hasExtraOptions = t is not null && ExtraOptionsHelper.HasExtraOptions(t);
        var hasTestOptions = t is not null && TestExtraOptionsSchemaHelper.HasTestOptions(t);

        return Ok(new { supportsGroupResult, hasExtraOptions, hasTestOptions });
    }
}
