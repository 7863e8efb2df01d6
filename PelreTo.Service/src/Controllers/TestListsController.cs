/*
 * Provides create, read, update and delete endpoints for test lists, each passing to
 * IDataAccessFacade and all gated by the SettingsDeviceTestLists policy. Create and update both go
 * through SaveTestList and differ only in the forceInsert flag.
 */
using PelreTo.DatabaseLayer.Models;
using PelreTo.Facades;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace PelreTo.Controllers;

[ApiController]
[Route("api/[controller]")]
[Authorize(Policy = "SettingsDeviceTestLists")]
public class TestListsController : ControllerBase
{
    private readonly IDataAccessFacade _data;

    public TestListsController(IDataAccessFacade data)
    {
        _data = data;
    }

    [HttpGet]
    public ActionResult<List<TestList>> GetAll() => _data.GetAllTestList();

    [HttpGet("{id}")]
    public ActionResult<TestList> GetById(int id)
    {
        var testList = _data.GetTestListByID(id);
        // A missing ID gives 404 instead of a 200 response with a null body.
        return testList == null ? NotFound() : Ok(testList);
    }

    [HttpGet("device/{deviceId}")]
    public ActionResult<List<TestList>> GetByDevice(int deviceId) =>
        _data.GetTestListByDeviceID(deviceId);

    [HttpPost]
    public ActionResult<TestList> Create(TestList testList)
    {
        var created = _data.SaveTestList(testList, forceInsert: true);
        // Returns 201, and its Location header points at GetById using the ID that was saved.
        return CreatedAtAction(nameof(GetById), new { id = created.ID }, created);
    }

    [HttpPut("{id}")]
    public ActionResult<TestList> Update(int id, TestList testList)
    {
        // The route ID replaces any ID in the body, so an update always targets the row named in
        // the URL.
        testList.ID = id;
        var updated = _data.SaveTestList(testList, forceInsert: false);
        return Ok(updated);
    }

    [HttpDelete("{id}")]
    public IActionResult Delete(int id)
    {
        // The list is loaded first so that an unknown ID gives 404, and because DeleteList takes
        // the entity rather than an ID.
        var testList = _data.GetTestListByID(id);
        if (testList == null) return NotFound();

        _data.DeleteList(testList);
        return NoContent();
    }
}
