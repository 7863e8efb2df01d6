/*
 * Serves order-field and test-mapping diagnostics to authenticated callers. Two endpoints run the
 * diagnostics facade and summarise its results in the same request. The two summary endpoints
 * recount a diagnostics list the client posts back, so counts can be rebuilt without running
 * diagnostics again. The facade does all analysis and counting; this controller only shapes the
 * tuples into response DTOs and, for order fields, a readable summary line.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using PelreTo.DTOs;
using PelreTo.Facades;
using PelreTo.Models;

namespace PelreTo.Controllers;

[ApiController]
[Route("api/diagnostics")]
[Authorize]
public class DiagnosticsController : ControllerBase
{
    private readonly IDiagnosticsFacade _diagnostics;

    public DiagnosticsController(IDiagnosticsFacade diagnostics)
    {
        _diagnostics = diagnostics;
    }

    [HttpPost("order-fields")]
    public ActionResult<DiagnoseOrderFieldsResponse> DiagnoseOrderFields(
        [FromBody] DiagnoseOrderFieldsRequest request)
    {
        // The summary call below takes this returned list, so it must run after this one; both
        // parts of the response then describe the same diagnostics.
        var diagnostics = _diagnostics.DiagnoseOrderFields(request.Order, request.RawResponseBody);
        var (totalIssues, noMappings, emptyValues, fieldNotFound, rawUnavailable) =
            _diagnostics.GetFieldDiagnosticsSummary(diagnostics);

        string? summaryText;
        // The Count check matters because All returns true on an empty sequence. Without it, an
        // order with no diagnostics would be reported as fully mapped. An empty list instead falls
        // into the else branch and gets an empty summary text.
        if (diagnostics.Count > 0 && diagnostics.All(d => d.Status == FieldDiagnosticStatus.Ok))
        {
            summaryText = "All fields mapped correctly";
        }
        else
        {
            var issues = new List<string>();
            if (noMappings > 0) issues.Add($"{noMappings} not mapped");
            if (emptyValues > 0) issues.Add($"{emptyValues} empty");
            if (fieldNotFound > 0) issues.Add($"{fieldNotFound} field missing");
            // Example: 2 unmapped fields and 1 empty value give "N field(s) need attention: 2 not
            // mapped, 1 empty", where N is the facade's totalIssues. rawUnavailable is not listed,
            // so a result whose only problems are raw-unavailable fields ends with an empty
            // string.
            summaryText = issues.Count > 0
                ? $"{totalIssues} field(s) need attention: {string.Join(", ", issues)}"
                : "";
        }

        return Ok(new DiagnoseOrderFieldsResponse
        {
            Diagnostics = diagnostics,
            Summary = new FieldMappingSummary
            {
                TotalIssues = totalIssues,
                NoMappings = noMappings,
                EmptyValues = emptyValues,
                FieldNotFound = fieldNotFound,
                RawUnavailable = rawUnavailable,
                SummaryText = summaryText
            }
        });
    }

    [HttpPost("test-mappings")]
    public ActionResult<DiagnoseTestMappingsResponse> DiagnoseTestMappings(
        [FromBody] DiagnoseTestMappingsRequest request)
    {
        var diagnostics = _diagnostics.DiagnoseTestMappings(
            request.LisTestIds, request.SupportedDeviceId, request.TestListId);
        // Counts come from the list just returned, so Total, Mapped, Unmapped and EmptyIds always
        // match the Diagnostics in this response.
        var (total, mapped, unmapped, emptyIds) = _diagnostics.GetTestDiagnosticsSummary(diagnostics);

        return Ok(new DiagnoseTestMappingsResponse
        {
            Diagnostics = diagnostics,
            Summary = new TestMappingSummary
            {
                Total = total,
                Mapped = mapped,
                Unmapped = unmapped,
                EmptyIds = emptyIds
            }
        });
    }

    [HttpPost("order-fields/summary")]
    public ActionResult<object> GetFieldDiagnosticsSummary(
        [FromBody] FieldDiagnosticsSummaryRequest request)
    {
        // Nothing is looked up again: the counts reflect only the list the client posted, whatever
        // it contains.
        var (totalIssues, noMappings, emptyValues, fieldNotFound, rawUnavailable) =
            _diagnostics.GetFieldDiagnosticsSummary(request.Diagnostics);

        return Ok(new
        {
            totalIssues,
            noMappings,
            emptyValues,
            fieldNotFound,
            rawUnavailable
        });
    }

    [HttpPost("test-mappings/summary")]
    public ActionResult<object> GetTestDiagnosticsSummary(
        [FromBody] TestDiagnosticsSummaryRequest request)
    {
        var (total, mapped, unmapped, emptyIds) =
            _diagnostics.GetTestDiagnosticsSummary(request.Diagnostics);

        // The anonymous object serialises with the tuple element names as its property names,
        // matching the field summary endpoint's style.
        return Ok(new
        {
            total,
            mapped,
            unmapped,
            emptyIds
        });
    }
}
