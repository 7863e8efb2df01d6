/*
 * Shapes for choosing an order's tests to send. The options are init-only, so the shared Default
 * instance cannot be altered. A fresh result has no tests, an empty sample type and priority "R".
 */
using PelreTo.DatabaseLayer.Models;

namespace PelreTo.Models
{
    public class OrderTestResolutionOptions
    {
        public bool IncludeTestListIdFilter { get; init; } = true;
        public Func<TestData, bool>? CustomTestFilter { get; init; }
        public string? PriorityOverride { get; init; }
        public string? SampleTypeOverride { get; init; }

        public static OrderTestResolutionOptions Default { get; } = new();
    }

    public class OrderTestResolutionResult
    {
        public List<TestData> TestsToSend { get; set; } = new();
        /// <summary>
        /// Lookups ignore case, so "GLU" and "glu" count as one processed test.
        /// </summary>
        public HashSet<string> ProcessedLisTests { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        public string SampleType { get; set; } = "";
        public string Priority { get; set; } = "R";
    }
}
