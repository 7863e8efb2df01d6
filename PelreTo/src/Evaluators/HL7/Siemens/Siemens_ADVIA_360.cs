/*
 * Reads HL7 result messages from an analyzer whose OBX values arrive as text and may belong to
 * grouped tests. GetMessageType treats a message as a result only when a header's type equals
 * ORU_R01, and reports None otherwise. GetMessageType and GetOrderSampleNumber split segments on
 * separator, and the sample number is taken from the header. Each TX OBX is resolved against
 * configured tests and passed to ProcessDeviceResult either as a subtest or as a plain test, and
 * SendAck always answers AA.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using PelreTo.DatabaseLayer.Models;
using PelreTo.Enums.Logging;
using PelreTo.Enums.Protocol;
using PelreTo.LisLayer;
using PelreTo.Models;
using PelreTo.Models.AppEventArgs;
using Newtonsoft.Json;

namespace PelreTo.Evaluators.HL7.Siemens
{
    internal class Siemens_ADVIA_360 : HL7, IGroupResultSupport
    {
        /// <summary>
        /// Holds the segment delimiter used by this class's own parsing instead of the inherited
        /// EndOfLine; with RemoveEmptyEntries, blank segments are dropped.
        /// </summary>
        internal static readonly string[] separator = new string[] { "\r" };

        public Siemens_ADVIA_360(Analyzer analyzer) : base(analyzer)
        {
            DeviceName = "Advia360";
            LogVerbose(VerboseCategory.SessionLifecycle, "Siemens ADVIA 360 evaluator initialized (HL7 v2.5.1 with group result support, TX field type, WINDOWS-1250)");
        }

        /// <summary>
        /// Processes only OBX-2 'TX'. The whole OBX-3, components included, is the device code and
        /// OBX-5 is the value, so 'OBX|1|TX|GLU||5.2' gives code 'GLU' and value '5.2'. A segment
        /// with fewer than six elements throws IndexOutOfRangeException.
        /// </summary>
        protected override Result GetResult(string record)
        {
            LogVerbose(VerboseCategory.ResultProcessing, "Siemens ADVIA 360 - Extracting result from OBX segment");
            var obxArray = record.Split(new[] { '|' });
            if (obxArray[2] == "TX")
            {
                var deviceCode = obxArray[3];
                var deviceValue = obxArray[5];

                // Log parsing details
                LogVerboseParsing(ObservationResultRecordType, "Field3_TestCode", deviceCode);
                LogVerboseParsing(ObservationResultRecordType, "Field5_ResultValue", deviceValue);

                LogVerbose(VerboseCategory.TestMapping, $"Resolving test configuration for device code '{deviceCode}' (group-capable device)");

                // Resolution uses both the code and BarCode. A null test means the code is not
                // configured, so the value is logged as ignored and the Result is marked
                // unsavable.
                var test = ResolveTestForGroupCapableDevice(deviceCode, BarCode);

                if (test is null)
                {
                    LogVerbose(VerboseCategory.TestMapping, $"Test resolution failed: Device code '{deviceCode}' not configured");
                    LogTestIgnored(deviceCode, "", "not configured", "", deviceValue);
                    return new Result { CanSave = false };
                }

                LogVerbose(VerboseCategory.TestMapping, $"Test resolved: DeviceCode={deviceCode} → Test={test.Name} (ID={test.ID})");

                // Determine if this is a group test or individual test
                bool isGroupTest = SubTest.GetSubTestsByTestID(test.ID).Any(st => st.SubTestCode == deviceCode);
                string processingMode = isGroupTest ? "Group mode (subtest processing)" : "Individual mode (direct test)";

                LogVerbose(VerboseCategory.ResultProcessing, $"Processing mode: {processingMode} (HasSubTests={isGroupTest})");

                // Process result based on test type
                Result result;
                if (isGroupTest)
                {
                    // Group test with subtests
                    result = ProcessDeviceResult("", deviceValue, BarCode, deviceCode);
                }
                else
                {
                    // Individual test or single subtest
                    result = ProcessDeviceResult(deviceCode, deviceValue, BarCode, "");
                }

                LogVerbose(VerboseCategory.ResultProcessing, $"Result processed: TestCode={result.LisTestCode}, SubTestCode={result.LisSubTestCode}, CanSave={result.CanSave}");

                return result;
            }
            else
            {
                LogVerbose(VerboseCategory.ValidationCheck, $"Result skipped: Type={obxArray[2]} (not text 'TX')");
            }

            return new Result();
        }

        /// <summary>
        /// isOk only reaches the log: the reply is always MSA AA with the request control ID. The
        /// header names 'host' as sender and DeviceName as receiver, puts '$' as the component
        /// separator in MSH-2, fixes version 2.5.1 and carries WINDOWS-1250 in MSH-18. The
        /// timestamp is local time with no offset.
        /// </summary>
        protected override void SendAck(bool isOk = true)
        {
            LogVerbose(VerboseCategory.DataSending, $"Siemens ADVIA 360 - Building ACK acknowledgment (IsOk={isOk})");

            var currentDateTime = DateTime.Now.ToString("yyyyMMddHHmmss");

            string message = vt + "MSH|$~\\&|" + "host" + "|" + "|" + DeviceName + "|" + "|"
                           + currentDateTime + "|" + "|" + "ACK|" + RequestMessageControlID
                           + "|P" + "|2.5.1" + "||||||WINDOWS-1250|||" + cr;
            // fs follows MSA directly, so the ACK has only two segments.
            message += "MSA|AA|" + RequestMessageControlID + fs + cr;

            LogVerbose(VerboseCategory.DataSending, "ACK message constructed with MSA|AA acknowledgment (WINDOWS-1250 charset)");

            SendMessage(new EvaluatorMessageEventArgs(message, ""));
        }

        /// <summary>
        /// Scans header segments until one has type ORU_R01; if none does, or there is no header,
        /// it returns None.
        /// </summary>
        protected override RequestType GetMessageType(string Message)
        {
            LogVerbose(VerboseCategory.DataParsing, "Siemens ADVIA 360 - Determining message type from MSH segment");

            RequestType type = RequestType.None;
            string[] records = Message.Split(separator, StringSplitOptions.RemoveEmptyEntries);
            foreach (string record in records)
            {
                if (GetRecordType(record) == HeaderRecordType)
                {
                    if (GetHeaderMessageType(record) == "ORU_R01")
                    {
                        type = RequestType.Result;
                        LogVerbose(VerboseCategory.DataParsing, "Message type: Result (ORU_R01)");
                        break;
                    }
                }
            }

            if (type == RequestType.None)
            {
                LogVerbose(VerboseCategory.ValidationCheck, "Message type: None (not ORU_R01)");
            }

            return type;
        }

        /// <summary>
        /// Reads element 9 of the first header split on '|', which is MSH-10 by HL7 numbering.
        /// Example: 'MSH|^~\&amp;|a|b|c|d|t||ORU|S42' gives 'S42'. With no header it returns empty,
        /// and a header with fewer than ten elements throws.
        /// </summary>
        protected override string GetOrderSampleNumber(string Message)
        {
            LogVerbose(VerboseCategory.OrderRequest, "Siemens ADVIA 360 - Extracting sample number from MSH segment (unique: Field9)");

            string[] records = Message.Split(separator, StringSplitOptions.RemoveEmptyEntries);
            foreach (string record in records)
            {
                if (GetRecordType(record) == HeaderRecordType)
                {
                    string array = record.Split(new[] { '|' })[9];
                    LogVerboseParsing(HeaderRecordType, "Field9_SampleNumber", array.Trim());
                    LogVerbose(VerboseCategory.OrderRequest, $"Sample number extracted: {array.Trim()}");
                    return array.Trim();
                }
            }

            LogVerbose(VerboseCategory.ValidationCheck, "MSH segment not found - returning empty");
            return "";
        }

        /// <summary>
        /// Every message is treated as sample-level regardless of content.
        /// </summary>
        protected override ResultType GetResultType(string Message)
        {
            LogVerbose(VerboseCategory.ResultProcessing, "Siemens ADVIA 360 - Result type: Sample (all results are sample-level)");
            return ResultType.Sample;
        }
    }
}
