/*
 * An order returned by GetOrderBySampleNumberAsync; every property starts non-null, as empty
 * strings, a blank Patient and an empty test list.
 */
using PelreTo.LisLayer.Models.LIS;

namespace PelreTo.LisLayer.Models;

public class LisOrder
{
    public string SampleNumber { get; set; } = "";
    public Patient Patient { get; set; } = new Patient();
    public string TransactionDate { get; set; } = "";
    public string SampleType { get; set; } = "";
    public string DeviceName { get; set; } = "";
    public string Priority { get; set; } = "";
    public List<string> Tests { get; set; } = new List<string>();
}
