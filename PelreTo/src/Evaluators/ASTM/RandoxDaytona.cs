/*
 * Builds and parses ASTM records for one instrument whose order messages are framed by the
 * inherited PrepareOrderMessage, with UseRecordLevelSplitting and UseEtxOnlyForAllFrames switched
 * on in the constructor. Queries yield the whole of field 2 as the sample number, and results use
 * the inherited GetResult. The patient record splits the name into at most three '^' components of
 * up to 12 characters each. Order records carry the tests in field 4 and a fixed "01" in field 16.
 */
using PelreTo.DatabaseLayer.Models;
using PelreTo.Enums.Logging;
using PelreTo.LisLayer.Models;
using PelreTo.LisLayer.Models.LIS;
using PelreTo.Models;
using System;
using System.Linq;

namespace PelreTo.Evaluators.ASTM
{
    public class RandoxDaytona : ASTM
    {
        /// <summary>
        /// A shared read-only array, so the name split does not build a new separator array on each
        /// call.
        /// </summary>
        private static readonly string[] separator = new string[] { " " };

        public RandoxDaytona(Analyzer analyzer) : base(analyzer)
        {
            DeviceName = "Randox";
            LogVerbose(VerboseCategory.SessionLifecycle, 
                "RandoxDaytona evaluator initialized (ASTM E1381-95: Record-level splitting with ETX)");
            // Both flags are set during construction, before any order message is prepared.
            UseRecordLevelSplitting = true;
            UseEtxOnlyForAllFrames = true;
        }

        protected override string GetHeaderRecord()
        {
            LogVerbose(VerboseCategory.DataSending, "RandoxDaytona - Constructing header record (H)");
            string header;
            string recordType = "H";
            string runDate = DateTime.Now.ToString("yyyyMMddHHmmss");
            // No device name is placed in the header; the run date, local time to the second, sits
            // in field 13.
            header = $"{recordType}" + "|\\^&" + "|||" + "Host" + "|||||||||" + $"{runDate}" + $"{cr}";
            LogVerbose(VerboseCategory.DataSending, $"Header record: {header.Replace(cr.ToString(), "<CR>")}");
            return header;
        }

        protected override string GetPatientRecord(Patient patient)
        {
            LogVerbose(VerboseCategory.DataSending, 
                $"RandoxDaytona - Constructing patient record (P) for patient: {patient.ID}");
            
            string recordType = "P";
            int maxLength = 12;
            // Parse patient name: split by space and truncate each component to max 12 characters
            var nameParts = patient.Name.Split(separator, StringSplitOptions.RemoveEmptyEntries);
            string name1 = "";
            string name2 = "";
            string name3 = "";

            if (nameParts.Length >= 1 && nameParts[0] != "")
            {
                name1 = nameParts[0].Length <= maxLength ? nameParts[0] : nameParts[0].Substring(0, maxLength);
            }
            if (nameParts.Length >= 2 && nameParts[1] != "")
            {
                name2 = nameParts[1].Length <= maxLength ? nameParts[1] : nameParts[1].Substring(0, maxLength);
            }
            if (nameParts.Length >= 3 && nameParts[2] != "")
            {
                name3 = nameParts[2].Length <= maxLength ? nameParts[2] : nameParts[2].Substring(0, maxLength);
            }

            // Parts beyond the third are dropped. Example: "AAAA BBBBBBBBBBBBBBBB CC DD" gives
            // "AAAA^BBBBBBBBBBBB^CC", and a single word gives "AAAA^^", whose carets Trim keeps.
            string patientName = $"{name1}^{name2}^{name3}";
            LogVerbose(VerboseCategory.DataSending, 
                $"Patient name parsed: {patientName} (maxLength={maxLength} per field)");

            // Patient ID appears in both field 2 and field 4, the name in field 5 and sex in field
            // 8.
            return $"{recordType}" + "|1" + "|" + patient.ID + "||" + patient.ID +$"|{patientName.Trim()}" + "|||" + $"{patient.Sex}" + $"{cr}";
        }

        protected override OrderTestResolutionOptions GetResolutionOptions(LisOrder order)
        {
            // RandoxDaytona does not filter by TestList_Id during order resolution
            return new OrderTestResolutionOptions
            {
                IncludeTestListIdFilter = false
            };
        }

        protected override string FormatTestsForPayload(OrderTestResolutionResult resolution, LisOrder order)
        {
            string payload = "";
            foreach (TestData test in resolution.TestsToSend)
            {
                // Tests become "^^^CODE" joined by '\', and the final '\' is removed below.
                payload += $"{new string('^', 3)}{test.Code}" + "\\";
            }
            if (payload != "")
            {
                payload = payload.Substring(0, payload.Length - 1);
            }
            return payload;
        }

        protected override string BuildOrderRecord(OrderTestResolutionResult resolution, LisOrder order, string formattedTestPayload)
        {
            // Counting "O" as field 0, tests sit in field 4 and the constant "01" in field 16.
            return "O" 
                + "|" + "1"
                + "|" + order.SampleNumber
                + "|" + "" + "|" + formattedTestPayload
                + "||||||||||||" + "01"
                + $"{cr}";
        }

        protected override string GetOrderInstrumentSpecimen(string message) => "";
        protected override string GetOrderSampleType(string message) => "";

        protected override string GetQuerySampleNumber(string message)
        {
            LogVerbose(VerboseCategory.OrderRequest, 
                "RandoxDaytona - Parsing query sample number from ASTM query record");
            
            var segs = message.Split('|');
            // The whole of field 2 is the sample number, trimmed; any '^' components inside it
            // stay in the result.
            var sampleNumber = segs[2].Trim();
            
            LogVerboseParsing("Q", "Field2_SampleNumber", sampleNumber);
            return sampleNumber;
        }

        protected override string GetTerminationRecord()
        {
            // The termination record holds only its type and sequence number, with no further
            // field.
            return "L" + "|1" + $"{cr}";
        }
    }
}
