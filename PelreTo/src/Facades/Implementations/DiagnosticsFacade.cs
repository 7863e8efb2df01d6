/*
 * Passes order-field and test-mapping diagnostics through to the static OrderDiagnosticsService.
 * Its one step of its own is to fetch the full LIS test list before a mapping check, and it does
 * this only when there are test IDs to check.
 */
using PelreTo.LisLayer.Models;
using PelreTo.Models;
using PelreTo.Services;
using System.Collections.Generic;

namespace PelreTo.Facades.Implementations;

/// <summary>
/// Implementation of IDiagnosticsFacade that wraps OrderDiagnosticsService.
/// Provides order field and test mapping diagnostics for troubleshooting.
/// </summary>
public sealed class DiagnosticsFacade : IDiagnosticsFacade
{
    /// <inheritdoc />
    public List<FieldDiagnostic> DiagnoseOrderFields(LisOrder order, string rawResponseBody)
    {
        return OrderDiagnosticsService.DiagnoseOrderFields(order, rawResponseBody);
    }

    /// <inheritdoc />
    public List<TestDiagnostic> DiagnoseTestMappings(
        List<string> lisTestIds,
        int? supportedDeviceId = null,
        int? testListId = null)
    {
        // Retrieve canonical test list only when needed
        var testList = lisTestIds?.Count > 0
            ? LISDataService.GetAllTests()
            : null;

        // A null or empty lisTestIds leaves testList null, because neither null nor 0 is greater
        // than 0, so no LIS test query runs.
        return OrderDiagnosticsService.DiagnoseTestMappings(
            lisTestIds,
            testList,
            supportedDeviceId,
            testListId);
    }

    /// <inheritdoc />
    public (int TotalFields, int MissingFields, int EmptyFields, int FieldsNotFoundInLis, int RawResponseUnavailable) GetFieldDiagnosticsSummary(
        List<FieldDiagnostic> diagnostics)
    {
        // The service's five counts are matched to these tuple names by position.
        return OrderDiagnosticsService.GetFieldDiagnosticsSummary(diagnostics);
    }

    /// <inheritdoc />
    public (int TotalTests, int MappedCount, int UnmappedCount, int EmptyCount) GetTestDiagnosticsSummary(
        List<TestDiagnostic> diagnostics)
    {
        // The same positional matching applies to the four test counts.
        return OrderDiagnosticsService.GetTestDiagnosticsSummary(diagnostics);
    }
}
