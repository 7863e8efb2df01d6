using PelreTo.Models;
using PelreTo.Evaluators;

namespace PelreTo.DTOs
{
    /// <summary>Represents the extra options response data.</summary>
    public record ExtraOptionsResponse
    {
        public bool Supported { get; init; }
        public string EvaluatorName { get; init; } = "";
        public string SettingKey { get; init; } = "";
        public List<ExtraOptionField> Fields { get; init; } = new();
    }

    /// <summary>Represents an extra options update request.</summary>
    public record ExtraOptionsUpdateRequest
    {
        /// <summary>
        /// Values are untyped, so the receiver must convert each one; defaults to an empty
        /// dictionary rather than null.
        /// </summary>
        public Dictionary<string, object> Values { get; init; } = new();
    }
}
