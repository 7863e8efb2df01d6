/*
 * Plain data records exchanged by the service: credentials in and a token out for a session, an
 * analyzer's id and name, an order lookup with its raw body and mapping diagnostics, and a batch
 * of results to save. Each string, list and nested object starts empty or newly built, so a member
 * left unset is not null.
 */
using PelreTo.LisLayer.Models;

namespace PelreTo.DTOs
{
    public record OverflowSessionRequest
    {
        public string Username { get; init; } = "";
        public string Password { get; init; } = "";
    }
    public record OverflowSessionResponse
    {
        public string Token { get; init; } = "";
        public string UserName { get; init; } = "";
        /// <summary>
        /// Token lifetime in minutes; zero when not set.
        /// </summary>
        public int ExpiresInMinutes { get; init; }
    }
    public record OverflowAnalyzerDto
    {
        public int Id { get; init; }
        public string Name { get; init; } = "";
    }

    public record GetOrderResponse
    {
        public LisOrder Order { get; init; } = new();
        /// <summary>
        /// Body text kept next to the parsed order.
        /// </summary>
        public string RawResponseBody { get; init; } = "";
        public List<TestDisplayRowDto> TestDisplayRows { get; init; } = [];
        public TestMappingSummary TestMappingSummary { get; init; } = new();
        public List<Models.FieldDiagnostic> FieldDiagnostics { get; init; } = [];
        public FieldMappingSummary FieldMappingSummary { get; init; } = new();
    }

    public record SaveResultRequest
    {
        public List<LisResult> Results { get; init; } = [];
        public string DeviceName { get; init; } = "";
        public string SessionId { get; init; } = "";
    }
}
