using PelreTo.DatabaseLayer.Models;
using PelreTo.Enums.Logging;
using PelreTo.Models;

namespace PelreTo.Evaluators.ASTM;

/// <summary>
/// Beckman-DxH 500 evaluator - ASTM protocol implementation.
///
/// This analyzer uses ASTM (not HL7). It extends the ASTM base class
/// and overrides ASTM-specific parsing methods.
/// Supports group result mode: sends sub-test code instead of individual test code.
/// </summary>
internal class Beckman_DxH_500 : ASTM, IGroupResultSupport
{
    public Beckman_DxH_500(Analyzer analyzer) : base(analyzer)
    {
        DeviceName = "Beckman-DxH 500";
        LogVerbose(VerboseCategory.SessionLifecycle, $"Beckman-DxH 500 evaluator initialized (ASTM protocol, IGroupResultSupport)");
    }

    /// <summary>
    /// Extract sample number from ASTM Order record (O).
    /// Format: O|1|{SampleNumber}!...
    /// </summary>
    protected override string GetOrderSampleNumber(string message)
    {
        LogVerbose(VerboseCategory.ResultProcessing, $"Beckman-DxH 500 - Parsing order sample number from test order record");

        // The barcode is the part of field 2 before the first '!'; a record with fewer than three
        // fields throws.
        var barcode = message.Split('|')[2].Split("!")[0].Trim();

        LogVerboseParsing("O", "Field2_Component0_Barcode", barcode);

        return barcode;
    }

    protected override string GetOrderInstrumentSpecimen(string message)
    {
        return "";
    }

    protected override string GetOrderSampleType(string message)
    {
        return "";
    }

    /// <summary>
    /// Extract test result from ASTM Result record (R).
    /// Format: R|1|!!!{DeviceCode}...|{Value}!...
    ///
    /// Uses ResolveTestForGroupCapableDevice() to find the configured test; the
    /// result is processed as a group result when the device code is one of the
    /// test's sub-test codes.
    /// </summary>
    protected override Result GetResult(string record)
    {
        LogVerbose(VerboseCategory.ResultProcessing, $"Beckman-DxH 500 - Extracting result from ASTM result record");

        var fields = record.Split('|');
        var deviceFields = fields[2].Split("!");
        // The device code is the fourth '!' component, after three empty ones as in "!!!CODE".
        var deviceCode = deviceFields[3];
        var resultValue = fields[3].Split("!")[0].Trim();

        LogVerboseParsing("R", "Field2_Component3_DeviceCode", deviceCode);
        LogVerboseParsing("R", "Field3_Component0_ResultValue", resultValue);

        LogVerbose(VerboseCategory.TestMapping, $"Resolving test configuration for device code: {deviceCode}");

        var resolvedTest = ResolveTestForGroupCapableDevice(deviceCode, BarCode);
        if (resolvedTest == null)
        {
            LogVerbose(VerboseCategory.ValidationCheck, $"Device code '{deviceCode}' not configured in test mapping");
            LogTestIgnored(deviceCode, "", "not configured", "", resultValue);
            return new Result() { CanSave = false };
        }

        // Group mode applies only when the device code matches a sub-test code of the resolved
        // test, not the test code itself.
        var hasSubTestMatch = SubTest.GetSubTestsByTestID(resolvedTest.ID).Any(st => st.SubTestCode == deviceCode);

        LogVerbose(VerboseCategory.TestMapping, $"Test resolved: ID={resolvedTest.ID}, Code={resolvedTest.Code}, HasSubTests={hasSubTestMatch}");

        // In group mode the device code is passed as the sub-test argument with an empty test
        // code.
        var result = hasSubTestMatch
            ? ProcessDeviceResult("", resultValue, BarCode, deviceCode)
            : ProcessDeviceResult(deviceCode, resultValue, BarCode, "");

        LogVerbose(VerboseCategory.ResultProcessing, $"Result processed: Mode={{{(hasSubTestMatch ? "Group" : "Individual")}}}, TestCode={result.LisTestCode}, CanSave={result.CanSave}");

        return result;
    }

    protected override string GetHeaderRecord()
    {
        var headerTag = "H";
        var dateTime = DateTime.Now.ToString("yyyyMMddHHmmss");
        // This header uses '!' as component delimiter, matching the '!' splitting used when
        // parsing this analyzer's records.
        return $"{headerTag}|\\!&{new string('|', 3)}{HostName}{new string('|', 7)}P|LIS2-A2|{dateTime}{cr}";
    }

    protected override string FormatTestsForPayload(OrderTestResolutionResult resolution, PelreTo.LisLayer.Models.LisOrder order)
    {
        // A fixed payload is sent regardless of the resolved tests.
        return "!!!C";
    }

    protected override string BuildOrderRecord(OrderTestResolutionResult resolution, PelreTo.LisLayer.Models.LisOrder order, string formattedTestPayload)
    {
        return $"O|1|{order.SampleNumber}|{InstrumentSpecimen}|{formattedTestPayload}|||{order.TransactionDate}{new string('|', 4)}N{new string('|', 4)}{DeviceSampleType}{cr}";
    }
}
