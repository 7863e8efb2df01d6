/*
 * Variants of the SQL Server LIS driver; the only member is also the default value.
 */
namespace PelreTo.LisLayer.Models;

public enum SQLServerDriverType
{
    DigitalSoftInfinity,
}
