/*
 * Exposes HTTP endpoints for test records: searching, reading, creating, updating and deleting
 * them, copying them between device/test-list pairs, and describing and editing per-test extra
 * options. All storage goes through the injected IDataAccessFacade, and a lookup that returns a
 * record whose ID is 0 is answered with 404. The extra-options endpoints load the test, then its
 * device, map the device Class to an evaluator type, and use that type's field schema either to
 * describe the options or to validate incoming values before storing them.
 */
using System.Text.Json;
using PelreTo.DatabaseLayer.Models;
using PelreTo.DTOs;
using PelreTo.Evaluators;
using PelreTo.Facades;
using PelreTo.Utilities;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace PelreTo.Controllers;

[ApiController]
[Route("api/[controller]")]
[Authorize(Policy = "SettingsTestsData")]
public class TestsController : ControllerBase
{
    private readonly IDataAccessFacade _data;

    public TestsController(IDataAccessFacade data)
    {
        _data = data;
    }

    [HttpGet]
    public ActionResult<List<TestData>> Search(
        [FromQuery] int? deviceId, [FromQuery] int? testListId,
        [FromQuery] string? lisTestId, [FromQuery] string? hostCode,
        [FromQuery] string? sampleType, [FromQuery] string? hostName)
    {
        // Each filter is optional and is passed through unchanged, so a null filter leaves
        // filtering to the facade.
        return _data.SearchTestsData(deviceId, testListId, lisTestId, hostCode, sampleType, hostName);
    }

    [HttpGet("{id}")]
    public ActionResult<TestData> GetById(int id)
    {
        var item = _data.GetTestsDataByID(id);
        return item.ID != 0 ? Ok(item) : NotFound();
    }

    [HttpGet("device/{deviceId}")]
    public ActionResult<List<TestData>> GetByDevice(int deviceId)
    {
        return _data.GetTestsDataByDeviceID(deviceId);
    }

    [HttpPost]
    public ActionResult<TestData> Create(TestData test)
    {
        // The second argument is true here and false in the update paths; the returned record
        // supplies the ID used in the Location header.
        var result = _data.SaveTestsData(test, true);
        return CreatedAtAction(nameof(GetById), new { id = result.ID }, result);
    }

    [HttpPut("{id}")]
    public ActionResult<TestData> Update(int id, TestData test)
    {
        var existing = _data.GetTestsDataByID(id);
        if (existing.ID == 0)
            return NotFound();

        // The route id wins over any ID in the body, so the save cannot be redirected to another
        // record.
        test.ID = id;
        return Ok(_data.SaveTestsData(test, false));
    }

    [HttpDelete("{id}")]
    public IActionResult Delete(int id)
    {
        var item = _data.GetTestsDataByID(id);
        if (item.ID == 0)
            return NotFound();

        _data.DeleteTestsData(item);
        return NoContent();
    }

    [HttpDelete("device/{deviceId}/testlist/{testListId}")]
    public IActionResult DeleteByDeviceAndTestList(int deviceId, int testListId)
    {
        // There is no existence check, so this answers 204 whether or not any rows matched.
        _data.DeleteTestsDataByDeviceAndTestList(deviceId, testListId);
        return NoContent();
    }

    [HttpGet("{testId}/subtests")]
    public ActionResult<List<SubTest>> GetSubTests(int testId)
    {
        return _data.GetSubTestsByTestID(testId);
    }

    [HttpPost("copy")]
    [Authorize(Policy = "SettingsCopyTests")]
    public IActionResult Copy([FromBody] CopyTestsRequest request)
    {
        _data.CopyTestsData(request.SourceDeviceId, request.SourceTestListId,
            request.TargetDeviceId, request.TargetTestListId);
        return Ok();
    }

    [HttpGet("{testId}/extra-options-schema")]
    public ActionResult<ExtraOptionsResponse> GetExtraOptionsSchema(int testId)
    {
        var test = _data.GetTestsDataByID(testId);
        if (test.ID == 0)
            return NotFound();

        var device = _data.GetDeviceByID(test.DeviceID);
        if (device == null)
            return NotFound();

        // A device class with no evaluator is not an error here; the response just reports the
        // options as unsupported.
        var evaluatorType = SupportedDevice.ResolveEvaluatorType(device.Class);
        if (evaluatorType == null)
            return Ok(new ExtraOptionsResponse { Supported = false });

        // The stored ExtraOptions are passed here, whereas UpdateExtraOptions asks for the schema
        // from the evaluator type alone.
        var schema = TestExtraOptionsSchemaHelper.GetSchema(evaluatorType, test.ExtraOptions);
        if (schema == null)
            return Ok(new ExtraOptionsResponse { Supported = false });

        return Ok(new ExtraOptionsResponse
        {
            Supported = true,
            EvaluatorName = evaluatorType.Name,
            Fields = schema
        });
    }

    [HttpPut("{testId}/extra-options")]
    public IActionResult UpdateExtraOptions(int testId, [FromBody] ExtraOptionsUpdateRequest request)
    {
        var test = _data.GetTestsDataByID(testId);
        if (test.ID == 0)
            return NotFound();

        var device = _data.GetDeviceByID(test.DeviceID);
        if (device == null)
            return NotFound();

        var evaluatorType = SupportedDevice.ResolveEvaluatorType(device.Class);
        if (evaluatorType == null)
            return BadRequest(new { error = "Device does not support extra options" });

        var schema = TestExtraOptionsSchemaHelper.GetSchema(evaluatorType);
        if (schema == null)
            return BadRequest(new { error = "Device does not support extra options" });

        var (validValues, errors) = ExtraOptionsValidation.ValidateValues(schema, request.Values);
        // A single invalid value rejects the whole request, and nothing is saved.
        if (errors.Count > 0)
            return BadRequest(new { errors });

        // Only entries returned by ValidateValues are copied into a nullable-value dictionary; the
        // previous ExtraOptions string is overwritten with their serialized form.
        var storedValues = new Dictionary<string, object?>();
        foreach (var kv in validValues)
            storedValues[kv.Key] = kv.Value;

        test.ExtraOptions = TestData.SerializeExtraOptions(storedValues);
        _data.SaveTestsData(test, false);

        return Ok(test);
    }
}

public record CopyTestsRequest(int SourceDeviceId, int SourceTestListId, int TargetDeviceId, int TargetTestListId);
