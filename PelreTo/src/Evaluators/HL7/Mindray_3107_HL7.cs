/*
 * Turns HL7 messages from an analyzer into results and replies to it by overriding hooks of the
 * HL7 base class. GetResult reads one OBX segment at a time and keeps only numeric ('NM')
 * observations. It maps the second component of OBX-3 to a configured test and hands the value to
 * ProcessDeviceResult as either a test or a subtest. GetResultType and GetOrderSampleNumber each
 * scan a whole message for its first MSH or OBR segment. SendAck answers with an ACK^R01 that
 * echoes the request's message control ID. All of these read base-class state such as BarCode,
 * DeviceName and RequestMessageControlID, which they never set.
 */
using PelreTo.DatabaseLayer.Models;
using PelreTo.Enums.Logging;
using PelreTo.Enums.Protocol;
using PelreTo.Models;
using PelreTo.Models.AppEventArgs;
using System;
using System.Linq;

namespace PelreTo.Evaluators.HL7
{
    /// <summary>
    /// Evaluator for Mindray 3107 Hematology Analyzer (HL7 v2.3.1).
    /// </summary>
    class Mindray_3107_HL7 : HL7, IGroupResultSupport
    {
        /// <summary>
        /// Segment split used only by GetOrderSampleNumber; GetResultType splits on the base
        /// EndOfLine instead.
        /// </summary>
        internal static readonly string[] separator = new[] { "\r" };

        public Mindray_3107_HL7(Analyzer analyzer) : base(analyzer)
        {
            LogVerbose(VerboseCategory.SessionLifecycle, "Mindray 3107 evaluator initialized (HL7 v2.3.1 with group result support)");
        }
        // example: OBX|1|NM|CBC^106^1^PLT^ALL^1||215~118||0~0|||X|||20200630183732||BC5380|CBC
        protected override Result GetResult(string record)
        {
            LogVerbose(VerboseCategory.ResultProcessing, "Mindray 3107 - Extracting result from OBX segment");

            var seg = record.Split('|');
            // OBX-2 sits at index 2 because the segment name takes index 0; any value type other
            // than NM falls through to the default Result at the end.
            if (seg[2] == "NM")
            {
                // OBX-3 Component-1 contains the device test code
                var tcs = seg[3].Split('^');
                // For the sample line above, OBX-3 'CBC^106^1^PLT^ALL^1' gives tcs[1] = '106'; a
                // field with no '^' has a single component and this index throws.
                string deviceCode = tcs[1];

                // OBX-5 contains the result value
                string resultValue = seg[5];
                // The value is passed on as received, so the sample's repeated value '215~118'
                // reaches ProcessDeviceResult with the '~' still in it.
                LogVerboseParsing(ObservationResultRecordType, "Field3_Component1_TestCode", deviceCode);
                LogVerboseParsing(ObservationResultRecordType, "Field5_ResultValue", resultValue);

                LogVerbose(VerboseCategory.TestMapping, $"Resolving test configuration for device code '{deviceCode}' (group-capable device)");

                // A null here means the device code has no configured test; the value is then
                // logged as ignored and an unsavable Result is returned.
                var tst = ResolveTestForGroupCapableDevice(deviceCode, BarCode);
                if (tst == null)
                {
                    LogVerbose(VerboseCategory.TestMapping, $"Test resolution failed: Device code '{deviceCode}' not configured");
                    LogTestIgnored(deviceCode, "", "not configured", "", resultValue);
                    return new Result { CanSave = false };
                }

                LogVerbose(VerboseCategory.TestMapping, $"Test resolved: DeviceCode={deviceCode} → Test={tst.Name} (ID={tst.ID})");

                // Check if test has subtests
                var sts = SubTest.GetSubTestsByTestID(tst.ID);
                // Group mode is chosen only when one of the resolved test's subtests carries
                // exactly the device code, e.g. a subtest with SubTestCode '106' for the sample
                // line.
                bool hasSts = sts.Any(st => st.SubTestCode == deviceCode);

                LogVerbose(VerboseCategory.ResultProcessing, $"Processing mode: {(hasSts ? "Group mode (subtest processing)" : "Individual mode (direct test)")} (HasSubTests={hasSts})");

                // Exactly one of the two code arguments is non-empty: the device code goes first
                // for a plain test and fourth for a subtest.
                var rs = ProcessDeviceResult(hasSts ? "" : deviceCode, resultValue, BarCode, hasSts ? deviceCode : "");

                LogVerbose(VerboseCategory.ResultProcessing, $"Result processed: TestCode={rs.LisTestCode}, SubTestCode={rs.LisSubTestCode}, CanSave={rs.CanSave}");

                return rs;
            }

            LogVerbose(VerboseCategory.ValidationCheck, $"Result skipped: Type={seg[2]} (not numeric 'NM')");
            // A default Result is returned here; unlike the unconfigured case above, CanSave is
            // not set explicitly.
            return new Result();
        }

        protected override void SendAck(bool isOk = true)
        {
            LogVerbose(VerboseCategory.DataSending, $"Mindray 3107 - Building ACK^R01 acknowledgment (IsOk={isOk})");

            string dt = DateTime.Now.ToString("yyyyMMddHHmmss");
            // Both MSH-10 and MSA-2 echo the request's control ID, and the timestamp is local time
            // in 14 digits; isOk only reaches the log, so MSA always carries AA.
            string message = vt + $"MSH|^~\\&|PelreTo||{DeviceName}||{dt}||ACK^R01|{RequestMessageControlID}|P|2.3.1||||||UNICODE" + cr;
            message += $"MSA|AA|{RequestMessageControlID}" + fs + cr;

            LogVerbose(VerboseCategory.DataSending, "ACK message constructed with MSA|AA acknowledgment");
            SendMessage(new EvaluatorMessageEventArgs(message));
        }


        protected override ResultType GetResultType(string Message)
        {
            LogVerbose(VerboseCategory.ResultProcessing, "Mindray 3107 - Determining result type from MSH segment");

            // Starting as Sample means a message without any MSH segment is treated as a sample.
            ResultType t = ResultType.Sample;

            var recs = Message.Split(new[] { EndOfLine }, StringSplitOptions.RemoveEmptyEntries);

            foreach (var rec in recs)
            {
                if (GetRecordType(rec) == HeaderRecordType)
                {
                    // Index 10 of an MSH is MSH-11, the processing ID, because MSH-1 is the '|'
                    // itself; SendAck puts 'P' at the same index. An MSH with fewer than 11 fields
                    // throws here.
                    var f = rec.Split('|')[10];
                    // 'P' or an empty field means a patient sample; any other value, such as 'D'
                    // or 'T', is taken as QC.
                    if (f == "P" || f == "")
                    {
                        t = ResultType.Sample;
                        LogVerbose(VerboseCategory.ResultProcessing, $"Result type: Sample (MSH Field10='{f}')");
                    }
                    else
                    {
                        t = ResultType.QC;
                        LogVerbose(VerboseCategory.ResultProcessing, $"Result type: QC (MSH Field10='{f}')");
                    }
                    // Only the first MSH is read; later ones are ignored.
                    break;
                }
            }
            return t;
        }

        protected override string GetOrderSampleNumber(string Message)
        {
            LogVerbose(VerboseCategory.OrderRequest, "Mindray 3107 - Extracting sample number from OBR segment");

            var recs = Message.Split(separator, StringSplitOptions.RemoveEmptyEntries);

            foreach (var rec in recs)
            {
                if (GetRecordType(rec) == ObservationRequestRecordType)
                {
                    // Field 3 of the first OBR is returned after trimming spaces; if the message
                    // has no OBR, the loop ends and an empty string is returned.
                    string s = rec.Split('|')[3];
                    LogVerboseParsing(ObservationRequestRecordType, "Field3_SampleNumber", s.Trim());
                    LogVerbose(VerboseCategory.OrderRequest, $"Sample number extracted: {s.Trim()}");
                    return s.Trim();
                }
            }

            LogVerbose(VerboseCategory.ValidationCheck, "OBR segment not found - returning empty");
            return "";
        }
    }
}
