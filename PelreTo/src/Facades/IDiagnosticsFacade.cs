using PelreTo.LisLayer.Models;
using PelreTo.Models;

namespace PelreTo.Facades
{
    /// <summary>
    /// Facade for LIS mapping diagnostics.
    /// Provides field-level and test-level mapping health checks.
    /// </summary>
    public interface IDiagnosticsFacade
    {
        /// <summary>
        /// Diagnoses all order fields for mapping and value issues.
        /// </summary>
        /// <param name="order">Parsed LIS order.</param>
        /// <param name="rawResponseBody">Raw HTTP response body, or null if unavailable.</param>
        /// <returns>List of field diagnostics.</returns>
        List<FieldDiagnostic> DiagnoseOrderFields(
            LisOrder order,
            string? rawResponseBody);

        /// <summary>
        /// Diagnoses test ID mapping issues by checking database mappings.
        /// </summary>
        /// <param name="lisTestIds">LIS test IDs from the order.</param>
        /// <param name="supportedDeviceId">Device ID for mapping lookup.</param>
        /// <param name="testListId">Test list ID for mapping lookup.</param>
        /// <returns>List of test mapping diagnostics.</returns>
        List<TestDiagnostic> DiagnoseTestMappings(
            List<string> lisTestIds,
            int? supportedDeviceId = null,
            int? testListId = null);

        /// <summary>
        /// Gets field diagnostic summary counts.
        /// </summary>
        (int TotalFields, int MissingFields, int EmptyFields, int FieldsNotFoundInLis, int RawResponseUnavailable) GetFieldDiagnosticsSummary(
            List<FieldDiagnostic> diagnostics);

        /// <summary>
        /// Gets test diagnostic summary counts.
        /// </summary>
        (int TotalTests, int MappedCount, int UnmappedCount, int EmptyCount) GetTestDiagnosticsSummary(
            List<TestDiagnostic> diagnostics);
    }
}
