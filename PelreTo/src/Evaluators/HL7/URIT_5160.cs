/*
 * Maps numeric OBX results from an analyzer to configured tests or subtests, takes the sample
 * number from OBR field 3, and acknowledges with a single ACK message. GetResult passes the full
 * OBX-3 text as the device code. It chooses subtest mode when a subtest of the resolved test has
 * that same code. SendAck echoes the request's control ID in both MSH-10 and MSA-2. State such as
 * BarCode, DeviceName and RequestMessageControlID comes from the HL7 base class and is only read
 * here.
 */
namespace PelreTo.Evaluators.HL7;

using PelreTo.DatabaseLayer.Models;
using PelreTo.Enums.Logging;
using PelreTo.Enums.Protocol;
using PelreTo.Models;
using PelreTo.Models.AppEventArgs;
using System;
using System.Linq;

public class URIT_5160 : HL7, IGroupResultSupport
{
    /// <summary>
    /// Used only by GetOrderSampleNumber, so segments are split on '\r' there regardless of
    /// EndOfLine.
    /// </summary>
    private static readonly string[] separator = new[] { "\r" };

    public URIT_5160(Analyzer analyzer) : base(analyzer)
    {
        LogVerbose(VerboseCategory.SessionLifecycle, "URIT-5160 evaluator initialized (HL7 v2.x with group result support)");
    }

    protected override Result GetResult(string record)
    {
        LogVerbose(VerboseCategory.ResultProcessing, "URIT-5160 - Extracting result from OBX segment");

        var seg = record.Split('|');
        // OBX-2 must be 'NM'; other value types return a default Result, leaving CanSave as the
        // Result type initializes it.
        if (seg[2] == "NM")
        {
            // OBX-3 Field contains the device test code
            string deviceCode = seg[3];

            // OBX-5 contains the result value
            string resultValue = seg[5];
            // The code is the whole OBX-3 field, so a value like 'WBC^x' is looked up as 'WBC^x'
            // rather than 'WBC'.
            LogVerboseParsing(ObservationResultRecordType, "Field3_TestCode", deviceCode);
            LogVerboseParsing(ObservationResultRecordType, "Field5_ResultValue", resultValue);

            LogVerbose(VerboseCategory.TestMapping, $"Resolving test configuration for device code '{deviceCode}' (group-capable device)");

            // A null test means this code has no configuration; the value is logged as ignored and
            // an unsavable Result is returned.
            var tst = ResolveTestForGroupCapableDevice(deviceCode, BarCode);
            if (tst == null)
            {
                LogVerbose(VerboseCategory.TestMapping, $"Test resolution failed: Device code '{deviceCode}' not configured");
                LogTestIgnored(deviceCode, "", "not configured", "", resultValue);
                return new Result { CanSave = false };
            }

            LogVerbose(VerboseCategory.TestMapping, $"Test resolved: DeviceCode={deviceCode} → Test={tst.Name} (ID={tst.ID})");

            var sts = SubTest.GetSubTestsByTestID(tst.ID);
            // True only when some subtest of the resolved test has SubTestCode equal to the device
            // code.
            bool hasSts = sts.Any(st => st.SubTestCode == deviceCode);

            LogVerbose(VerboseCategory.ResultProcessing, $"Processing mode: {(hasSts ? "Group mode (subtest processing)" : "Individual mode (direct test)")} (HasSubTests={hasSts})");

            // Subtest mode sends an empty test code and the device code as the subtest code;
            // otherwise the reverse.
            var rs = ProcessDeviceResult(hasSts ? "" : deviceCode, resultValue, BarCode, hasSts ? deviceCode : "");

            LogVerbose(VerboseCategory.ResultProcessing, $"Result processed: TestCode={rs.LisTestCode}, SubTestCode={rs.LisSubTestCode}, CanSave={rs.CanSave}");

            return rs;
        }

        LogVerbose(VerboseCategory.ValidationCheck, $"Result skipped: Type={seg[2]} (not numeric 'NM')");
        return new Result();
    }

    protected override string GetOrderSampleNumber(string Message)
    {
        LogVerbose(VerboseCategory.OrderRequest, "URIT-5160 - Extracting sample number from OBR segment");

        var recs = Message.Split(separator, StringSplitOptions.RemoveEmptyEntries);
        foreach (var rec in recs)
        {
            if (GetRecordType(rec) == ObservationRequestRecordType)
            {
                // Field 3 of the first OBR segment, with padding spaces trimmed; with no OBR the
                // loop ends and an empty string is returned.
                string s = rec.Split('|')[3];
                LogVerboseParsing(ObservationRequestRecordType, "Field3_SampleNumber", s.Trim());
                LogVerbose(VerboseCategory.OrderRequest, $"Sample number extracted: {s.Trim()}");
                return s.Trim();
            }
        }

        LogVerbose(VerboseCategory.ValidationCheck, "OBR segment not found - returning empty");
        return "";
    }

    protected override void SendAck(bool isOk = true)
    {
        LogVerbose(VerboseCategory.DataSending, $"URIT-5160 - Building ACK acknowledgment (IsOk={isOk})");

        var dt = DateTime.Now.ToString("yyyyMMddHHmmss");

        // The version is sent as the literal "2.x". AA is sent whether or not isOk is set.
        string msg = vt + $"MSH|^~\\&|PelreTo||{DeviceName}||{dt}||ACK|{RequestMessageControlID}|P|2.x||||||UNICODE" + cr;
        // MSA-2 repeats the request's control ID, and fs followed by cr closes the frame after the
        // MSA.
        msg += $"MSA|AA|{RequestMessageControlID}" + fs + cr;

        LogVerbose(VerboseCategory.DataSending, "ACK message constructed with MSA|AA acknowledgment");

        SendMessage(new EvaluatorMessageEventArgs(msg));
    }
}
