/*
 * Exposes a laboratory information system (LIS) over HTTP by passing each request to the LIS and
 * diagnostics facades and turning their results into HTTP responses. Read and refresh endpoints
 * for the test catalogue and the order, result and processed calls map facade exceptions to 502,
 * while the settings endpoints map them to 500. The order lookup also joins the order's test IDs
 * against stored mappings and can add field-level diagnostics, building the response step by step
 * with record copies. Every endpoint needs an authenticated caller, and some add a named policy on
 * top.
 */
using PelreTo.Facades;
using PelreTo.DTOs;
using PelreTo.Models;
using PelreTo.Services;
using PelreTo.LisLayer.Models;
using PelreTo.LisLayer.Models.Settings;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace PelreTo.Controllers;

/// <summary>
/// LIS API token bilan himoyalangan — faqat dastur orqali chaqirish mumkin.
/// </summary>
[ApiController]
[Route("api/lis")]
[Authorize]
public class LisController : ControllerBase
{
    /// <summary>
    /// Holds the LIS facade, which serves every LIS data and settings call in this controller.
    /// </summary>
    private readonly ILISFacade _lis;
    /// <summary>
    /// Holds the diagnostics facade, used only by GetOrder to check test and field mappings.
    /// </summary>
    private readonly IDiagnosticsFacade _diagnostics;

    /// <summary>
    /// Both facades come from dependency injection and are stored unchanged; the controller keeps
    /// no other state.
    /// </summary>
    public LisController(ILISFacade lis, IDiagnosticsFacade diagnostics)
    {
        _lis = lis;
        _diagnostics = diagnostics;
    }

    /// <summary>
    /// Is test environment available (test LIS settings have a connection). Does not call external LIS API.
    /// </summary>
    [HttpGet("test-environment/available")]
    [Authorize(Policy = "LISTest")]
    public ActionResult<object> IsTestEnvironmentAvailable()
    {
        // Any failure, including one thrown while reading settings, is reported as "not available"
        // with 200 OK rather than as an error status.
        try
        {
            var settings = _lis.GetTestDriverTypeSettings();
            // Counts as configured only when settings exist and Connection is a non-empty string;
            // a whitespace-only Connection still counts.
            var configured = settings != null && !string.IsNullOrEmpty(settings.Connection);
            return Ok(new { availability = configured });
        }
        catch
        {
            return Ok(new { availability = false });
        }
    }

    /// <summary>
    /// LIS dan barcha testlar ro'yxati (UI'da testlar tanlash uchun).
    /// </summary>
    [HttpGet("tests")]
    [Authorize(Policy = "LISTest")]
    public ActionResult<List<LisTestData>> GetAllTests([FromQuery] bool useTestEnvironment = false)
    {
        try
        {
            var tests = _lis.GetAllTests(useTestEnvironment);
            return Ok(tests);
        }
        catch (Exception ex)
        {
            // 502 marks the failure as coming from the upstream LIS side, and the exception
            // message is passed to the caller as-is.
            return StatusCode(502, new { error = ex.Message });
        }
    }

    /// <summary>
    /// Takes the filter from the JSON body and the environment switch from the query string;
    /// failures map to 502 as in GetAllTests.
    /// </summary>
    [HttpPost("tests/filter")]
    [Authorize(Policy = "LISTest")]
    public ActionResult<List<LisTestData>> GetTestsByFilter(
        [FromBody] TestWhere where,
        [FromQuery] bool useTestEnvironment = false)
    {
        try
        {
            var tests = _lis.GetLisTestDataByFilter(where, useTestEnvironment);
            return Ok(tests);
        }
        catch (Exception ex)
        {
            return StatusCode(502, new { error = ex.Message });
        }
    }

    /// <summary>LIS test qidiruv rejimi va cache TTL (sekund).</summary>
    [HttpGet("tests/search-mode")]
    [Authorize(Policy = "LISTest")]
    public ActionResult<object> GetTestSearchMode()
    {
        // Has no try/catch, so an exception from either facade call reaches the ASP.NET Core
        // pipeline instead of becoming a 502.
        return Ok(new { mode = _lis.GetLisTestSearchMode(), cacheTtlSeconds = _lis.GetLisTestsCacheTtlSeconds() });
    }

    /// <summary>
    /// LIS listini tashqi LIS API dan yangilab qaytaradi (cache ni majburiy refresh).
    /// </summary>
    [HttpPost("tests/cache/refresh")]
    [Authorize(Policy = "LISTest")]
    public ActionResult<List<LisTestData>> RefreshTestsCache([FromQuery] bool useTestEnvironment = false)
    {
        try
        {
            // The refreshed list is returned directly, so the caller gets the new data without
            // issuing a second GET.
            var tests = _lis.RefreshTestsCache(useTestEnvironment);
            return Ok(tests);
        }
        catch (Exception ex)
        {
            return StatusCode(502, new { error = ex.Message });
        }
    }

    /// <summary>
    /// Get order by sample number. Returns order and raw LIS JSON for download.
    /// Optionally runs field diagnostics when RunFieldDiagnostics=true.
    /// Request body: { "sampleNumber": "string", "allTests": bool, "runFieldDiagnostics": bool, optional "deviceName": "string", optional "sessionId": "string" }
    /// </summary>
    [HttpPost("order")]
    public ActionResult<GetOrderResponse> GetOrder([FromBody] GetOrderRequest request)
    {
        try
        {
            // Returns the parsed order together with the raw response body, so the raw JSON can be
            // offered for download next to the mapped order.
            var (order, rawResponseBody) = _lis.GetOrderWithRawResponse(
                request.SampleNumber,
                request.AllTests,
                request.DeviceName,
                request.SessionId);

            // Starts with only the order and raw body; the diagnostic sections are added later
            // through with-expressions, each of which makes a new record copy.
            var response = new GetOrderResponse
            {
                Order = order,
                RawResponseBody = rawResponseBody
            };

            // Test mapping diagnostics (always when order has tests)
            if (order?.Tests != null && order.Tests.Count > 0)
            {
                // Null, empty and whitespace IDs are dropped before diagnosis, so an order whose
                // tests are all blank skips the whole mapping block.
                var lisTestIds = order.Tests.Where(id => !string.IsNullOrWhiteSpace(id)).ToList();
                if (lisTestIds.Count > 0)
                {
                    // Qator bo'yicha holat: qaysi test ID mapping bor / yo'q
                    var testDiags = _diagnostics.DiagnoseTestMappings(lisTestIds);
                    // Summary counts come from the diagnostics service and are not derived from
                    // the display rows built below, so the two can differ.
                    var (total, mapped, unmapped, emptyIds) = _diagnostics.GetTestDiagnosticsSummary(testDiags);

                    // UI uchun: faqat havola (LIS_Test_ID, LIS_Code, LIS_Test_Name, HostCode, TestListName, DeviceName)
                    var allMappingsByLisId = OrderDiagnosticsService.BatchGetAllTestMappings(lisTestIds)
                        .Where(m => !string.IsNullOrEmpty(m.LISTestID))
                        .ToLookup(m => m.LISTestID!);
                    // One display row per mapping per order entry, or a single Unmapped row when
                    // no mapping matches.
                    var testDisplayRows = new List<TestDisplayRowDto>();
                    // Loops over the unfiltered order.Tests, so blank entries and duplicates still
                    // get rows; for example, tests ["A", "A"] with two mappings for "A" yield four
                    // rows.
                    foreach (var lisTestIdEntry in order.Tests)
                    {
                        // A null entry becomes "", and because the lookup leaves out mappings with
                        // an empty LISTestID, it always ends in an Unmapped row.
                        var lisTestId = lisTestIdEntry ?? "";
                        // A lookup returns an empty sequence for a missing key instead of
                        // throwing, which sends unknown IDs to the else branch.
                        var matches = allMappingsByLisId[lisTestId].ToList();
                        if (matches.Count > 0)
                        {
                            // Bitta LIS ID ga bir nechta host test mapping bo'lishi mumkin — hammasi jadvalda
                            foreach (var data in matches)
                            {
                                testDisplayRows.Add(new TestDisplayRowDto
                                {
                                    LisTestId = lisTestId,
                                    LisCode = data.Code ?? "",
                                    LisTestName = data.Name ?? lisTestId,
                                    HostCode = data.Code ?? "",
                                    TestListName = data.TestListName ?? "",
                                    DeviceName = data.DeviceName ?? "",
                                    IsMapped = true,
                                    MappingStatus = "Mapped"
                                });
                            }
                        }
                        else
                        {
                            // Unmapped rows use the raw LIS ID as the display name, so the table
                            // still shows which ID had no mapping.
                            testDisplayRows.Add(new TestDisplayRowDto
                            {
                                LisTestId = lisTestId,
                                LisCode = "",
                                LisTestName = lisTestId,
                                HostCode = "",
                                TestListName = "",
                                DeviceName = "",
                                IsMapped = false,
                                MappingStatus = "Unmapped"
                            });
                        }
                    }

                    // The rows and the mapping summary are attached together, so a response has
                    // either both or neither.
                    response = response with
                    {
                        TestDisplayRows = testDisplayRows,
                        TestMappingSummary = new TestMappingSummary
                        {
                            Total = total,
                            Mapped = mapped,
                            Unmapped = unmapped,
                            EmptyIds = emptyIds
                        }
                    };
                }
            }

            // Field diagnostics run only when the caller asks for them, and they run on their own
            // even if the order had no tests.
            if (request.RunFieldDiagnostics)
            {
                // Receives the raw body as well as the parsed order, so the diagnostics can look
                // at fields in the original LIS JSON.
                var diagnostics = _diagnostics.DiagnoseOrderFields(order!, rawResponseBody);
                var (total, noMappings, emptyValues, fieldNotFound, rawUnavailable) = _diagnostics.GetFieldDiagnosticsSummary(diagnostics);

                string summaryText;
                // An empty diagnostics list does not count as all OK; it falls through to the else
                // branch and, with all counts at zero, ends up as "".
                if (diagnostics.Count > 0 && diagnostics.All(d => d.Status == FieldDiagnosticStatus.Ok))
                    summaryText = "All fields mapped correctly";
                else
                {
                    // Only not-mapped, empty and missing-field counts are named; rawUnavailable is
                    // left out, so issues of only that kind give an empty summary text.
                    var parts = new List<string>();
                    if (noMappings > 0) parts.Add($"{noMappings} not mapped");
                    if (emptyValues > 0) parts.Add($"{emptyValues} empty");
                    if (fieldNotFound > 0) parts.Add($"{fieldNotFound} field missing");
                    // Example: total 3, noMappings 2, emptyValues 1, fieldNotFound 0 gives "3
                    // field(s) need attention: 2 not mapped, 1 empty".
                    summaryText = parts.Count > 0
                        ? $"{total} field(s) need attention: {string.Join(", ", parts)}"
                        : "";
                }

                response = response with
                {
                    FieldDiagnostics = diagnostics,
                    FieldMappingSummary = new FieldMappingSummary
                    {
                        TotalIssues = total,
                        NoMappings = noMappings,
                        EmptyValues = emptyValues,
                        FieldNotFound = fieldNotFound,
                        RawUnavailable = rawUnavailable,
                        SummaryText = summaryText
                    }
                };
            }

            return Ok(response);
        }
        catch (Exception ex)
        {
            // Any exception in the lookup or the diagnostics steps throws away the partly built
            // response and returns only the error message.
            return StatusCode(502, new { error = ex.Message });
        }
    }

    /// <summary>
    /// Send analyzer results back to LIS.
    /// Request body: { "results": { ... }, optional "deviceName": "string", optional "sessionId": "string" }
    /// </summary>
    [HttpPost("results")]
    public IActionResult SaveResult([FromBody] SaveResultRequest request)
    {
        try
        {
            // Device name and session ID are passed with the results; the request body gives them
            // as optional.
            _lis.SaveResult(request.Results, request.DeviceName, request.SessionId);
            return Ok(new { message = "Results saved." });
        }
        catch (Exception ex)
        {
            return StatusCode(502, new { error = ex.Message });
        }
    }

    /// <summary>
    /// Set order as processed in LIS.
    /// Request body: { "sampleNumber": "string", "tests": ["id1", "id2"] }
    /// </summary>
    [HttpPost("order/processed")]
    public IActionResult SetOrderAsProcessed([FromBody] SetProcessedRequest request)
    {
        try
        {
            // The body may also carry DeviceName and SessionId; both are passed through along with
            // the sample number and the test list.
            _lis.SetOrderAsProcessed(request.SampleNumber, request.Tests, request.DeviceName, request.SessionId);
            return Ok(new { message = "Order marked as processed." });
        }
        catch (Exception ex)
        {
            return StatusCode(502, new { error = ex.Message });
        }
    }

    /// <summary>LIS settingslari {Connection, Name}.</summary>
    [HttpGet("settings")]
    [Authorize(Policy = "SettingsConnectionLis")]
    public ActionResult<LISDriverSettings> GetSettings()
    {
        try
        {
            return Ok(_lis.GetDriverTypeSettings());
        }
        catch (Exception ex)
        {
            // Settings failures map to 500, not 502, which sets local configuration errors apart
            // from errors in LIS calls.
            return StatusCode(500, new { error = ex.Message });
        }
    }

    /// <summary>LIS test settingslari — UI dagi Test Environment bloki uchun.</summary>
    [HttpGet("settings/test")]
    [Authorize(Policy = "SettingsConnectionLis")]
    public ActionResult<LISDriverSettings> GetTestSettings()
    {
        try
        {
            // Returns whatever the facade returns, including a null value, with 200 OK;
            // IsTestEnvironmentAvailable treats null as not configured.
            return Ok(_lis.GetTestDriverTypeSettings());
        }
        catch (Exception ex)
        {
            return StatusCode(500, new { error = ex.Message });
        }
    }

    /// <summary>Write LIS settings.</summary>
    [HttpPut("settings")]
    [Authorize(Policy = "SettingsConnectionLis")]
    public IActionResult SaveSettings([FromBody] LISDriverSettings settings)
    {
        try
        {
            // The body is passed unchanged to the facade; this method does no checking of its own
            // before saving.
            _lis.SaveDriverTypeSettings(settings);
            return Ok(new { message = "Settings saved." });
        }
        catch (Exception ex)
        {
            return StatusCode(500, new { error = ex.Message });
        }
    }

    /// <summary>LIS test settingslari yozish.</summary>
    [HttpPut("settings/test")]
    [Authorize(Policy = "SettingsConnectionLis")]
    public IActionResult SaveTestSettings([FromBody] LISDriverSettings settings)
    {
        try
        {
            // Writes only the test-environment settings, which IsTestEnvironmentAvailable and the
            // useTestEnvironment switches of other endpoints rely on.
            _lis.SaveTestDriverTypeSettings(settings);
            return Ok(new { message = "Test settings saved." });
        }
        catch (Exception ex)
        {
            return StatusCode(500, new { error = ex.Message });
        }
    }

}
