/*
 * Parses OBX segments from an analyzer whose segments end with '\n' and answers each message with
 * an HL7 2.5 ACK. The constructor sets DeviceName and EndOfLine on the base class before any
 * message is handled, and DeviceName then appears in every ACK. GetResult maps each OBX code to a
 * configured test or subtest. Unlike a value-type filter, it accepts every OBX and reduces the
 * value with Helper.JustNumbers.
 */
namespace PelreTo.Evaluators.HL7;

using PelreTo.DatabaseLayer.Models;
using PelreTo.Enums.Logging;
using PelreTo.Enums.Protocol;
using PelreTo.Helpers.Core;
using PelreTo.Models;
using PelreTo.Models.AppEventArgs;
using System;
using System.Linq;

public class Norma_Icon_5 : HL7, IGroupResultSupport
{
    public Norma_Icon_5(Analyzer analyzer) : base(analyzer)
    {
        DeviceName = "Icon-5";
        // Replaces the base segment terminator, so every split that uses EndOfLine breaks on '\n'.
        EndOfLine = "\n";

        LogVerbose(VerboseCategory.SessionLifecycle, "Norma Icon-5 evaluator initialized (HL7 v2.5 with group result support, newline EOL)");
    }

    protected override Result GetResult(string record)
    {
        LogVerbose(VerboseCategory.ResultProcessing, "Norma Icon-5 - Extracting result from OBX segment");

        // An OBX with fewer than six '|'-separated fields throws at the index lookups below.
        var seg = record.Split('|');

        // OBX-3 Component-1 contains the device test code
        var tcs = seg[3].Split('^');
        // Every OBX is processed with no value-type check. A code field without a '^' component
        // yields the whole field, as in the shown sample line "GLU_GLUCOSE".
        string deviceCode = tcs.Length > 1 ? tcs[1] : tcs[0];

        // OBX-5 contains the result value (strip non-numeric characters)
        string resultValue = Helper.JustNumbers(seg[5]);
        LogVerboseParsing(ObservationResultRecordType, "Field3_Component1_TestCode", deviceCode);
        LogVerboseParsing(ObservationResultRecordType, "Field5_ResultValue_JustNumbers", resultValue);

        LogVerbose(VerboseCategory.TestMapping, $"Resolving test configuration for device code '{deviceCode}' (group-capable device)");

        // A null test means the code is not configured; the value is logged as ignored and CanSave
        // is set to false.
        var tst = ResolveTestForGroupCapableDevice(deviceCode, BarCode);
        if (tst == null)
        {
            LogVerbose(VerboseCategory.TestMapping, $"Test resolution failed: Device code '{deviceCode}' not configured");
            LogTestIgnored(deviceCode, "", "not configured", "", resultValue);
            return new Result { CanSave = false };
        }

        LogVerbose(VerboseCategory.TestMapping, $"Test resolved: DeviceCode={deviceCode} ? Test={tst.Name} (ID={tst.ID})");

        // Check if test has subtests
        var sts = SubTest.GetSubTestsByTestID(tst.ID);
        // Group mode applies only when a subtest of the resolved test has exactly the device code,
        // e.g. 'GLU_GLUCOSE'. The code then goes in as the subtest code and the test code is
        // empty.
        bool hasSts = sts.Any(st => st.SubTestCode == deviceCode);

        LogVerbose(VerboseCategory.ResultProcessing, $"Processing mode: {(hasSts ? "Group mode (subtest processing)" : "Individual mode (direct test)")} (HasSubTests={hasSts})");

        var rs = ProcessDeviceResult(hasSts ? "" : deviceCode, resultValue, BarCode, hasSts ? deviceCode : "");

        LogVerbose(VerboseCategory.ResultProcessing, $"Result processed: TestCode={rs.LisTestCode}, SubTestCode={rs.LisSubTestCode}, CanSave={rs.CanSave}");

        return rs;
    }
    //OBX|1|NM|GLU_GLUCOSE|ALL|61.00||||||||06/11/2020 09:51:12||NORMA_ICON_GLU|GLU
    protected override void SendAck(bool isOk = true)
    {
        LogVerbose(VerboseCategory.DataSending, $"Norma Icon-5 - Building ACK acknowledgment (IsOk={isOk})");

        var dt = DateTime.Now.ToString("yyyyMMddHHmmss");

        // Note: VersionID hardcoded to 2.5 for Norma Icon (instead of using VersionID variable)
        string msg = $"{vt}MSH|^~\\&|||{DeviceName}|            |{dt}||ACK|{RequestMessageControlID}|P|2.5" + cr;
        msg += $"MSA|AA|{RequestMessageControlID}" + fs + cr;

        LogVerbose(VerboseCategory.DataSending, "ACK message constructed with MSA|AA acknowledgment");

        // Only the logged copy ends with an extra "\r\n"; the message sent is msg exactly as
        // built.
        LogDeviceMessage(msg + "\r\n", LogDirection.Out, PelreTo.Enums.Logging.Participant.Device);
        SendMessage(new EvaluatorMessageEventArgs(msg));

    }
}
