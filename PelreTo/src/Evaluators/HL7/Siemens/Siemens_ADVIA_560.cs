/*
 * Reads HL7 result messages from an analyzer that reports OBX values as text, which may be
 * subtests of grouped tests. A message counts as a result only when a header's type compares equal
 * to ORU$R01, and its sample number comes from the first OBR. GetMessageType and
 * GetOrderSampleNumber split segments on the carriage return in separator. Each TX OBX is mapped
 * to a configured test and passed to ProcessDeviceResult as either a subtest or a plain test, and
 * SendAck replies with a short v2.5 acknowledgment.
 */
using System;
using PelreTo.DatabaseLayer.Models;
using System.Linq;
using PelreTo.Enums.Logging;
using PelreTo.Enums.Protocol;
using PelreTo.Models;
using PelreTo.Models.AppEventArgs;

namespace PelreTo.Evaluators.HL7.Siemens
{
    internal class Siemens_ADVIA_560 : HL7, IGroupResultSupport
    {
        /// <summary>
        /// Holds the delimiter for this class's own segment splitting; with RemoveEmptyEntries,
        /// consecutive carriage returns leave no blank segments.
        /// </summary>
        internal static readonly string[] separator = new string[] { "\r" };

        public Siemens_ADVIA_560(Analyzer analyzer) : base(analyzer)
        {
            DeviceName = "ADVIA";
            LogVerbose(VerboseCategory.SessionLifecycle, "Siemens ADVIA 560 evaluator initialized (HL7 v2.5 with group result support, TX field type)");
        }

        /// <summary>
        /// Handles only text OBX values. For 'OBX|1|TX|WBC||7.1', the device code is 'WBC', the
        /// full OBX-3 with any components, and the value is '7.1'. A segment with fewer than six
        /// elements throws IndexOutOfRangeException.
        /// </summary>
        protected override Result GetResult(string record)
        {
            LogVerbose(VerboseCategory.ResultProcessing, "Siemens ADVIA 560 - Extracting result from OBX segment");
            var obxArray = record.Split(new[] { '|' });
            if (obxArray[2] == "TX")
            {
                var deviceCode = obxArray[3];
                var deviceValue = obxArray[5];

                // Log parsing details
                LogVerboseParsing(ObservationResultRecordType, "Field3_TestCode", deviceCode);
                LogVerboseParsing(ObservationResultRecordType, "Field5_ResultValue", deviceValue);

                LogVerbose(VerboseCategory.TestMapping, $"Resolving test configuration for device code '{deviceCode}' (group-capable device)");

                // A null test means the code is not configured for this barcode, so the value is
                // logged as ignored and the Result is marked unsavable.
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
        /// isOk is only logged, and MSA always carries AA and the request control ID. The header
        /// uses '^' in MSH-2, names 'host' as sender and DeviceName as receiver, and ends after
        /// version 2.5 in MSH-12, with no character set field.
        /// </summary>
        protected override void SendAck(bool isOk = true)
        {
            LogVerbose(VerboseCategory.DataSending, $"Siemens ADVIA 560 - Building ACK acknowledgment (IsOk={isOk})");

            var currentDateTime = DateTime.Now.ToString("yyyyMMddHHmmss");

            string message = vt + "MSH|^~\\&|" + "host" + "|" + "|"
                           + DeviceName + "|" + "|" + currentDateTime + "|" + "|" + "ACK|" + RequestMessageControlID
                           + "|P" + "|2.5" + cr;
            message += "MSA|AA|" + RequestMessageControlID + fs + cr;

            LogVerbose(VerboseCategory.DataSending, "ACK message constructed with MSA|AA acknowledgment");

            SendMessage(new EvaluatorMessageEventArgs(message, ""));
        }

        /// <summary>
        /// The match is exact, with '$' between ORU and R01; any other value from
        /// GetHeaderMessageType, such as ORU_R01, leaves the type as None.
        /// </summary>
        protected override RequestType GetMessageType(string Message)
        {
            LogVerbose(VerboseCategory.DataParsing, "Siemens ADVIA 560 - Determining message type from MSH segment");

            RequestType type = RequestType.None;
            string[] records = Message.Split(separator, StringSplitOptions.RemoveEmptyEntries);
            foreach (string record in records)
            {
                if (GetRecordType(record) == HeaderRecordType)
                {
                    if (GetHeaderMessageType(record) == @"ORU$R01")
                    {
                        type = RequestType.Result;
                        LogVerbose(VerboseCategory.DataParsing, "Message type: Result (ORU$R01)");
                        break;
                    }
                }
            }

            if (type == RequestType.None)
            {
                LogVerbose(VerboseCategory.ValidationCheck, "Message type: None (not ORU$R01)");
            }

            return type;
        }


        /// <summary>
        /// Returns the trimmed OBR-2 of the first OBR, so 'OBR|1| 778 |...' gives '778'. With no
        /// OBR it returns empty, and an OBR with fewer than three elements throws.
        /// </summary>
        protected override string GetOrderSampleNumber(string Message)
        {
            LogVerbose(VerboseCategory.OrderRequest, "Siemens ADVIA 560 - Extracting sample number from OBR segment");

            string[] records = Message.Split(separator, StringSplitOptions.RemoveEmptyEntries);
            foreach (string record in records)
            {
                if (GetRecordType(record) == ObservationRequestRecordType)
                {
                    string array = record.Split(new[] { '|' })[2];
                    LogVerboseParsing(ObservationRequestRecordType, "Field2_SampleNumber", array.Trim());
                    LogVerbose(VerboseCategory.OrderRequest, $"Sample number extracted: {array.Trim()}");
                    return array.Trim();
                }
            }

            LogVerbose(VerboseCategory.ValidationCheck, "OBR segment not found - returning empty");
            return "";
        }

        /// <summary>
        /// Every message is treated as sample-level; the message argument is not inspected.
        /// </summary>
        protected override ResultType GetResultType(string Message)
        {
            LogVerbose(VerboseCategory.ResultProcessing, "Siemens ADVIA 560 - Result type: Sample (all results are sample-level)");
            return ResultType.Sample;
        }
    }
}
