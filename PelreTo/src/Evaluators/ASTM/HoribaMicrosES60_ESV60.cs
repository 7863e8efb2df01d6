/*
 * Turns ASTM result records into Result objects. The device code is component 3 of field 2 and the
 * value is field 3, taken as is. The device code is resolved to a configured test first. If one of
 * that test's sub-tests has the same code, the value is stored as a group sub-test result;
 * otherwise it is stored as an individual test result.
 */
using PelreTo.DatabaseLayer.Models;
using PelreTo.Enums.Logging;
using PelreTo.LisLayer.Models.LIS;
using PelreTo.Models;
using System.Linq;

namespace PelreTo.Evaluators.ASTM;

/// <summary>
/// HoribaMicrosES60_ESV60 evaluator - ASTM protocol implementation.
///
/// This analyzer uses ASTM (not HL7). It extends the ASTM base class
/// and overrides ASTM-specific parsing methods.
/// Supports group result mode via IGroupResultSupport interface for subtest-level results.
/// </summary>
public class HoribaMicrosES60_ESV60 : ASTM, IGroupResultSupport
{
    public HoribaMicrosES60_ESV60(Analyzer analyzer) : base(analyzer)
    {
        DeviceName = "Horiba";
        LogVerbose(VerboseCategory.SessionLifecycle, $"HoribaMicrosES60_ESV60 evaluator initialized (ASTM protocol, group result support enabled)");
    }

    protected override Result GetResult(string record)
    {
        LogVerbose(VerboseCategory.ResultProcessing, $"HoribaMicrosES60_ESV60 - Extracting result from ASTM result record");

        var fields = record.Split('|');
        // For "^^^WBC^" this gives "WBC". Fewer than four '^' components throw
        // IndexOutOfRangeException.
        var deviceFields = fields[2].Split('^');
        var deviceCode = deviceFields[3];
        // The value is not trimmed or split, so any '^' components stay in the stored value.
        var resultValue = fields[3];

        LogVerboseParsing("R", "Field2_Component3_DeviceCode", deviceCode);
        LogVerboseParsing("R", "Field3_ResultValue", resultValue);

        LogVerbose(VerboseCategory.TestMapping, $"Resolving test configuration for device code '{deviceCode}' (group-capable device)");

        var resolvedTest = ResolveTestForGroupCapableDevice(deviceCode, BarCode);
        if (resolvedTest == null)
        {
            LogVerbose(VerboseCategory.TestMapping, $"Test resolution failed: Device code '{deviceCode}' not configured");
            LogTestIgnored(deviceCode, "", "not configured", "", resultValue);
            // An unconfigured code gives a Result with CanSave false, so nothing is saved for it.
            return new Result { CanSave = false };
        }

        LogVerbose(VerboseCategory.TestMapping, $"Test resolved: DeviceCode={deviceCode} → Test={resolvedTest.Name} (ID={resolvedTest.ID})");

        // Group mode is chosen only when a sub-test code of the resolved test equals the device
        // code exactly (case-sensitive).
        var hasSubTestMatch = SubTest.GetSubTestsByTestID(resolvedTest.ID).Any(st => st.SubTestCode == deviceCode);
        var processingMode = hasSubTestMatch ? "Group mode (subtest processing)" : "Individual mode (direct test)";
        LogVerbose(VerboseCategory.ResultProcessing, $"Processing mode: {processingMode} (HasSubTests={hasSubTestMatch})");

        // In group mode the test code is empty and the device code is passed as the sub-test code.
        var result = hasSubTestMatch
            ? ProcessDeviceResult("", resultValue, BarCode, deviceCode)
            : ProcessDeviceResult(deviceCode, resultValue, BarCode);

        LogVerbose(VerboseCategory.ResultProcessing, $"Result processed: TestCode={result.LisTestCode}, SubTestCode={result.LisSubTestCode}, CanSave={result.CanSave}");

        return result;
    }
}
