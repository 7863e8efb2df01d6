/*
 * A test catalog entry returned by both test queries; every field is nullable.
 */
namespace PelreTo.LisLayer.Models;
public class LisTestData
{
    public string? ID { get; set; }
    public string? Name { get; set; }
    public string? Code { get; set; }

    public string? TestType { get; set; }
}
