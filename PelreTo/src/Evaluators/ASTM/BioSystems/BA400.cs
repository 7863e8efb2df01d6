/*
 * Adapts the shared ASTM evaluator to a BA400 analyzer. The query record's third field is taken
 * whole as the sample number, and each outgoing header gets a newly generated message ID.
 * BuildOrderRecords switches to the base BuildMultiRecordOutput, and BuildSingleTestRecord gives
 * the layout of a single-test O record with its sequence number and priority.
 */
namespace PelreTo.Evaluators.ASTM.BioSystems
{
    /// <summary>
    /// BA400 biochemistry analyzer evaluator (ASTM protocol).
    /// Implements record-based ASTM messaging for order transmission.
    /// Uses ASTM base class with minimal customization.
    /// </summary>
    internal class BA400 : ASTM
    {
        public BA400(DatabaseLayer.Models.Analyzer analyzer)
            : base(analyzer)
        {
            DeviceName = "BA400";
            LogVerbose(Enums.Logging.VerboseCategory.SessionLifecycle, "BA400 evaluator initialized (ASTM protocol)");
        }

        protected override string GetOrderInstrumentSpecimen(string message)
        {
            return "";
        }

        protected override string GetOrderSampleType(string message)
        {
            return "";
        }

        protected override string GetQuerySampleNumber(string message)
        {
            LogVerbose(Enums.Logging.VerboseCategory.DataParsing, "BA400 - Parsing query sample number from message");
            string[] fields = message.Split('|');
            // The whole field is used without splitting into components, so "Q|1|S1" gives "S1",
            // and any '^' inside the field stays in the sample number.
            string sampleNumber = fields[2].Trim();
            LogVerbose(Enums.Logging.VerboseCategory.DataParsing, "Extracted query sample number: " + sampleNumber);
            return sampleNumber;
        }

        // ASTM header with BA400-specific message ID format
        protected override string GetHeaderRecord()
        {
            LogVerbose(Enums.Logging.VerboseCategory.DataSending, "BA400 - Building header record for order message");

            string recordType = "H";
            // A fresh GUID is created on each call, so no two headers share a message ID.
            Guid messageId = Guid.NewGuid();
            string messageIdString = messageId.ToString();
            string currentDateTime = DateTime.Now.ToString("yyyyMMddHHmmss");

            // Resulting fields: 2 message ID, 4 "host^1", 9 DeviceName, 11 "P", 12 "LIS2A", 13
            // local time.
            string header = (recordType + "|\\^&|" + messageIdString + new string('|', 2) + "host^1" + new string('|', 5) + DeviceName + "||P|LIS2A|" + currentDateTime) + cr;

            LogVerbose(Enums.Logging.VerboseCategory.DataSending, "Header record created - MessageID: " + messageIdString + ", DateTime: " + currentDateTime);

            return header;
        }

        protected override string BuildOrderRecords(Models.OrderTestResolutionResult resolution, LisLayer.Models.LisOrder order)
        {
            return BuildMultiRecordOutput(resolution, order);
        }

        /// <summary>
        /// Builds a single order record for BA400 (single-test-per-record ASTM format).
        /// </summary>
        protected override string BuildSingleTestRecord(DatabaseLayer.Models.TestData test, Models.OrderTestResolutionResult resolution, LisLayer.Models.LisOrder order, int sequenceNumber)
        {
            // Priority: STAT = S, Otherwise = R
            string priority = (test.Priority == "Stat") ? "S" : "R";

            // Resulting fields: 1 sequence number, 2 sample number, 4 ^^^ plus test code, 5
            // priority, 6 and 7 both TransactionDate, 11 "A", 25 "O".
            return "O|"
                + sequenceNumber.ToString()    // Sequence Number
                + "|" + order.SampleNumber      // Sample Number
                + new string('|', 2) + new string('^', 3) + test.Code    // Universal Test ID
                + "|" + priority                  // Priority
                + "|" + order.TransactionDate     // Date
                + "|" + order.TransactionDate     // Time
                + new string('|', 4) + "A"
                + new string('|', 14) + "O"
                + cr;
        }
    }
}
