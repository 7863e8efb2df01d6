/*
 * Converts Convergent HL7 result messages into results. Every message is treated as a sample
 * result: the sample number is the trimmed PID-3 of the first PID segment, and each OBX segment
 * with value type NM becomes a result. The device code from OBX-3 is first resolved to a
 * configured test. It is then passed to ProcessDeviceResult either as a sub-test code (group mode)
 * or as a test code. No acknowledgement is ever sent back to the device.
 */
using PelreTo.DatabaseLayer.Models;
using PelreTo.Models;
using System;
using System.Linq;

namespace PelreTo.Evaluators.HL7.Convergent
{
    public class X3 : HL7, IGroupResultSupport
    {
        /// <summary>
        /// Splits a message into segments on carriage returns only; with RemoveEmptyEntries, blank
        /// entries from consecutive CRs are dropped.
        /// </summary>
        internal static readonly string[] separator = new string[] { "\r" };

        public X3(DatabaseLayer.Models.Analyzer analyzer) : base(analyzer)
        {
        }

        /// <summary>
        /// The record is one OBX segment split on '|', read as type at index 2, identifier at 3 and
        /// value at 5. For example "OBX|1|NM|01^GLU||5.4" gives device code "GLU" and value "5.4".
        /// </summary>
        protected override PelreTo.Models.Result GetResult(string record)
        {
            LogVerbose(PelreTo.Enums.Logging.VerboseCategory.ResultProcessing, "Convergent X5 - Extracting result from OBX segment");

            string[] data = record.Split('|');
            LogVerboseParsing(ObservationResultRecordType, "Field2_ValueType", data.Length > 2 ? data[2] : "");

            if (data[2] == "NM") // only numeric data is taken into account
            {
                // When OBX-3 has components the device code is component 1; otherwise OBX-3 is the code itself. The raw value is logged either way.
                string deviceCode;
                string rawObx3 = data[3];
                LogVerboseParsing(ObservationResultRecordType, "Field3_RawTestIdentifier", rawObx3);
                if (data[3].Contains('^'))
                {
                    string[] testCodeComponents = data[3].Split('^');
                    // Because the field contains '^', the split yields at least two parts, so
                    // component 1 is taken; "GLU^" would give an empty device code.
                    deviceCode = testCodeComponents.Length > 1 ? testCodeComponents[1] : data[3];
                    LogVerbose(PelreTo.Enums.Logging.VerboseCategory.DataParsing, $"Device code extracted from component 1: {deviceCode} (raw='{rawObx3}')");
                }
                else
                {
                    deviceCode = data[3];
                    LogVerbose(PelreTo.Enums.Logging.VerboseCategory.DataParsing, $"Device code extracted directly: {deviceCode}");
                }

                string resultValue = data[5];
                LogVerboseParsing(ObservationResultRecordType, "Field5_ResultValue", resultValue);
                LogVerbose(PelreTo.Enums.Logging.VerboseCategory.ResultProcessing, $"Numeric result detected: TestCode={deviceCode}, Value={resultValue}");

                LogVerbose(PelreTo.Enums.Logging.VerboseCategory.TestMapping, $"Resolving test configuration for device code '{deviceCode}' (group-capable device)");
                var test = ResolveTestForGroupCapableDevice(deviceCode, this.BarCode);
                if (test == null)
                {
                    LogVerbose(PelreTo.Enums.Logging.VerboseCategory.TestMapping, $"Test resolution failed: Device code '{deviceCode}' not configured");
                    LogTestIgnored(deviceCode, "", "not configured", "", resultValue);
                    // An unconfigured code is logged as ignored and returned with CanSave=false so
                    // the value is not stored.
                    return new PelreTo.Models.Result { CanSave = false };
                }

                LogVerbose(PelreTo.Enums.Logging.VerboseCategory.TestMapping, $"Test resolved: DeviceCode={deviceCode} → Test={test.Name} (ID={test.ID})");

                // Group mode applies only when the resolved test has a sub-test whose SubTestCode
                // equals the device code itself.
                bool hasSubTests = DatabaseLayer.Models.SubTest.GetSubTestsByTestID(test.ID).Any(st => st.SubTestCode == deviceCode);
                string processingMode = hasSubTests ? "Group mode (subtest processing)" : "Individual mode (direct test)";
                LogVerbose(PelreTo.Enums.Logging.VerboseCategory.ResultProcessing, $"Processing mode: {processingMode} (HasSubTests={hasSubTests})");

                // In group mode the code goes in the sub-test slot with an empty test code;
                // otherwise the code goes in the test slot with an empty sub-test code.
                var result = hasSubTests
                    ? ProcessDeviceResult("", resultValue, this.BarCode, deviceCode)
                    : ProcessDeviceResult(deviceCode, resultValue, this.BarCode, "");

                LogVerbose(PelreTo.Enums.Logging.VerboseCategory.ResultProcessing,$"Result processed: TestCode={result.LisTestCode}, SubTestCode={result.LisSubTestCode}, CanSave={result.CanSave}");
                return result;
            }
            LogVerbose(PelreTo.Enums.Logging.VerboseCategory.ValidationCheck, $"Non-numeric result type '{data[2]}' - skipping");
            // Non-numeric types return a fresh Result with default property values, not the
            // explicit CanSave=false used for unconfigured codes.
            return new PelreTo.Models.Result();
        }

        /// <summary>
        /// Left empty, so neither success nor failure is acknowledged to the device.
        /// </summary>
        protected override void SendAck(bool isOk = true)
        {
        }

        /// <summary>
        /// Every incoming message is classified as a result, whatever it contains.
        /// </summary>
        protected override PelreTo.Enums.Protocol.RequestType GetMessageType(string Message)
        {
            LogVerbose(PelreTo.Enums.Logging.VerboseCategory.DataParsing, "Convergent X5 - Message type detection: Always Result");
            return PelreTo.Enums.Protocol.RequestType.Result; // Convergent is for results only
        }

        protected override string GetOrderSampleNumber(string Message)
        {
            LogVerbose(PelreTo.Enums.Logging.VerboseCategory.DataParsing, "Convergent X5 - Extracting sample number from PID segment");
            string[] recordsData = Message.Split(separator, StringSplitOptions.RemoveEmptyEntries);

            foreach (string record in recordsData)
            {
                if (GetRecordType(record) == PatientIdentificationRecordType)
                {
                    var fields = record.Split('|');
                    // The whole PID-3 field is used, including any '^' components, with only
                    // surrounding whitespace trimmed; "PID|1||12345 " gives "12345".
                    string pidField3 = fields[3];
                    LogVerboseParsing(PatientIdentificationRecordType, "Field3_PatientIDList", pidField3);
                    string sampleNumber = pidField3.Trim();
                    LogVerbose(PelreTo.Enums.Logging.VerboseCategory.DataParsing, $"Sample number extracted: {sampleNumber}");
                    return sampleNumber;
                }
            }
            LogVerbose(PelreTo.Enums.Logging.VerboseCategory.ErrorRecovery, "PID segment not found - returning empty sample number");
            return "";
        }

        protected override PelreTo.Enums.Protocol.ResultType GetResultType(string Message)
        {
            LogVerbose(PelreTo.Enums.Logging.VerboseCategory.ValidationCheck, "Convergent X5 - Result type detection: Always Sample");
            // Every result is classified as a sample result, never as any other result type.
            return PelreTo.Enums.Protocol.ResultType.Sample; // Convergent is always for sample
        }
    }
}
