/*
 * Outcome of checking one LIS order field's mapping and value.
 */
namespace PelreTo.Models;

public enum FieldDiagnosticStatus
{
    Ok,
    NoMapping,
    MappedFieldNotFound,
    EmptyValue,
    UsingDefault,
    RawResponseUnavailable
}
