/*
 * Status of checking the mapping of one LIS test ID.
 */
using PelreTo.LisLayer.Models;

namespace PelreTo.Models;

public enum TestDiagnosticStatus
{
    Mapped,
    Unmapped,
    EmptyTestId
}
