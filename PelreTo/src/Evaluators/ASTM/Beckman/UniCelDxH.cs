using PelreTo.DatabaseLayer.Models;
using PelreTo.LisLayer.Models;
using PelreTo.LisLayer.Models.LIS;
using PelreTo.Models;
using System.Linq;

namespace PelreTo.Evaluators.ASTM.Beckman
{
    /// <summary>
    /// Beckman Coulter DxH hematology analyzer evaluator (ASTM protocol).
    ///
    /// Uses record-level splitting and ETX framing for all frames.
    ///
    /// GROUP RESULT SUPPORT
    /// ====================
    /// Implements IGroupResultSupport interface to handle hematology hierarchical test structure:
    /// a device code reported in a result record may map either to a test or to one of its sub-tests.
    /// </summary>
    internal class UniCelDxH : ASTM, IGroupResultSupport
    {
        /// <summary>
        /// Test code extracted from O (Order) record.
        /// </summary>
        protected string TestCode { get; set; } = "";

        /// <summary>
        /// The constructor sets the framing flags before any traffic. Every frame ends with ETX,
        /// and splitting happens per record.
        /// </summary>
        public UniCelDxH(DatabaseLayer.Models.Analyzer analyzer)
            : base(analyzer)
        {
            DeviceName = "Beckman-DxH";

            // Enable record-level splitting and ETX-only-for-all-frames for UniCelDxH
            UseRecordLevelSplitting = true;
            UseEtxOnlyForAllFrames = true;

            LogVerbose(Enums.Logging.VerboseCategory.SessionLifecycle, "UniCelDxH evaluator initialized (ASTM protocol, IGroupResultSupport, Record-Level Splitting)");
        }

        protected override string GetOrderInstrumentSpecimen(string message)
        {
            return "";
        }

        /// <summary>
        /// The sample number is the text after the first '!' in field 2. "^^^CBC+DIF!ABC" gives
        /// "ABC". A field with no '!' throws IndexOutOfRangeException.
        /// </summary>
        protected override string GetQuerySampleNumber(string message)
        {
            LogVerbose(Enums.Logging.VerboseCategory.OrderRequest, "UniCelDxH - Parsing query sample number from query record");

            // Field 2 (index 2): SampleNumber after the '!' separator
            // Example: "Q|1|^^^CBC+DIF!SAMPLE_BARCODE"
            string[] fields = message.Split('|');
            string sampleNumber = fields[2].Split('!')[1];

            LogVerboseParsing("Q", "Field2_Component1_Barcode", sampleNumber);

            return sampleNumber.Trim();
        }

        protected override string GetOrderSampleType(string message)
        {
            return "";
        }

        /// <summary>
        /// Generates the ASTM Header record for UniCelDxH.
        /// </summary>
        protected override string GetHeaderRecord()
        {
            string recordType = "H";

            // Field 1: Header names - "\!~"
            string header = $"{recordType}|\\!~{new string('|', 3)}LISHOST{new string('|', 7)}P|LIS2-A|{cr}";

            return header;
        }

        /// <summary>
        /// Extracts sample barcode from O (Order) message record.
        /// Field 2 contains barcode, Field 3 contains the test code.
        /// Example: "O|1|SAMPLE_BARCODE|||!!!CBC+DIFF||||Routine||||||||N||||Whole Blood|||||||||Q"
        /// </summary>
        protected override string GetOrderSampleNumber(string message)
        {
            LogVerbose(Enums.Logging.VerboseCategory.ResultProcessing, "UniCelDxH - Parsing order sample number from test order record");

            string[] fields = message.Split('|');
            string barCode = fields[2].Trim();
            string[] testCodes = fields[3].Split('!');

            // The fourth '!' component is stored for later use. "!!!CBC+DIFF" gives "CBC+DIFF";
            // an empty field, as in the example above, gives "".
            TestCode = testCodes.Length > 3 ? testCodes[3] : "";

            LogVerboseParsing("O", "Field2_Barcode", barCode );
            LogVerboseParsing("O", "Field3_Component3_TestCode", TestCode );
            
            return barCode.Trim();
        }

        /// <summary>
        /// Maps the LIS order priority to the device priority code.
        /// </summary>
        protected override Models.OrderTestResolutionOptions GetResolutionOptions(LisOrder order)
        {
            // A null priority is treated as empty and maps to "R".
            return new Models.OrderTestResolutionOptions { PriorityOverride = GetSamplePriority(order.Priority ?? "") };
        }

        /// <summary>
        /// Formats test codes for transmission to Beckman DxH ASTM format.
        /// </summary>
        protected override string FormatTestsForPayload(Models.OrderTestResolutionResult resolution, LisOrder order)
        {
            string formattedPayload = "";

            foreach (TestData test in resolution.TestsToSend)
            {
                // Beckman DxH format: !!!<TestCode>
                formattedPayload += new string('!', 3) + test.Code + "\\";
            }

            // Remove last backslash if any tests were added
            if (formattedPayload != "")
                formattedPayload = formattedPayload[..^1];

            return formattedPayload;
        }

        /// <summary>
        /// Builds Beckman-specific ASTM Order record (O record) with the formatted test codes.
        /// </summary>
        protected override string BuildOrderRecord(Models.OrderTestResolutionResult resolution, LisOrder order, string formattedTestPayload)
        {
            // The order time is the time the message is built, not the LIS transaction date.
            string orderTransactionDateTime = DateTime.Now.ToString("yyyyMMddHHmmss");
            // The field positions are fixed by the pipe counts. "N" is the action code, and the
            // sample type goes after four more pipes.
            return "O|1"
                   + "|" + order.SampleNumber
                   + "||" + formattedTestPayload
                   + "|" + resolution.Priority
                   + "||" + orderTransactionDateTime
                   + new string('|', 4)
                   + "N"
                   + new string('|', 4)
                   + resolution.SampleType
                   + new string('|', 12)
                   + cr;
        }

        /// <summary>
        /// Generates ASTM Patient record with Beckman-specific format.
        /// Splits patient name into first and last parts separated by '!' character.
        /// </summary>
        protected override string GetPatientRecord(Patient patient)
        {
            string recordType = "P";
            string nameSeparator = " ";

            string name = patient.Name;
            // Only the first two space-separated words are used. A null name gives an empty first
            // name and an empty last name.
            string[] nameParts = (name ?? "").Split(nameSeparator);

            string fname = nameParts[0];
            // Each part is cut to 20 characters after trimming. A name "A B C" gives "A!B!" and
            // drops "C".
            fname = fname.Length <= 20 ? fname.Trim() : fname.Trim()[..20];

            string lname = nameParts.ElementAtOrDefault(1) ?? "";
            lname = lname.Length <= 20 ? lname.Trim() : lname.Trim()[..20];

            name = fname + "!" + lname + "!";

            return (recordType + "|1"
                + new string('|', 2) + patient.ID
                + new string('|', 2) + name
                + new string('|', 2) + patient.DateOfBirth
                + "!" + patient.Age.ToString() + "!" + patient.AgeUnit.ToString()
                + "|" + patient.Sex.ToString()
                + new string('|', 27) + cr);
        }

        /// <summary>
        /// Extracts test result from ASTM result record (R).
        ///
        /// GROUP RESULT SUPPORT:
        /// - Device code is taken from Field 2, component 3 ('!' separated)
        /// - If the device code is a sub-test of the resolved test, it is processed as a sub-test result
        /// - Otherwise it is processed as an individual test result
        /// </summary>
        protected override Models.Result GetResult(string record)
        {
            LogVerbose(Enums.Logging.VerboseCategory.ResultProcessing, "UniCelDxH - Extracting result from ASTM result record");

            // Field 0: RecordType ("R")
            // Field 2: TestCode (components separated by '!')
            // Field 3: ResultValue

            string[] fields = record.Split('|');
            // Split test code field by '!' - device code at index 3
            string[] testCodes = fields[2].Split('!');

            // The device code is the fourth '!' component of field 2. For "!!!WBC" this is "WBC".
            string deviceCode = testCodes[3];  // Device code for the child sub-test

            string resultValue = fields[3];

            LogVerboseParsing("R", "Field2_Component3_DeviceCode", deviceCode);
            LogVerboseParsing("R", "Field3_ResultValue", resultValue);
            LogVerbose(Enums.Logging.VerboseCategory.TestMapping, "Resolving test configuration for device code: " + deviceCode);

            // Resolve test - determines if parent-only, sub-test, or display test
            TestData test = ResolveTestForGroupCapableDevice(deviceCode, BarCode);
            if (test == null)
            {
                LogVerbose(Enums.Logging.VerboseCategory.ValidationCheck, "Device code '" + deviceCode + "' not configured in test mapping");
                LogTestIgnored(deviceCode, "", "not configured", "", resultValue);
                return new Models.Result { CanSave = false };
            }

            // This decides the mode. If the code matches a sub-test of the resolved test, it is
            // sent as a sub-test code. Otherwise it is sent as a test code.
            bool isSubTest = SubTest.GetSubTestsByTestID(test.ID).Any(st => st.SubTestCode == deviceCode);
            LogVerbose(Enums.Logging.VerboseCategory.TestMapping, $"Test resolved: ID={test.ID}, Code={test.Code}, HasSubTests={isSubTest}");

            Models.Result result = isSubTest
                ? ProcessDeviceResult("", resultValue, BarCode, deviceCode)
                : ProcessDeviceResult(deviceCode, resultValue, BarCode);

            LogVerbose(Enums.Logging.VerboseCategory.ResultProcessing, $"Result processed: Mode={{{ (isSubTest ? "Group" : "Individual") }}}, TestCode={result.LisTestCode}, CanSave={result.CanSave}");

            return result;
        }

        // Map LIS priority to device priority code
        protected static string GetSamplePriority(string priority)
        {
            // The comparisons match the text exactly and are case-sensitive. Any value not listed,
            // including "Routine", maps to "R".
            if (priority == "Stat")
                return "S";

            if (priority == "ASAP")
                return "A";

            if (priority == "Preoperative")
                return "P";

            if (priority == "Callback")
                return "C";

            // (Routine)
            return "R";
        }
    }
}
