/*
 * Adapts the shared ASTM evaluator to a device whose results may be reported per group. GetResult
 * resolves component 3 of field 2 through ResolveTestForGroupCapableDevice and, when that code is
 * a subtest of the resolved test, passes it on as a subtest code. The header carries the host
 * name, device name and current local time. The patient record carries the name, cut to 20
 * characters, and the date of birth. The order record lists the tests as caret-prefixed codes with
 * the specimen field left blank.
 */
using PelreTo.DatabaseLayer.Models;
using PelreTo.LisLayer.Models;
using LIS = PelreTo.LisLayer.Models.LIS;
using PelreTo.Enums.Logging;
using PelreTo.Models;
using Exception = System.Exception;

namespace PelreTo.Evaluators.ASTM
{
    public class Stago : ASTM, IGroupResultSupport
    {
        public Stago(Analyzer analyzer) : base(analyzer)
        {
            LogVerbose(VerboseCategory.SessionLifecycle,
                "Stago evaluator initialized (ASTM protocol, group result support enabled)");
        }

        #region Overrided Methods

        protected override string GetOrderSampleNumber(string message)
        {
            LogVerbose(VerboseCategory.OrderRequest,
                "Stago - Extracting sample number from order record");

            // Stago format: O|1|SAMPLE^^^1||TEST1||||||N
            string sampleNumber = message.Split('|')[2].Split('^')[0].Trim();
            LogVerboseParsing("O", "Field2_Component0_SampleNumber", sampleNumber);

            LogVerbose(VerboseCategory.OrderRequest,
                $"Sample number extracted: {sampleNumber}");

            return sampleNumber;
        }

        protected override string GetHeaderRecord()
        {
            LogVerbose(VerboseCategory.DataSending,
                "Stago - Building header record (H record with LIS2-A2 protocol)");

            const string RECORD_TYPE = "H";

            // Stago-specific: Uses LIS2-A2 with explicit timestamp
            string fullDateTime = DateTime.Now.ToString("yyyyMMddHHmmss");
            LogVerbose(VerboseCategory.DataSending,
                $"Header timestamp: {fullDateTime}");

            // Produces "H|\^&|||<HostName>|||||<DeviceName>||P|LIS2-A2|<time>". HostName is in
            // field 4, DeviceName in field 9, P in field 11 and a local yyyyMMddHHmmss timestamp
            // in field 13.
            var fullMessage =
                RECORD_TYPE +
                "|" +
                @"\^&" +
                new string('|', 3) +
                HostName +
                new string('|', 5) +
                DeviceName +
                "||P|LIS2-A2|" +
                fullDateTime +
                cr;

            LogVerbose(VerboseCategory.DataSending,
                "Header record constructed with processing ID 'P' and protocol version 'LIS2-A2'");

            return fullMessage;
        }

        protected override string GetPatientRecord(LIS.Patient patient)
        {
            LogVerbose(VerboseCategory.DataSending,
                $"Stago - Building patient record for: {patient.Name}");

            const string RECORD_TYPE = "P";

            var tmpPracticeAssignedPatientID = patient.Name;
            // Names longer than 20 characters keep their first 20. Trim runs after the cut, so
            // leading spaces count toward the limit.
            var practiceAssignedPatientID =
                patient.Name.Length <= 20
                    ? patient.Name
                    : patient.Name[..20];

            if (tmpPracticeAssignedPatientID.Length > 20)
            {
                LogVerbose(VerboseCategory.ValidationCheck,
                    $"Patient name truncated: '{tmpPracticeAssignedPatientID}' → '{practiceAssignedPatientID}' (max 20 chars)");
            }

            // Field order: P|1||||Name||DOB
            var fullMessage =
                RECORD_TYPE +
                "|1" +
                new string('|', 4) +
                practiceAssignedPatientID.Trim() +
                new string('|', 2) +
                patient.DateOfBirth +
                cr;

            LogVerbose(VerboseCategory.DataSending,
                $"Patient record constructed: Name='{practiceAssignedPatientID.Trim()}', DOB={patient.DateOfBirth}");

            return fullMessage;
        }

        protected override string FormatTestsForPayload(OrderTestResolutionResult resolution, LisLayer.Models.LisOrder order)
        {
            string formattedTestPayload = "";

            foreach (TestData test in resolution.TestsToSend)
            {
                // Each code is written as "^^^code^", and a "\" separator is added after it. The
                // final separator is stripped, so codes A and B give "^^^A^\^^^B^".
                formattedTestPayload += (new string('^', 3)) + test.Code + @"^\";
            }

            if (formattedTestPayload != "")
            {
                formattedTestPayload = formattedTestPayload[..^1]; // Remove trailing '\'
            }

            return formattedTestPayload;
        }

        protected override string BuildOrderRecord(OrderTestResolutionResult resolution, LisLayer.Models.LisOrder order, string formattedTestPayload)
        {
            // Produces "O|1|<sample>||<tests>|<priority>"; field 3 stays empty because no specimen
            // is written.
            return "O" + "|" +
                                      "1" + "|" +
                                      order.SampleNumber + "||" +
                                      formattedTestPayload + "|" + resolution.Priority + cr;
        }

        protected override Result GetResult(string record)
        {
            LogVerbose(VerboseCategory.ResultProcessing,
                $"Stago - Extracting result from ASTM result record");

            string[] messageFields = record.Split('|');
            string[] components = messageFields[2].Split('^');
            string deviceCode = components[3];  // e.g., "106" (Glu), "102" (BUN), "120" (ALT)

            string value = messageFields[3];

            LogVerboseParsing("R", "Field2_Component3_DeviceCode", deviceCode);
            LogVerboseParsing("R", "Field3_ResultValue", value);

            // CRITICAL: Stago uses GroupResult (not individual test codes)
            // The device prefix determines the metabolic profile group
            // e.g., "Chemistry%106", "Chemistry%102", "Chemistry%120", "Chemistry_%206", etc.
            LogVerbose(VerboseCategory.TestMapping,
                $"Resolving test configuration for device code '{deviceCode}' (group-capable device)");

            // Use special method that bypasses DeviceCode mapping (same as SICC)
            var test = ResolveTestForGroupCapableDevice(deviceCode, BarCode);
            // An unconfigured code returns CanSave false without calling ProcessDeviceResult.
            if (test == null)
            {
                LogVerbose(VerboseCategory.TestMapping,
                    $"Test resolution failed: Device code '{deviceCode}' not configured");
                LogTestIgnored(deviceCode, "", "not configured", "", value);
                return new Result { CanSave = false };
            }

            LogVerbose(VerboseCategory.TestMapping,
                $"Test resolved: DeviceCode={deviceCode} → Test={test.Name} (ID={test.ID})");

            // Determine processing mode for logging
            var subtests = SubTest.GetSubTestsByTestID(test.ID);
            // A match means the device code is one of the resolved test's subtests, so it goes in
            // the fourth argument and the test code stays empty.
            var hasSubTests = subtests.Any(st => st.SubTestCode == deviceCode);
            var processingMode = hasSubTests ? "Group mode (subtest processing)" : "Individual mode (direct test)";

            LogVerbose(VerboseCategory.ResultProcessing,
                $"Processing mode: {processingMode} (HasSubTests={hasSubTests})");

            var result = hasSubTests
                ? ProcessDeviceResult("", value, BarCode, deviceCode)  // Group mode
                : ProcessDeviceResult(deviceCode, value, BarCode);    // Individual mode

            LogVerbose(VerboseCategory.ResultProcessing,
                $"Result processed: TestCode={result.LisTestCode}, SubTestCode={result.LisSubTestCode}, CanSave={result.CanSave}");

            return result;
        }
        #endregion
    }
}
