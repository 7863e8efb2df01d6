/*
 * Accepts an uploaded JSON file of name translation records, checks it, and passes the parsed list
 * to NameTranslation.UploadDataList. The checks run in this order: the file is present and
 * non-empty, the name ends in .json, the content parses, and there is at least one record. Each
 * failed check returns 400 with an error object, and a failure while storing returns 500 with the
 * exception message.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System.Text.Json;
using PelreTo.DatabaseLayer.Models;

namespace PelreTo.Controllers;

[ApiController]
[Route("api/name-translation")]
[Authorize(Policy = "NameTranslation")]
public class NameTranslationController : ControllerBase
{
    [HttpPost("upload")]
    [RequestSizeLimit(10_000_000)] // 10 MB limit
    [Consumes("multipart/form-data")]
    public async Task<ActionResult> Upload([FromForm] IFormFile? file)
    {
        if (file == null || file.Length == 0)
        {
            return BadRequest(new { error = "No file uploaded" });
        }

        // Only the file name is checked here; the content is checked when the deserializer below
        // parses it.
        if (!file.FileName.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
        {
            return BadRequest(new { error = "Only JSON files are accepted" });
        }

        List<NameTranslation>? data;
        try
        {
            using var stream = file.OpenReadStream();
            // Case-insensitive matching lets keys such as "name" or "NAME" fill the same property.
            data = await JsonSerializer.DeserializeAsync<List<NameTranslation>>(stream, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            });
        }
        catch (JsonException)
        {
            return BadRequest(new { error = "Invalid JSON format" });
        }

        // A body of literal null deserializes to a null list and "[]" to an empty one; both are
        // rejected.
        if (data == null || data.Count == 0)
        {
            return BadRequest(new { error = "JSON file contains no records" });
        }

        try
        {
            // The synchronous upload is wrapped in Task.Run so the action can await it, and any
            // exception it throws surfaces in the catch below.
            await Task.Run(() => NameTranslation.UploadDataList(data));
            return Ok(new { count = data.Count });
        }
        catch (Exception ex)
        {
            return StatusCode(500, new { error = "Failed to upload translations: " + ex.Message });
        }
    }
}
