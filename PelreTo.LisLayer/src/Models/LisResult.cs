/*
 * One result for a sample's test and sub-test, passed in lists to SaveResultsAsync.
 */
namespace PelreTo.LisLayer.Models;

public class LisResult
{
    public string SampleNumber { get; set; } = "";
    public string TestCode { get; set; } = "";
    public string SubTestCode { get; set; } = "";
    public string Result { get; set; } = "";
}
