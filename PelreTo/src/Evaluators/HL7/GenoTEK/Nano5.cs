/*
 * Reads results from Nano5 HL7 messages and turns them into saved results. For each OBX record of
 * value type NM it takes the test code from the second component of field 3 and the value from
 * field 5. It then resolves the configured test for the current BarCode and passes the pair to
 * ProcessDeviceResult, either as a test code or as a sub-test code. The order sample number comes
 * from field 3 of the first OBR segment, and every message is classed as a sample result, never
 * QC.
 */
using PelreTo.DatabaseLayer.Models;
using PelreTo.Enums.Logging;
using PelreTo.Enums.Protocol;
using PelreTo.Models;
using System.Linq;

namespace PelreTo.Evaluators.HL7.GenoTEK;

/// <summary>
/// Evaluator for GenoTEK Nano5 device using HL7 protocol.
/// Device: GenoTEK Nano5
/// Protocol: HL7 with Group Result Support
/// </summary>
public class Nano5 : HL7, IGroupResultSupport
{
    #region Constructor
    public Nano5(Analyzer analyzer) : base(analyzer)
    {
        DeviceName = "Nano5";

        LogVerbose(VerboseCategory.SessionLifecycle,
            "Nano5 evaluator initialized (HL7 v2.x with group result support)");
    }
    #endregion

    #region Result Extraction

    /// <summary>
    /// Expects one OBX record split on '|'. For example, "OBX|1|NM|01^GLU|1|5.4" gives value type
    /// NM in field 2, device code "GLU" from field 3, and value "5.4" from field 5.
    /// </summary>
    protected override Result GetResult(string record)
    {
        LogVerbose(VerboseCategory.ResultProcessing,
            "Nano5 - Extracting result from OBX segment");

        string[] fields = record.Split('|');

        Result result;
        if (fields[2] == "NM")
        {
            // The device code is the second '^' component (index 1), not the first.
            string[] testCode =  fields[3].Split('^');
            string deviceCode = testCode[1];
            string resultValue = fields[5];

            LogVerboseParsing(ObservationResultRecordType, "Field3_Component1_TestCode", deviceCode);
            LogVerboseParsing(ObservationResultRecordType, "Field5_ResultValue", resultValue);

            // Resolve test configuration for group-capable device
            LogVerbose(VerboseCategory.TestMapping,
                $"Resolving test configuration for device code '{deviceCode}' (group-capable device)");

            TestData test = ResolveTestForGroupCapableDevice(deviceCode, BarCode);

            // An unconfigured code is logged as ignored and yields a result flagged not to be
            // saved, so the rest of the message can still be processed.
            if (test == null)
            {
                LogVerbose(VerboseCategory.TestMapping,
                    $"Test resolution failed: Device code '{deviceCode}' not configured");

                LogTestIgnored(deviceCode, "", "not configured", "", resultValue);

                return new Result { CanSave = false };
            }

            LogVerbose(VerboseCategory.TestMapping,
                $"Test resolved: DeviceCode={deviceCode} → Test={test.Name} (ID={test.ID})");

            // Group mode applies only when the resolved test owns a sub-test whose SubTestCode
            // equals this device code. Otherwise the code is treated as the test itself.
            bool hasSubTests = SubTest.GetSubTestsByTestID(test.ID).Any(st => st.SubTestCode == deviceCode);
            string processingMode = hasSubTests ? "Group mode (subtest processing)" : "Individual mode (direct test)";

            LogVerbose(VerboseCategory.ResultProcessing,
                $"Processing mode: {processingMode} (HasSubTests={hasSubTests})");

            // Exactly one of the two code arguments is filled: the empty first argument means a
            // sub-test lookup, and the empty last argument means a direct test lookup.
            result = hasSubTests
                ? ProcessDeviceResult("", resultValue, BarCode, deviceCode)
                : ProcessDeviceResult(deviceCode, resultValue, BarCode, "");

            LogVerbose(VerboseCategory.ResultProcessing,
                $"Result processed: TestCode={result.LisTestCode}, SubTestCode={result.LisSubTestCode}, CanSave={result.CanSave}");
        }
        else
        {
            LogVerbose(VerboseCategory.ValidationCheck,
                $"Result skipped: Type={fields[2]} (not numeric 'NM')");

            // Any value type other than NM returns a default Result instead of a rejected one.
            result = new Result();
        }

        return result;
    }

    /// <summary>
    /// Splits the message on carriage returns, skipping empty lines, and returns the trimmed field
    /// 3 of the first OBR segment. It returns "" when no OBR segment is present.
    /// </summary>
    protected override string GetOrderSampleNumber(string Message)
    {
        LogVerbose(VerboseCategory.OrderRequest,
            "Nano5 - Extracting sample number from OBR segment");

        string[] lines = Message.Split(separator, StringSplitOptions.RemoveEmptyEntries);

        foreach (string line in lines)
        {
            if (GetRecordType(line) == ObservationRequestRecordType)
            {
                string[] fields = line.Split('|');
                string sampleNumber = fields[3];

                LogVerboseParsing(ObservationRequestRecordType, "Field3_SampleNumber", sampleNumber.Trim());
                LogVerbose(VerboseCategory.OrderRequest,
                    $"Sample number extracted: {sampleNumber.Trim()}");

                return sampleNumber.Trim();
            }
        }

        LogVerbose(VerboseCategory.ValidationCheck,
            "OBR segment not found - returning empty");

        return "";
    }
    #endregion

    #region Result Type

    /// <summary>
    /// Ignores the message content, so QC runs from this device are also reported as sample
    /// results.
    /// </summary>
    protected override ResultType GetResultType(string Message)
    {
        LogVerbose(VerboseCategory.ResultProcessing,
            "Nano5 - Result type: Sample (all results are sample-level)");

        return ResultType.Sample;
    }
    #endregion

    /// <summary>
    /// Carriage return is the only segment delimiter used when splitting messages for order
    /// lookups.
    /// </summary>
    private static readonly string[] separator = new string[] { "\r" };
}
