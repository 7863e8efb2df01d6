/*
 * Reads Spinreact Spincell3 HL7 messages on top of the shared HL7 evaluator, changing how the
 * sample number, the sample/QC decision and each OBX result are read. The sample number comes from
 * OBR-3 of the first OBR segment, and the sample/QC decision from MSH-11 of the first MSH segment.
 * Each numeric OBX result is mapped either as a subtest of a group test or as an individual test,
 * depending on how its device code is configured for the current BarCode. No ACK is sent.
 */
using PelreTo.DatabaseLayer.Models;
using PelreTo.Enums.Protocol;
using PelreTo.Models;

using System;
using System.Linq;
using VerboseCategory = PelreTo.Enums.Logging.VerboseCategory;

namespace PelreTo.Evaluators.HL7.Spinreact
{
    internal class Spincell3 : HL7, IGroupResultSupport
    {
        #region CONSTRUCTOR
        public Spincell3(Analyzer analyzer)
            : base(analyzer)
        {
            LogVerbose(VerboseCategory.SessionLifecycle, "Spincell3 evaluator initialized (HL7 with group result support, no ACK)");
        }
        #endregion
        #region METHODS
        /// <summary>
        /// Only OBX segments whose value type (OBX-2) is "NM" are mapped; any other type returns a
        /// Result with default values. OBX-3 is used whole as the device code, without splitting on
        /// '^'.
        /// </summary>
        protected override Result GetResult(string record)
        {
            LogVerbose(VerboseCategory.ResultProcessing, "Spincell3 - Extracting result from OBX segment");

            String[] Fields = record.Split('|');
            if (Fields[2] == "NM")  // Only handle number resutls
            {
                string deviceCode = Fields[3];
                string resultValue = Fields[5];
                
                LogVerboseParsing(ObservationResultRecordType, "Field3_TestCode", deviceCode);
                LogVerboseParsing(ObservationResultRecordType, "Field5_ResultValue", resultValue);
                LogVerbose(VerboseCategory.TestMapping, $"Resolving test configuration for device code '{deviceCode}' (group-capable device)");
                
                // Resolve the test (group or individual subtest) via helper - handles both flows
                TestData test = ResolveTestForGroupCapableDevice(deviceCode, BarCode);
                
                // An unresolved code is logged as ignored together with its raw value, and a
                // non-saveable Result is returned.
                if (test == null)
                {
                    LogVerbose(VerboseCategory.TestMapping, $"Test resolution failed: Device code '{deviceCode}' not configured");
                    LogTestIgnored(deviceCode, "", "not configured", "", resultValue);
                    return new Result { CanSave = false };
                }

                LogVerbose(VerboseCategory.TestMapping, $"Test resolved: DeviceCode={deviceCode} → Test={test.Name} (ID={test.ID})");

                // Determine processing mode
                bool isGroupMode = SubTest.GetSubTestsByTestID(test.ID).Any(st => st.SubTestCode == deviceCode);
                string processingMode = isGroupMode ? "Group mode (subtest processing)" : "Individual mode (direct test)";
                LogVerbose(VerboseCategory.ResultProcessing, $"Processing mode: {processingMode} (HasSubTests={isGroupMode})");

                // Process as GROUP (subtest) or INDIVIDUAL (test) based on whether subtests exist
                Result result = isGroupMode
                    ? ProcessDeviceResult("", resultValue, BarCode, deviceCode)
                    : ProcessDeviceResult(deviceCode, resultValue, BarCode, "");
                
                // In group mode the device code goes in as the subtest code with an empty parent.
                // In individual mode it goes in as the parent code. The OBX value is passed as the
                // result value in both cases.
                LogVerbose(VerboseCategory.ResultProcessing, $"Result processed: TestCode={result.LisTestCode}, SubTestCode={result.LisSubTestCode}, CanSave={result.CanSave}");
                return result;
            }

            LogVerbose(VerboseCategory.ValidationCheck, $"Result skipped: Type={Fields[2]} (not numeric 'NM')");
            return new Result();
        }

        /// <summary>
        /// Replaces the inherited ACK with a log line, so nothing is written back to the device.
        /// </summary>
        protected override void SendAck(bool isOk = true)
        {
            LogVerbose(VerboseCategory.DataSending, "Spincell3 - No ACK sent (device does not require acknowledgment)");
            // Override to prevent ACK from being sent
        }

        /// <summary>
        /// Only the first MSH line is used: fields[10] is MSH-11 because MSH-1 is the separator
        /// itself and is not a split field. "P" or empty means sample, any other value such as "Q"
        /// or "T" means QC, and a message with no MSH line stays Sample.
        /// </summary>
        protected override ResultType GetResultType(string Message)
        {
            LogVerbose(VerboseCategory.ResultProcessing, "Spincell3 - Determining result type from MSH segment");
            
            ResultType resultType = ResultType.Sample;

            String[] messageRecord = Message.Split(new String[] { EndOfLine }, StringSplitOptions.RemoveEmptyEntries);

            foreach (String record in messageRecord)
            {
                if (GetRecordType(record) == HeaderRecordType)
                {
                    String[] Fields = record.Split('|');
                    string field10 = Fields[10];
                    
                    if (field10 == "P" || field10 == "")
                    {
                        resultType = ResultType.Sample;
                        LogVerbose(VerboseCategory.ResultProcessing, $"Result type: Sample (MSH Field10='{field10}')");
                        break;
                    }
                    else
                    {
                        resultType = ResultType.QC;
                        LogVerbose(VerboseCategory.ResultProcessing, $"Result type: QC (MSH Field10='{field10}')");
                        break;
                    }
                }
            }

            return resultType;
        }

        /// <summary>
        /// Splits lines on "\r" through separator rather than EndOfLine, and returns the trimmed
        /// OBR-3 of the first OBR line, or "" when no OBR line exists.
        /// </summary>
        protected override string GetOrderSampleNumber(string Message)
        {
            LogVerbose(VerboseCategory.OrderRequest, "Spincell3 - Extracting sample number from OBR segment");
            
            String[] messageRecord = Message.Split(separator, StringSplitOptions.RemoveEmptyEntries);

            foreach (String record in messageRecord)
            {
                if (GetRecordType(record) == ObservationRequestRecordType)
                {
                    String[] Fields = record.Split('|');
                    string sampleNumber = Fields[3];
                    LogVerboseParsing(ObservationRequestRecordType, "Field3_SampleNumber", sampleNumber.Trim());
                    LogVerbose(VerboseCategory.OrderRequest, $"Sample number extracted: {sampleNumber.Trim()}");
                    return sampleNumber.Trim();
                }
            }

            LogVerbose(VerboseCategory.ValidationCheck, "OBR segment not found - returning empty");
            return "";
        }
        #endregion
        #region DATMEMBERS
        /// <summary>
        /// Line separator used only by GetOrderSampleNumber.
        /// </summary>
        internal readonly static String[] separator = new String[] { "\r" };
        #endregion
    }
}
