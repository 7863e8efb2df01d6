using PelreTo.DatabaseLayer.Models;
using PelreTo.Enums.Logging;
using PelreTo.LisLayer.Models.LIS;
using PelreTo.Models;
using System.Linq;

namespace PelreTo.Evaluators.ASTM;

/// <summary>
/// Driui_FUS_3000Plus_ASTM evaluator - ASTM implementation with group result support.
///
/// This analyzer uses ASTM (not HL7). It extends the ASTM base class
/// and overrides ASTM-specific parsing methods.
///
/// Supports both individual mode (TEST-level codes) and group mode (SUBTEST-level codes).
/// </summary>
public class Driui_FUS_3000Plus_ASTM : ASTM, IGroupResultSupport
{
    public Driui_FUS_3000Plus_ASTM(Analyzer analyzer) : base(analyzer)
    {
        DeviceName = "FUS-3000Plus";
        LogVerbose(VerboseCategory.SessionLifecycle, $"Driui FUS-3000Plus evaluator initialized (ASTM protocol with IGroupResultSupport)");
    }

    protected override string GetOrderSampleNumber(string message)
    {
        LogVerbose(VerboseCategory.DataParsing, $"FUS-3000Plus - Parsing order sample number from message");

        // Sample number is in field[3] of the ASTM Order record (O)
        var fields = message.Split('|');
        // This analyzer puts the sample number in field 3 of the order record, not field 2.
        var sampleNumber = fields[3].Trim();
        LogVerbose(VerboseCategory.DataParsing, $"Extracted sample number from field[3]: {sampleNumber}");
        return sampleNumber;
    }

    protected override string GetQuerySampleNumber(string message)
    {
        LogVerbose(VerboseCategory.DataParsing, $"FUS-3000Plus - Parsing query sample number from message");

        // ASTM query record (Q) format: Q|1|10001|ALL|||R|||||||||||O
        // Sample number is in field[2]
        var fields = message.Split('|');
        var sampleNumber = fields[2].Trim();
        LogVerbose(VerboseCategory.DataParsing, $"Extracted query sample number from field[2]: {sampleNumber}");
        return sampleNumber;
    }

    protected override Result GetResult(string record)
    {
        LogVerbose(VerboseCategory.DataParsing, $"FUS-3000Plus - Parsing result record");

        // ASTM result record:
        // Field[2] = device test code
        // Field[3] = result value; with several components, components 1 and 2
        // are joined with a space

        var fields = record.Split('|');
        // Short records are rejected without resolution; the sub-test code still carries field 2
        // for logging.
        if (fields.Length < 5)
        {
            LogVerbose(VerboseCategory.ValidationCheck, $"Skipping result - insufficient fields (count: {fields.Length}, expected: >= 5)");
            return new Result() { DeviceSubTestCode = fields[2], ResultValue = "", SendToDevice = false, CanSave = false };
        }

        var deviceCode = fields[2];

        var resultComponents = fields[3].Split('^');
        string resultValue;
        // With several components, components 1 and 2 are joined, e.g. "x^3^mg" gives "3 mg";
        // exactly two components give component 1 alone.
        if (resultComponents.Length > 1)
        {
            resultValue = resultComponents.Length > 2 ? resultComponents[1] + " " + resultComponents[2] : resultComponents[1];
            LogVerbose(VerboseCategory.DataParsing, $"Result value concatenated from multiple components: '{resultValue}'");
        }
        else
        {
            resultValue = resultComponents[0];
            LogVerbose(VerboseCategory.DataParsing, $"Result value from single component: '{resultValue}'");
        }

        LogVerbose(VerboseCategory.ResultProcessing, $"Extracted result - DeviceCode: {deviceCode}, Value: {resultValue}");

        var resolvedTest = ResolveTestForGroupCapableDevice(deviceCode, BarCode);
        if (resolvedTest == null)
        {
            LogTestIgnored(deviceCode, "", "not configured", "", resultValue);
            return new Result { CanSave = false };
        }

        // Group mode applies only when the device code is a sub-test code of the resolved test.
        var isGroupMode = SubTest.GetSubTestsByTestID(resolvedTest.ID).Any(st => st.SubTestCode == deviceCode);

        if (isGroupMode)
        {
            LogVerbose(VerboseCategory.TestMapping, $"Processing as GROUP result - DeviceCode: {deviceCode} maps to SubTest");
        }
        else
        {
            LogVerbose(VerboseCategory.TestMapping, $"Processing as INDIVIDUAL result - DeviceCode: {deviceCode} maps to Test");
        }

        return isGroupMode
            ? ProcessDeviceResult("", resultValue, BarCode, deviceCode)
            : ProcessDeviceResult(deviceCode, resultValue, BarCode);
    }
}
