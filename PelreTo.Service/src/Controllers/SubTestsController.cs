/*
 * Creates, updates and deletes sub-tests through IDataAccessFacade for callers that meet the
 * SettingsTestsData policy. Update and delete first look the record up by ID, and a returned ID of
 * 0 is treated as not found.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using PelreTo.Facades;
using SubTest = PelreTo.DatabaseLayer.Models.SubTest;

namespace PelreTo.Controllers;

[ApiController]
[Route("api/[controller]")]
[Authorize(Policy = "SettingsTestsData")]
public class SubTestsController : ControllerBase
{
    private readonly IDataAccessFacade _data;

    public SubTestsController(IDataAccessFacade data)
    {
        _data = data;
    }

    [HttpPost]
    public ActionResult<SubTest> Create(SubTest subTest)
    {
        // Create passes true as the second argument to SaveSubTest, and Update passes false.
        var created = _data.SaveSubTest(subTest, true);
        return Ok(created);
    }

    [HttpPut("{id}")]
    public ActionResult<SubTest> Update(int id, SubTest subTest)
    {
        var existing = _data.GetSubTestsByID(id);
        if (existing.ID == 0) return NotFound();

        // The route ID replaces any ID in the body, so the record found above is the one that gets
        // saved.
        subTest.ID = id;
        var updated = _data.SaveSubTest(subTest, false);
        return Ok(updated);
    }

    [HttpDelete("{id}")]
    public IActionResult Delete(int id)
    {
        var subTest = _data.GetSubTestsByID(id);
        if (subTest.ID == 0) return NotFound();

        // The entity fetched above is passed, not only the ID.
        _data.DeleteSubTests(subTest);
        return NoContent();
    }
}
