/*
 * Plain data holders for diagnostics: a maintenance schedule with an optional last run time and a
 * required next run time, plus one row type per checked field and one per checked test. Their
 * string properties start empty rather than null, except the nullable MappedTo.
 */
using System;
using PelreTo.DatabaseLayer.Models;

namespace PelreTo.Models
{
    public class LogMaintenanceInfo
    {
        public DateTime? LastRunAt { get; set; }
        public DateTime NextRunAt { get; set; }
    }
    public class FieldDiagnostic
    {
        public string FieldName { get; set; } = "";
        public string Value { get; set; } = "";
        public string Description { get; set; } = "";
        public string? MappedTo { get; set; }
        public FieldDiagnosticStatus Status { get; set; }
    }

    public class TestDiagnostic
    {
        public string LisTestId { get; set; } = "";
        public string LisTestName { get; set; } = "";
        public string LisCode { get; set; } = "";
        public string LisTestType { get; set; } = "";
        public string DeviceCode { get; set; } = "";
        public string DeviceName { get; set; } = "";
        public string MappedTestName { get; set; } = "";
        public bool HasMapping { get; set; }
        public string Description { get; set; } = "";
        public TestDiagnosticStatus Status { get; set; }
    }

}
