using PelreTo.DatabaseLayer.Models;
using PelreTo.Enums.Logging;
using PelreTo.Models;
using System.Linq;
using System.Text;

namespace PelreTo.Evaluators.ASTM.Orphee;

/// <summary>
/// Orphee Mythic70 evaluator implementing ASTM protocol for RESULTS ONLY mode.
/// 
/// This evaluator extends the standard ASTM process for Orphee Mythic 70 devices that only
/// send results and do not support order transmission. The device operates in passive mode,
/// automatically transmitting test results without receiving orders.
/// 
/// Key characteristics:
/// - RESULTS ONLY mode - no order support
/// - AllowResultsWithoutOrders = true (enables result ingestion without explicit session)
/// - Group-capable device (uses ResolveTestForGroupCapableDevice)
/// 
/// Group-capable device handling:
/// - First checks if device code is a SubTest → process as group → ProcessDeviceResult("", value, sample, subTestCode)
/// - If not a SubTest → process as individual → ProcessDeviceResult(code, value, sample)
/// </summary>
public class Mythic70 : ASTM, IGroupResultSupport
{
    /// <param name="analyzer">The analyzer configuration from the database.</param>
    public Mythic70(Analyzer analyzer) : base(analyzer)
    {
        // Device name set for this analyzer type.
        DeviceName = "Mythic 70 04";
        // Lets results be stored for samples with no order sent from this system, since this
        // device never receives orders.
        AllowResultsWithoutOrders = true;
        LogVerbose(VerboseCategory.SessionLifecycle, "Mythic70 evaluator initialized (ASTM protocol - RESULTS ONLY, no order support)");
    }

    #region Overrides Methods

    /// <summary>
    /// Latin-1 maps every byte to one character, so non-ASCII bytes in names or units come through
    /// unchanged instead of turning into '?'.
    /// </summary>
    public override Encoding MessageEncoding => Encoding.Latin1;

    ///<summary>
    /// Overrides the GetResult method to handle group-capable devices with RESULTS ONLY protocol.
    /// 
    /// The result record format is:  {'R', '1', 'ID^GLU^^N^^^', '199', 'INTEG'}
    /// Field 1: Record Type = 'R'
    /// Field 2 Component 3: DeviceCode
    /// Field 3: Result Value ('199')
    /// Field 5: Test/Subtest Flag ('INTEG' or other value)
    /// 
    /// PELRETO'S UNIFIED APPROACH:
    /// - Does NOT check Field 5 or pre-decide grouping
    /// - First resolves DeviceCode to TestData using ResolveTestForGroupCapableDevice()
    /// - Then checks if resolved test has SubTests:
    ///   * If test HAS SubTests → Group mode → ProcessDeviceResult("", value, sample, deviceCode)
    ///   * If test NO SubTests → Individual mode → ProcessDeviceResult(deviceCode, value, sample)
    /// 
    /// This means:
    /// - RESULTS ONLY: Device only sends results, no order transmission
    /// - Field 5 value does not influence the logic decision
    /// - Tests determine their own processing mode based on database configuration
    /// - No order needed: AllowResultsWithoutOrders = true handles result ingestion
    /// </summary>
    /// <param name="record">The result record string from the device</param>
    /// <returns>Result object with processed test result or invalid result if not configured</returns>
    protected override Result GetResult(string record)
    {
        LogVerbose(VerboseCategory.ResultProcessing, "Mythic70 - Extracting result from ASTM result record");

        // Standard ASTM result structure
        var parts1 = record.Split('|');
        // Component 3 of field 2 is the device code; for "ID^GLU^^N^^^" that is "N". Fewer than
        // four components throw.
        var parts13 = parts1[2].Split('^');
        var deviceCode = parts13[3];        // Standard device code position (Component 3)
        var resultValue = parts1[3].Trim(); // Standard result value position (Field 3)

        LogVerboseParsing("R", "Field2_Component3_DeviceCode", deviceCode);
        LogVerboseParsing("R", "Field3_ResultValue", resultValue);

        LogVerbose(VerboseCategory.TestMapping, $"Resolving test configuration for device code '{deviceCode}' (group-capable device)");

        // PelreTo's unified resolution: Does NOT use Field 5 to decide grouping
        var resolvedTest = ResolveTestForGroupCapableDevice(deviceCode, BarCode);
        // Unmapped codes return a result that cannot be saved instead of null, so the caller logs
        // them as ignored.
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

        // In group mode the test code is left empty so the result is credited by subtest code;
        // otherwise the device code is the test code.
        var result = hasSubTests ? ProcessDeviceResult("", resultValue, BarCode, deviceCode) : ProcessDeviceResult(deviceCode, resultValue, BarCode);

        LogVerbose(VerboseCategory.ResultProcessing, $"Result processed: TestCode={result.LisTestCode}, SubTestCode={result.LisSubTestCode}, CanSave={result.CanSave}");

        return result;
    }

    #endregion


}
