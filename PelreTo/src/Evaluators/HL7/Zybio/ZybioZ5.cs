/*
 * Parses results and queries from a hematology analyzer that identifies tests by the first '^'
 * component of OBX-3, and answers results and queries with different acknowledgments. The
 * constructor sets VersionID and CharacterSet, which SendAck writes into MSH-12 and MSH-18.
 * GetResult checks the field count and value type, resolves the code to a configured test, and
 * hands the value on as a test or a subtest. GetOrderSampleNumber reads OBR-3 and
 * GetQuerySampleNumber reads QRD-8 from the first usable matching segment, both splitting on '\r'.
 * SendAck picks ACK^R01 or ACK^Q03 from the base RequestType, and isOk selects AA/AE or OK/NF.
 */
using PelreTo.Enums.Logging;
using PelreTo.Enums.Protocol;
using PelreTo.DatabaseLayer.Models;
using PelreTo.Models;
using PelreTo.Models.AppEventArgs;
using System;
using System.Linq;

namespace PelreTo.Evaluators.HL7.Zybio
{
    /// <summary>
    /// Zybio Z5/Z51 Hematology Analyzer HL7 Evaluator (HL7 v2.3.1).
    /// Handles LOINC-coded test results and CBC group result processing.
    /// </summary>
    /// <remarks>
    /// Protocol Characteristics:
    /// <list type="bullet">
    ///   <item>HL7 version: 2.3.1</item>
    ///   <item>Character encoding: UNICODE</item>
    ///   <item>LOINC codes: first '^' component of OBX-3 is the LOINC code, the second the test name</item>
    ///   <item>Sample ID: OBR-3 with optional '^' delimiter (NUM1868^_2384)</item>
    ///   <item>Group support: IGroupResultSupport interface enables CBC subtest processing</item>
    /// </list>
    /// 
    /// Response Messages:
    /// - ACK^R01: Acknowledge successful result receipt (MSA|AA|message control ID)
    /// - ACK^Q03: Acknowledge query response with QAK result (QAK|SR|OK or QAK|SR|NF)
    /// </remarks>
    public class ZybioZ5 : HL7, IGroupResultSupport
    {
        /// <summary>
        /// Segment separator for both sample-number lookups, independent of EndOfLine.
        /// </summary>
        private static readonly string[] separator = new[] { "\r" };

        public ZybioZ5(Analyzer analyzer) : base(analyzer)
        {
            // These two values reach the device only through the MSH header built in SendAck.
            VersionID = "2.3.1";
            CharacterSet = "UNICODE";

            LogVerbose(VerboseCategory.SessionLifecycle, "Zybio Z5/Z51 evaluator initialized (HL7 v2.3.1, LOINC codes, group result support)");
        }

        protected override Result GetResult(string record)
        {
            LogVerbose(VerboseCategory.ResultProcessing, "Zybio Z5 - Extracting result from OBX segment");

            var seg = record.Split('|');
            
            // Validate numeric result
            if (seg.Length < 6 || seg[2] != "NM")
            {
                // The length guard keeps seg[5] in range; the logged type is empty when even OBX-2
                // is missing.
                LogVerbose(VerboseCategory.ValidationCheck, $"Result skipped: Type={(seg.Length > 2 ? seg[2] : "")} (not numeric 'NM')");
                return new Result { CanSave = false };
            }

            // OBX-3: Test Code (LOINC format)
            var tcs = seg[3].Split('^');
            if (tcs.Length < 1)
            {
                LogVerbose(VerboseCategory.ValidationCheck, "Result skipped: OBX-3 missing LOINC code");
                return new Result { CanSave = false };
            }

            // For an OBX-3 of '1234-5^WBC', loincCode becomes '1234-5' and testName 'WBC'; a field
            // without '^' leaves testName empty.
            string loincCode = tcs[0].Trim();
            string testName = tcs.Length > 1 ? tcs[1].Trim() : "";

            // OBX-5: Result Value
            string resultValue = seg[5].Trim();
            // The value is trimmed but otherwise passed on as received.
            LogVerboseParsing(ObservationResultRecordType, "Field3_LOINCCode", loincCode);
            LogVerboseParsing(ObservationResultRecordType, "Field3_TestName", testName);
            LogVerboseParsing(ObservationResultRecordType, "Field5_ResultValue", resultValue);

            LogVerbose(VerboseCategory.TestMapping, $"Resolving test configuration for LOINC code '{loincCode}' (group-capable device)");

            // Resolve test configuration
            var tst = ResolveTestForGroupCapableDevice(loincCode, BarCode);
            // Null means the LOINC code has no configuration; testName is used only in this
            // ignored-result log.
            if (tst == null)
            {
                LogVerbose(VerboseCategory.TestMapping, $"Test resolution failed: LOINC code '{loincCode}' not configured");
                LogTestIgnored(loincCode, testName, "not configured", "", resultValue);
                return new Result { CanSave = false };
            }

            LogVerbose(VerboseCategory.TestMapping, $"Test resolved: LOINCCode={loincCode} → Test={tst.Name} (ID={tst.ID})");

            // Determine if test has subtests
            var sts = SubTest.GetSubTestsByTestID(tst.ID);
            // Group mode when a subtest of the resolved test carries the same LOINC code, e.g. a
            // CBC test whose subtests include '1234-5' makes that value a subtest result.
            bool hasSts = sts.Any(st => st.SubTestCode == loincCode);

            LogVerbose(VerboseCategory.ResultProcessing, $"Processing mode: {(hasSts ? "Group mode (CBC subtest processing)" : "Individual mode (direct test)")} (HasSubTests={hasSts})");

            // Exactly one code argument is filled: the first for a plain test, the fourth for a
            // subtest.
            var rs = ProcessDeviceResult(
                hasSts ? "" : loincCode,
                resultValue,
                BarCode,
                hasSts ? loincCode : ""
            );

            LogVerbose(VerboseCategory.ResultProcessing, $"Result processed: TestCode={rs.LisTestCode}, SubTestCode={rs.LisSubTestCode}, CanSave={rs.CanSave}");

            return rs;
        }

        protected override string GetOrderSampleNumber(string Message)
        {
            LogVerbose(VerboseCategory.OrderRequest, "Zybio Z5 - Extracting sample number from OBR segment");

            var recs = Message.Split(separator, StringSplitOptions.RemoveEmptyEntries);
            foreach (var rec in recs)
            {
                if (GetRecordType(rec) == ObservationRequestRecordType)
                {
                    var fields = rec.Split('|');
                    // An OBR with three or fewer fields is skipped and the search goes on to later
                    // segments instead of throwing.
                    if (fields.Length > 3)
                    {
                        // OBR-3 Filler Order Number - format: NUM1868^_2384
                        string sampleNo = fields[3].Trim();
                        // For 'NUM1868^_2384' only 'NUM1868' is kept; a value without '^' is
                        // returned whole.
                        if (sampleNo.Contains('^'))
                        {
                            sampleNo = sampleNo.Split('^')[0].Trim();
                        }
                        LogVerboseParsing(ObservationRequestRecordType, "Field3_SampleID", sampleNo);
                        LogVerbose(VerboseCategory.OrderRequest, $"Sample number extracted: {sampleNo}");
                        return sampleNo;
                    }
                }
            }

            LogVerbose(VerboseCategory.ValidationCheck, "OBR segment not found or missing sample ID - returning empty");
            return "";
        }

        protected override string GetQuerySampleNumber(string Message)
        {
            LogVerbose(VerboseCategory.OrderRequest, "Zybio Z5 - Extracting sample number from QRD segment");

            var recs = Message.Split(separator, StringSplitOptions.RemoveEmptyEntries);
            foreach (var rec in recs)
            {
                if (GetRecordType(rec) == QueryDefinitionSegmentRecordType)
                {
                    var fields = rec.Split('|');
                    // A QRD needs at least nine fields for index 8 (QRD-8); shorter ones are
                    // skipped, and with none found the result is an empty string.
                    if (fields.Length > 8)
                    {
                        // QRD-8 Who Subject Filter - contains sample ID
                        string sampleNo = fields[8].Trim();
                        LogVerboseParsing(QueryDefinitionSegmentRecordType, "Field8_SampleID", sampleNo);
                        LogVerbose(VerboseCategory.OrderRequest, $"Query sample number extracted: {sampleNo}");
                        return sampleNo;
                    }
                }
            }

            LogVerbose(VerboseCategory.ValidationCheck, "QRD segment not found or missing sample ID - returning empty");
            return "";
        }

        protected override void SendAck(bool isOk = true)
        {
            LogVerbose(VerboseCategory.DataSending, $"Zybio Z5 - Building ACK acknowledgment (IsOk={isOk})");

            var dt = DateTime.Now.ToString("yyyyMMddHHmmss");

            // Build and send MSH + MSA messages based on request type
            if (RequestType == RequestType.Result)
            {
                // For result messages, send ACK^R01 with MSA
                string msg = vt + $"MSH|^~\\&|PelreTo||{DeviceName}||{dt}||ACK^R01|{RequestMessageControlID}|P|{VersionID}||||||{CharacterSet}" + cr;
                
                // Accepted results get MSA|AA with MSA-6 set to 0; rejected ones get MSA|AE with
                // 100 and the text 'Segment sequence error'. In both cases cr ends the segment,
                // then fs and cr close the frame.
                if (isOk)
                {
                    msg += $"MSA|AA|{RequestMessageControlID}|Message accepted|||0|" + cr + fs + cr;
                    LogVerbose(VerboseCategory.DataSending, $"ACK^R01 message constructed with MSA|AA (accepted)");
                }
                else
                {
                    msg += $"MSA|AE|{RequestMessageControlID}|Segment sequence error|||100|" + cr + fs + cr;
                    LogVerbose(VerboseCategory.DataSending, $"ACK^R01 message constructed with MSA|AE (error)");
                }

                // The outgoing message is logged before it is sent, in both branches.
                LogDeviceMessage(msg, LogDirection.Out, PelreTo.Enums.Logging.Participant.Device);
                SendMessage(new EvaluatorMessageEventArgs(msg));
            }
            else
            {
                // For query messages, send ACK^Q03 with MSA and QAK
                string msg = vt + $"MSH|^~\\&|PelreTo||{DeviceName}||{dt}||ACK^Q03|{RequestMessageControlID}|P|{VersionID}||||||{CharacterSet}" + cr;
                // Every request type other than Result lands here, and MSA always says AA even
                // when isOk is false; the outcome is carried by QAK-2 instead.
                msg += $"MSA|AA|{RequestMessageControlID}|Message accepted|||0|" + cr;
                // ERR|0 is always placed between MSA and QAK.
                msg += $"ERR|0|" + cr;
                
                // isOk true gives QAK|SR|OK and false gives QAK|SR|NF; either way fs and cr end
                // the frame.
                if (isOk)
                {
                    msg += $"QAK|SR|OK|" + cr + fs + cr;
                    LogVerbose(VerboseCategory.DataSending, $"ACK^Q03 message constructed with QAK|SR|OK (query accepted)");
                }
                else
                {
                    msg += $"QAK|SR|NF|" + cr + fs + cr;
                    LogVerbose(VerboseCategory.DataSending, $"ACK^Q03 message constructed with QAK|SR|NF (no data found)");
                }

                LogDeviceMessage(msg, LogDirection.Out, PelreTo.Enums.Logging.Participant.Device);
                SendMessage(new EvaluatorMessageEventArgs(msg));
            }
        }
    }
}
