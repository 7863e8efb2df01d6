using PelreTo.DatabaseLayer.Models;
using PelreTo.Enums.Logging;
using PelreTo.LisLayer.Models.LIS;
using PelreTo.Models;

namespace PelreTo.Evaluators.ASTM;

/// <summary>
/// Beckman_Access2 evaluator - ASTM protocol implementation.
///
/// This analyzer uses ASTM (not HL7). It extends the ASTM base class
/// and overrides ASTM-specific parsing methods.
///
/// Uses record-level splitting (UseRecordLevelSplitting = true).
/// </summary>
public class Beckman_Access2 : ASTM
{
    public Beckman_Access2(Analyzer analyzer) : base(analyzer)
    {
        DeviceName = "Beckman_Access2";
        // Record-level splitting and ETX-only framing are set together for this analyzer.
        UseRecordLevelSplitting = true;

        UseEtxOnlyForAllFrames = true;

        LogVerbose(VerboseCategory.SessionLifecycle, $"Beckman_Access2 evaluator initialized (ASTM protocol, Record-Level Splitting)");
    }

    protected override string GetOrderInstrumentSpecimen(string message)
    {
        return "";
    }

    protected override string GetOrderSampleType(string message)
    {
        return "";
    }

    protected override string GetHeaderRecord()
    {
        var headerTag = "H";
        var dateTime = DateTime.Now.ToString("yyyyMMddHHmmss");
        // Component delimiter here is '^', unlike the DxH header, so parsing splits on '^'.
        return $"{headerTag}|\\^&{new string('|', 3)}{HostName}{new string('|', 5)}{DeviceName}{new string('|', 2)}P|1|{dateTime}{cr}";
    }

    protected override string GetPatientRecord(Patient patient)
    {
        // Truncate patient name to a maximum length of 40 characters
        var session_patient_name = patient.Name.Length <= 40 ? patient.Name : patient.Name.Substring(0, 40);

        // The name is cut to 40 characters before trimming, so a name with trailing spaces may end
        // up shorter than 40.
        return $"P|1|{patient.ID}{new string('|', 3)}{session_patient_name.Trim()}{new string('|', 2)}{patient.DateOfBirth}|{patient.Sex}{cr}";
    }

    protected override OrderTestResolutionOptions GetResolutionOptions(PelreTo.LisLayer.Models.LisOrder order)
    {
        // Resolve without the test list id filter.
        return new OrderTestResolutionOptions { IncludeTestListIdFilter = false };
    }

    protected override string FormatTestsForPayload(OrderTestResolutionResult resolution, PelreTo.LisLayer.Models.LisOrder order)
    {
        string testFormattedForOrderMessage = "";

        foreach (var usedTest in resolution.TestsToSend)
        {
            // Each test is appended as "^^^{code}\"
            testFormattedForOrderMessage = $"{testFormattedForOrderMessage}{new string('^', 3)}{usedTest.Code}\\";
        }

        // Remove trailing backslash if present
        if (testFormattedForOrderMessage != "")
        {
            // Drops the final repeat delimiter; with tests A and B the result is "^^^A\^^^B".
            testFormattedForOrderMessage = testFormattedForOrderMessage[..^1];
        }

        // Return the formatted string (e.g., "^^^Test1\^^^Test2") without wrapping in quotes or prefixes
        return testFormattedForOrderMessage;
    }

    protected override string BuildOrderRecord(OrderTestResolutionResult resolution, PelreTo.LisLayer.Models.LisOrder order, string formattedTestPayload)
    {
        return $"O|1|{order.SampleNumber}||{formattedTestPayload}|{resolution.Priority}{new string('|', 6)}A{new string('|', 4)}{resolution.SampleType}{cr}";
    }

    protected override string GetOrderSampleNumber(string message)
    {
        LogVerbose(VerboseCategory.ResultProcessing, $"Beckman_Access2 - Parsing order sample number from test order record");

        var barcode = message.Split('|')[2].Trim();

        LogVerboseParsing("O", "Field2_Barcode", barcode);

        return barcode;
    }

    protected override Result GetResult(string record)
    {
        LogVerbose(VerboseCategory.ResultProcessing, $"Beckman_Access2 - Extracting result from ASTM result record");

        // record format: R|1|^^^deviceCode^^DFW^HM^MIE^|resultValue|N||C\r\n
        var fields = record.Split('|');
        // The test code is the fourth '^' component of field 2; a record with fewer components
        // throws.
        var deviceCode = fields[2].Split('^')[3];
        // The result value is taken untrimmed, unlike the sample number.
        var resultValue = fields[3];

        LogVerboseParsing("R", "Field2_Component3_TestCode", deviceCode);
        LogVerboseParsing("R", "Field3_ResultValue", resultValue);

        LogVerbose(VerboseCategory.TestMapping, $"Processing test: DeviceCode={deviceCode}, Value={resultValue}");

        // ProcessDeviceResult handles mapping lookup, validation, and Result object creation
        var result = ProcessDeviceResult(deviceCode, resultValue, BarCode);

        LogVerbose(VerboseCategory.ResultProcessing, $"Result processed: TestCode={result.LisTestCode}, CanSave={result.CanSave}");

        return result;
    }

    protected override string GetTerminationRecord()
    {
        // L| Record: L|1|F\r
        return $"L|1|F{cr}";
    }

}
