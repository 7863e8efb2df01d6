/*
 * Reads numeric OBX results and OBR sample numbers from an analyzer and acknowledges each message
 * in two separate sends. GetResult uses the whole OBX-3 field as the device code and resolves it
 * to a configured test. It passes the value on as a test or a subtest, depending on whether a
 * subtest with that exact code exists. GetOrderSampleNumber returns field 4 of the first OBR.
 * SendAck issues the MSH and the MSA as two SendMessage calls, with a newly generated MSH control
 * ID and the request's control ID echoed only in the MSA.
 */
namespace PelreTo.Evaluators.HL7;

using PelreTo.DatabaseLayer.Models;
using PelreTo.Enums.Logging;
using PelreTo.Enums.Protocol;
using PelreTo.Models;
using PelreTo.Models.AppEventArgs;
using System;
using System.Linq;

public class SwelabAlfa : HL7, IGroupResultSupport
{
    /// <summary>
    /// Used only by GetOrderSampleNumber, so that method splits segments on '\r' regardless of
    /// EndOfLine.
    /// </summary>
    private static readonly string[] separator = new[] { "\r" };

    public SwelabAlfa(Analyzer analyzer) : base(analyzer)
    {
        LogVerbose(VerboseCategory.SessionLifecycle, "SwelabAlfa evaluator initialized (HL7 v2.x with group result support)");
    }

    protected override Result GetResult(string record)
    {
        LogVerbose(VerboseCategory.ResultProcessing, "SwelabAlfa - Extracting result from OBX segment");

        var seg = record.Split('|');
        // Only numeric (NM) observations are mapped; others get a default Result whose CanSave is
        // not set here.
        if (seg[2] == "NM")
        {
            // OBX-3 Field contains the device test code
            string deviceCode = seg[3];

            // OBX-5 contains the result value
            string resultValue = seg[5];
            // ResolveTestForGroupCapableDevice receives the full OBX-3 text, including any '^'
            // components.
            LogVerboseParsing(ObservationResultRecordType, "Field3_TestCode", deviceCode);
            LogVerboseParsing(ObservationResultRecordType, "Field5_ResultValue", resultValue);

            LogVerbose(VerboseCategory.TestMapping, $"Resolving test configuration for device code '{deviceCode}' (group-capable device)");

            var tst = ResolveTestForGroupCapableDevice(deviceCode, BarCode);
            // Null means no configuration for this code, so the value is logged as ignored and
            // marked unsavable.
            if (tst == null)
            {
                LogVerbose(VerboseCategory.TestMapping, $"Test resolution failed: Device code '{deviceCode}' not configured");
                LogTestIgnored(deviceCode, "", "not configured", "", resultValue);
                return new Result { CanSave = false };
            }

            LogVerbose(VerboseCategory.TestMapping, $"Test resolved: DeviceCode={deviceCode} → Test={tst.Name} (ID={tst.ID})");

            var sts = SubTest.GetSubTestsByTestID(tst.ID);
            // Group mode when one of the test's subtests has a SubTestCode equal to the full OBX-3
            // text.
            bool hasSts = sts.Any(st => st.SubTestCode == deviceCode);

            LogVerbose(VerboseCategory.ResultProcessing, $"Processing mode: {(hasSts ? "Group mode (subtest processing)" : "Individual mode (direct test)")} (HasSubTests={hasSts})");

            // The code goes in the first argument for a plain test or in the fourth for a subtest,
            // and the other one is empty.
            var rs = ProcessDeviceResult(hasSts ? "" : deviceCode, resultValue, BarCode, hasSts ? deviceCode : "");

            LogVerbose(VerboseCategory.ResultProcessing, $"Result processed: TestCode={rs.LisTestCode}, SubTestCode={rs.LisSubTestCode}, CanSave={rs.CanSave}");

            return rs;
        }

        LogVerbose(VerboseCategory.ValidationCheck, $"Result skipped: Type={seg[2]} (not numeric 'NM')");
        return new Result();
    }

    protected override string GetOrderSampleNumber(string Message)
    {
        LogVerbose(VerboseCategory.OrderRequest, "SwelabAlfa - Extracting sample number from OBR segment");

        var recs = Message.Split(separator, StringSplitOptions.RemoveEmptyEntries);
        foreach (var rec in recs)
        {
            if (GetRecordType(rec) == ObservationRequestRecordType)
            {
                // Field 4 of the first OBR, trimmed; an OBR with fewer than five fields throws,
                // and a message with no OBR falls through to an empty string.
                string s = rec.Split('|')[4];
                LogVerboseParsing(ObservationRequestRecordType, "Field4_SampleNumber", s.Trim());
                LogVerbose(VerboseCategory.OrderRequest, $"Sample number extracted: {s.Trim()}");
                return s.Trim();
            }
        }

        LogVerbose(VerboseCategory.ValidationCheck, "OBR segment not found - returning empty");
        return "";
    }

    protected override void SendAck(bool isOk = true)
    {
        LogVerbose(VerboseCategory.DataSending, $"SwelabAlfa - Building ACK^R01 acknowledgment (IsOk={isOk})");

        var dt = DateTime.Now.ToString("yyyyMMddHHmmss");
        // A new Random for each ACK; Next(10000, 99999) yields 10000 to 99998, so always five
        // digits.
        var rnd = new Random();

        // Send MSH segment
        string msg = vt + $"MSH|^~\\&|host||{DeviceName}||{dt}||ACK^R01|{dt}{rnd.Next(10000, 99999)}|P|2.x||||||UNICODE" + cr;
        LogVerbose(VerboseCategory.DataSending, "Sending MSH segment");
        SendMessage(new EvaluatorMessageEventArgs(msg));

        // Send MSA segment separately (SwelabAlfa requirement)
        msg = $"MSA|AA|{RequestMessageControlID}" + fs + cr;
        LogVerbose(VerboseCategory.DataSending, "Sending MSA|AA segment (separate message)");
        SendMessage(new EvaluatorMessageEventArgs(msg));
    }
}
