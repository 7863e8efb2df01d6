using PelreTo.DatabaseLayer.Models;
using PelreTo.Enums.Logging;
using PelreTo.Models;
using System;

namespace PelreTo.Evaluators.ASTM.Randox;

/// <summary>
/// Randox Evidence MultiSTAT evaluator implementing ASTM protocol with BeforeResult functionality.
/// 
/// This evaluator extends the standard ASTM process to handle Randox EVIDENCE MultiSTAT devices with an additional 
/// Field 6 in result records - BeforeResult. This field contains a string that is placed
/// in front of the current result value to form the complete result.
/// 
/// Key behaviors:
/// - Derives the test code from the subtest code (the part before '_')
/// - Prepends the Field 6 string to the current result value in the Result record
/// - Maintains standard ASTM protocol for ORDER and QUERY messages
/// - Delays the last ACK (DelayLastAck = 10)
/// </summary>
public class Evidence_MultiSTAT : ASTM
{
    /// <param name="analyzer">The analyzer configuration from the database.</param>
    public Evidence_MultiSTAT(Analyzer analyzer) : base(analyzer)
    {
        // The final ACK of a transfer is sent after the delay held in DelayLastAck, set to 10 for
        // this device.
        DelayLastAck = 10;
        LogVerbose(VerboseCategory.SessionLifecycle, "Evidence_MultiSTAT evaluator initialized (ASTM protocol, DelayLastAck=10)");
    }

    /// <summary>
    /// Overrides the GetResult method to handle Randox EVIDENCE MultiSTAT's unique Field 6 concatenation.
    /// 
    /// The result record format is:
    /// Field 0: Record Type (R)
    /// Field 2 Component 3: SubTestCode (e.g., 2C9_150); the test code is the part before '_'
    /// Field 3: Result Value
    /// Field 6: Field BeforeResult - string placed in front of the result value
    /// </summary>
    /// <param name="record">The result record string from the device</param>
    /// <returns>Result object with concatenated result value</returns>
    protected override Result GetResult(string record)
    {
        LogVerbose(VerboseCategory.ResultProcessing, "Evidence_MultiSTAT - Extracting result from ASTM result record");

        var parts1 = record.Split('|');
        string subTestCode = parts1[2].Split('^')[3];  // SubTestCode from subtest field
        string resultValue = parts1[3].Trim();         // Result value from field 3
        // The record must have at least seven fields, or indexing field 6 throws.
        string beforeResult = parts1[6].Trim();     // BeforeResult string from field 6

        LogVerboseParsing("R", "Field2_Component3_SubTestCode", subTestCode);
        LogVerboseParsing("R", "Field3_ResultValue", resultValue);
        LogVerboseParsing("R", "Field6_BeforeResult", beforeResult);

        // The subtest code must contain '_'; with none, IndexOf returns -1 and the slice throws.
        // For "2C9_150" the test code is "2C9".
        var deviceTestCode = subTestCode[..subTestCode.IndexOf('_')]; // Test code is the part of the subtest code before '_'

        LogVerbose(VerboseCategory.DataParsing, $"Extracted test code from subtest: {deviceTestCode} (from {subTestCode})");

        LogVerbose(VerboseCategory.TestMapping, $"Processing subtest: TestCode={deviceTestCode}, SubTestCode={subTestCode}, Value={resultValue}");

        // The full subtest code is passed on with the test code, so mapping can use both.
        var result = ProcessDeviceResult(deviceTestCode, resultValue, BarCode, subTestCode);

        // Concatenate BeforeResult string with current result value
        result.ResultValue = beforeResult + result.ResultValue;
        // The prefix is added even when the result cannot be saved; an empty prefix leaves the
        // value as it is.
        LogVerbose(VerboseCategory.ResultProcessing, "Applied result concatenation: " + beforeResult + " + value = " + result.ResultValue);

        return result;
    }


}
