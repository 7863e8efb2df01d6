/*
 * Formats the outgoing ASTM records for an order download: a minimal header, a patient record with
 * name, birth date and sex, an O record built per test by BuildSingleTestRecord, and a termination
 * record. Every builder ends its record with the inherited cr terminator and leaves most fields
 * empty. Sample type and instrument specimen are returned empty, and BuildOrderRecords hands the
 * whole order to the base BuildMultiRecordOutput.
 */
using PelreTo.DatabaseLayer.Models;
using PelreTo.Enums.Logging;
using PelreTo.LisLayer.Models.LIS;
using PelreTo.Models;

namespace PelreTo.Evaluators.ASTM.Selectra
{
    internal class TouchProLIS2A : ASTM
    {
        public TouchProLIS2A(Analyzer analyzer) : base(analyzer)
        {
            DeviceName = "TouchPro";
            LogVerbose(VerboseCategory.SessionLifecycle,
                      "TouchProLIS2A evaluator initialized (ASTM protocol, individual O records per test)");
        }

        protected override string GetOrderInstrumentSpecimen(string message)
        {
            LogVerbose(VerboseCategory.OrderRequest,
                      "TouchProLIS2A - Instrument specimen not used (returning empty)");
            return "";
        }

        protected override string GetOrderSampleType(string message)
        {
            LogVerbose(VerboseCategory.OrderRequest,
                      "TouchProLIS2A - Sample type not used (returning empty)");
            return "";
        }

        protected override string GetHeaderRecord()
        {
            LogVerbose(VerboseCategory.DataSending,
                      "TouchProLIS2A - Building header record (H record, minimal format)");

            // Produces "H|\^&" followed by twelve '|' characters, keeping only the delimiter
            // definition and empty header fields.
            string headerRecord = $"H|\\^&{new string('|', 12)}{cr}";

            LogVerbose(VerboseCategory.DataSending,
                      "Header record constructed (minimal fields)");

            return headerRecord;
        }

        protected override string GetPatientRecord(Patient patient)
        {
            LogVerbose(VerboseCategory.DataSending,
                      $"TouchProLIS2A - Building patient record for: {patient.Name} (ID: {patient.ID})");

            string patientRecord = "P";
            string patientName = patient.Name ?? "";

            // Machine name limit is 20 chars
            string truncatedPatientName = patientName.Length <= 20 ? patientName : patientName.Substring(0, 20);

            if (patientName.Length > 20)
            {
                LogVerbose(VerboseCategory.ValidationCheck,
                          $"Patient name truncated: '{patientName}' → '{truncatedPatientName}' (max 20 chars)");
            }

            // The resulting layout is "P|1||||name||DOB|sex": the name goes in field 5, the birth
            // date in field 7 and the sex in field 8.
            patientRecord += "|" + "1" + new string('|', 4);
            patientRecord += truncatedPatientName.Trim() + "||";
            patientRecord += patient.DateOfBirth + "|";
            patientRecord += patient.Sex.ToString() + cr;

            LogVerbose(VerboseCategory.DataSending,
                      $"Patient record constructed: Name='{truncatedPatientName.Trim()}', DOB={patient.DateOfBirth}, Sex={patient.Sex}");

            return patientRecord;
        }

        /// <summary>
        /// Delegates to the base multi-record builder, so how the O records are sequenced and
        /// joined is decided there.
        /// </summary>
        protected override string BuildOrderRecords(Models.OrderTestResolutionResult? resolution, PelreTo.LisLayer.Models.LisOrder order)
        {
            return BuildMultiRecordOutput(resolution, order);
        }

        protected override string BuildSingleTestRecord(TestData test, Models.OrderTestResolutionResult? resolution,
            PelreTo.LisLayer.Models.LisOrder order, int sequenceNumber)
        {
            // Maps "Stat" to S and "ASAP" to A; any other value, including null, is sent as
            // routine R.
            string priority;
            switch (test.Priority)
            {
                case "Stat":
                    priority = "S";
                    break;
                case "ASAP":
                    priority = "A";
                    break;
                default:
                    priority = "R";
                    break;
            }

            // Local time at build time, formatted with a four-digit year down to seconds.
            string requestedDate = System.DateTime.Now.ToString("yyyyMMddHHmmss");

            // For sequence 1, sample "123" and test "GLU" this yields
            // "O|1|123||^^^GLU|R||<timestamp>||||N" followed by 19 more '|': the test code is in
            // field 4 with three leading empty components, the priority is in field 5, the
            // timestamp in field 7 and "N" in field 11.
            return $"O|{sequenceNumber}|{order.SampleNumber}" +
                   new string('|', 2) +
                   new string('^', 3) + $"{test.Code}|" +
                   $"{priority}||" +
                   $"{requestedDate}" +
                   new string('|', 4) +
                   $"N" + new string('|', 19) + cr;
        }

        protected override string GetTerminationRecord()
        {
            LogVerbose(VerboseCategory.DataSending,
                      "TouchProLIS2A - Building termination record (L|1|F)");

            // Sequence 1 with the termination code F.
            return "L|1|F" + cr;
        }
    }
}
