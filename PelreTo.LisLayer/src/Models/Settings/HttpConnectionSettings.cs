/*
 * Settings for the HTTP LIS driver, stored as JSON in LISDriverSettings.Connection. The endpoint
 * and token strings default to empty, and LocalAPIAddress to null.
 */
namespace PelreTo.LisLayer.Models.Settings;

public class HttpConnectionSettings
{
    public int? LocalAPIPort { get; set; }
    public string LocalAPIAddress { get; set; }

    public string LabTestsAPI { get; set; } = "";
    public string TransactionInfoAPI { get; set; } = "";
    public string ResultAPI { get; set; } = "";
    public string OrderCompletedAPI { get; set; } = "";
    public string BearerToken { get; set; } = "";
}
