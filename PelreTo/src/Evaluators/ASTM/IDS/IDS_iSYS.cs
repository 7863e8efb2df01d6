/*
 * Adapts the shared ASTM evaluator to an analyzer that takes all of a sample's tests in one order
 * record. The constructor turns on record-level splitting with ETX closing every frame, and the
 * overrides supply the header, patient and order records. GetResolutionOptions maps the order's
 * sample type to a one-letter code; FormatTestsForPayload joins the resolved tests into a single
 * field, and BuildOrderRecord places that payload and the resolved sample type at fixed ASTM field
 * positions. Incoming order records are not read for specimen or sample type: both getters return
 * empty strings.
 */
using PelreTo.DatabaseLayer.Models;
using PelreTo.Enums.Logging;
using PelreTo.Evaluators.ASTM;
using PelreTo.LisLayer.Models;
using PelreTo.Models;

namespace PelreTo.Evaluators.ASTM.IDS
{
    class IDS_iSYS : ASTM
    {
        public IDS_iSYS(Analyzer analyzer) : base(analyzer)
        {
            DeviceName = "IDS-iSYS";
            LogVerbose(VerboseCategory.SessionLifecycle, "IDS_iSYS evaluator initialized (ASTM E1381-95: Record-level splitting with ETX)");
            UseRecordLevelSplitting = true;  // Use record-level splitting instead of character counting
            UseEtxOnlyForAllFrames = true;   // All frames use ETX (no ETB)
        }
        protected override string GetOrderInstrumentSpecimen(string message)
        {
            // iSYS Specific: Instrument Specimen is not parsed from the Order (O) record
            return "";
        }
        protected override string GetOrderSampleType(string message)
        {
            // No sample type in incoming host query squence from c-iSYS.
            return "";
        }

        protected override string GetHeaderRecord()
        {
            LogVerbose(VerboseCategory.DataSending, "IDS_iSYS - Building header record");

            string RecType = "H";
            string MsgCtrlID = DateTime.Now.ToString("yyyyMMddHHmmss");
            string header_rec =
            RecType + @"|\^_" + new string('|', 3) +
            DeviceName +
            new string('|', 7) + "P" +
            "|" + "2" + "|" + MsgCtrlID + cr;

            LogVerbose(VerboseCategory.DataSending, $"Header record constructed with timestamp: {MsgCtrlID}");
            return header_rec;
        }

        protected override OrderTestResolutionOptions GetResolutionOptions(LisOrder order)
        {
            return new OrderTestResolutionOptions
            {
                SampleTypeOverride = MapSampleType(order.SampleType ?? "")
            };
        }

        protected override string FormatTestsForPayload(OrderTestResolutionResult resolution, LisOrder order)
        {
            // iDS-iSYS wants the tests delimited by a single backslash, e.g. ^^^Tshreq\^^^Ft4\^^^AMH
            string testPayload = "";
            // Each test gets three carets and a trailing backslash, so codes A and B give
            // ^^^A\^^^B\; the slice below drops the final backslash to leave ^^^A\^^^B. With no
            // tests the loop adds nothing and the empty string is returned unchanged.
            foreach (var test in resolution.TestsToSend)
            {
                testPayload += new string('^', 3) + test.Code + @"\";
            }

            if (testPayload != "")
                testPayload = testPayload[..^1];

            return testPayload;
        }

        /// <summary>
        /// The sequence number is always 1. The sample number goes in field 3 behind one caret,
        /// InstrumentSpecimen in field 4, the test payload in field 5, priority in field 6,
        /// TransactionDate in field 8, N in field 12, the resolved sample type in field 16 and O in
        /// field 26.
        /// </summary>
        protected override string BuildOrderRecord(OrderTestResolutionResult resolution, LisOrder order, string formattedTestPayload)
        {
            // Exact structure from documentation sample for iSYS:
            // O|1|^c18070000001|000000000013||^^^Tshreq\^^^Ft4\^^^AMH||20241612223548|||||N||||s||||||||||O
            return "O" + "|" + "1" + "|" +
            "^" + order.SampleNumber + "|" + InstrumentSpecimen + "|" +
            formattedTestPayload + "|" + resolution.Priority + "||" +
            order.TransactionDate + new string('|', 4) + "N" +
            new string('|', 4) + resolution.SampleType + new string('|', 10) + "O" + cr;
        }

        private static string MapSampleType(string SampleType)
        {
            // ToLower makes the match case-insensitive, so Serum gives S and URINE gives U. Any
            // other text, including the empty string the caller substitutes for null, gives O.
            return SampleType.ToLower() switch
            {
                "serum" => "S",
                "urine" => "U",
                _ => "O" // Other
            };
        }
        protected override string GetPatientRecord(LisLayer.Models.LIS.Patient patient)
        {
            LogVerbose(VerboseCategory.DataSending, $"IDS_iSYS - Building patient record for ID: {patient.ID}");

            string RecType = "P";
            // The name field always carries the literal text Test, so patient.Name is not sent;
            // the log line below leaves the name out as well.
            string record =
            RecType + "|" + "1" + new string('|', 2) + //1 =Seq #
            patient.ID + new string('|', 2) +
            "Test" + new string('|', 2) +
            patient.DateOfBirth + "|" + patient.Sex.ToString() + cr; //Sex

            LogVerbose(VerboseCategory.DataSending, $"Patient info: ID={patient.ID}, DOB={patient.DateOfBirth}, Sex={patient.Sex}");
            return record;
        }
    }
}
