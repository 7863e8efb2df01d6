using PelreTo.DatabaseLayer.Models;
using PelreTo.Enums.Logging;
using PelreTo.Models;
using System.Linq;

namespace PelreTo.Evaluators.ASTM.Nihonkohden;

/// <summary>
/// Nihonkohden MEK-7300K evaluator implementing ASTM E1394/E1381 protocol.
/// 
/// This evaluator extends the standard ASTM process for the Nihonkohden MEK-7300K device,
/// which supports group-capable test processing. The device can send both individual
/// analyte results and group-level combined results.
/// 
/// Key characteristics:
/// - Supports group-capable device (uses ResolveTestForGroupCapableDevice)
/// - Handles both individual analyte results and group-level combined results
/// - For group results: tests are resolved first with group check, then processed
/// 
/// Group-Capable Device:
/// - First checks if device code is a SubTest → process as group → ProcessDeviceResult("", value, sample, subTestCode)
/// - If not a SubTest → process as individual → ProcessDeviceResult(code, value, sample)
/// </summary>
public class MEK_7300K : ASTM, IGroupResultSupport
{
    /// <param name="analyzer">The analyzer configuration from the database.</param>
    public MEK_7300K(Analyzer analyzer) : base(analyzer)
    {
        LogVerbose(VerboseCategory.SessionLifecycle, "MEK_7300K evaluator initialized (ASTM protocol, group result support enabled)");
    }

    #region Device Specific Methods and Overrides

    /// <summary>
    /// Overrides the GetResult method to handle group-capable device result extraction.
    /// 
    /// The result record format typically is R with 5-7 fields: 
    /// - {'R', '1', '^^^41 10 K^X^N^^C^EN', '137.8', 'C', '11.00^9.0^9.5^11^10'} 
    /// - {'R', '1', '^^^41 T-CHO^X^N^^C^EN','DP192.800','C'}
    /// 
    /// PELRETO'S UNIFIED APPROACH:
    /// - Does NOT check Field 5 or pre-decide grouping
    /// - First resolves DeviceCode to TestData using ResolveTestForGroupCapableDevice()
    /// - Then checks if resolved test has SubTests:
    ///   * If test HAS SubTests → Group mode → ProcessDeviceResult("", value, sample, deviceCode)
    ///   * If test NO SubTests → Individual mode → ProcessDeviceResult(deviceCode, value, sample)
    /// 
    /// This means:
    /// - Field 5 value does not influence the logic decision
    /// - Tests determine their own processing mode based on database configuration
    /// - M7300 may have additional fields (7 fields) for extended information
    /// </summary>
    /// <param name="record">The result record string from the device</param>
    /// <returns>Result object with processed test result or invalid result if not configured</returns>
    protected override Result GetResult(string record)
    {
        LogVerbose(VerboseCategory.ResultProcessing, "MEK_7300K - Extracting result from ASTM result record");

        // Standard ASTM result structure: R with 5-6 fields, handles composed results
        var parts1 = record.Split('|');
        // Component 3 of field 2 is the device code; for "^^^41 10 K^X^N" it is "41 10 K", spaces
        // included.
        var parts13 = parts1[2].Split('^');
        var deviceCode = parts13[3];        // Standard device code position
        // Not trimmed, so values such as "DP192.800" reach result processing as sent.
        var resultValue = parts1[3];        // Standard result value position

        LogVerboseParsing("R", "Field2_Component3_DeviceCode", deviceCode);
        LogVerboseParsing("R", "Field3_ResultValue", resultValue);

        LogVerbose(VerboseCategory.TestMapping, $"Resolving test configuration for device code '{deviceCode}' (group-capable device)");

        // PelreTo's unified resolution: Does NOT use Field 5 to decide grouping
        var resolvedTest = ResolveTestForGroupCapableDevice(deviceCode, BarCode);
        if (resolvedTest == null)
        {
            LogVerbose(VerboseCategory.TestMapping, $"Test resolution failed: Device code '{deviceCode}' not configured");

            LogTestIgnored(deviceCode, "", "not configured", "", resultValue);
            return new Result { CanSave = false };
        }

        LogVerbose(VerboseCategory.TestMapping, $"Test resolved: DeviceCode={deviceCode} → Test={resolvedTest.Name} (ID={resolvedTest.ID})");

        // CHECK: Test-SubTest relationship determines grouping
        var hasSubTests = SubTest.GetSubTestsByTestID(resolvedTest.ID).Any(st => st.SubTestCode == deviceCode);
        var processingMode = hasSubTests ? "Group mode (subtest processing)" : "Individual mode (direct test)";

        LogVerbose(VerboseCategory.ResultProcessing, $"Processing mode: {processingMode} (HasSubTests={hasSubTests})");

        // An empty test code makes processing use the subtest code for group results.
        var result = hasSubTests ? ProcessDeviceResult("", resultValue, BarCode, deviceCode) : ProcessDeviceResult(deviceCode, resultValue, BarCode);

        LogVerbose(VerboseCategory.ResultProcessing, $"Result processed: TestCode={result.LisTestCode}, SubTestCode={result.LisSubTestCode}, CanSave={result.CanSave}");

        return result;
    }
    /// <summary>
    /// Gets the sample number from a test order record
    /// O|1|410||^^^41 10 K||||||||||Q|||||||||||||||||||||||||||||||||||||||||||
    /// </summary>
    /// <param name="message">The order record message</param>
    /// <returns>The sample number</returns>
    protected override string GetOrderSampleNumber(string message)
    {
        LogVerbose(VerboseCategory.OrderRequest, "MEK_7300K - Extracting sample number from order record");

        // The sample is the first component of field 2; for "O|1|410||..." it is "410".
        var sampleNumber = message.Split('|')[2].Split('^')[0].Trim();
        LogVerboseParsing("O", "Field2_Component0_SampleNumber", sampleNumber);
        LogVerbose(VerboseCategory.OrderRequest, "Sample number extracted: " + sampleNumber);

        return sampleNumber;
    }
    #endregion
}
