namespace PelreTo.Evaluators.ASTM.BioRad
{
    /// <summary>
    /// The Variant reports its result code as a whole field. The code goes to the mapping as a
    /// sub-test code, with no test code.
    /// </summary>
    public class Variant : ASTM
    {
        public Variant(DatabaseLayer.Models.Analyzer analyzer)
            : base(analyzer)
        {
            DeviceName = "Variant";
            LogVerbose(Enums.Logging.VerboseCategory.SessionLifecycle, "Variant evaluator initialized (ASTM protocol)");
        }

        protected override string GetOrderSampleNumber(string message)
        {
            LogVerbose(Enums.Logging.VerboseCategory.DataParsing, "Variant - Parsing order sample number from message");

            // Field 2: SampleNumber (format: "SampleNumber^...")
            // Example: "0097732-3^^^^Plasma^0"
            string[] fields = message.Split('|');
            // Only the first '^' component is kept. "0097732-3^^^^Plasma^0" gives "0097732-3".
            string sampleNumber = fields[2].Split('^')[0].Trim();

            LogVerbose(Enums.Logging.VerboseCategory.DataParsing, "Extracted sample number: " + sampleNumber);
            return sampleNumber;
        }

        protected override Models.Result GetResult(string record)
        {
            LogVerbose(Enums.Logging.VerboseCategory.DataParsing, "Variant - Parsing result record");

            string[] fields = record.Split('|');

            // Field 2: Device Code (format: "DeviceCode")
            // Example: "HbA1c-F"
            string deviceCode = fields[2];

            // Field 3: Result Value
            string resultValue = fields[3].Trim();

            LogVerbose(Enums.Logging.VerboseCategory.ResultProcessing, "Extracted result - DeviceCode: " + deviceCode + ", Value: " + resultValue);

            // Test code and barcode are passed empty for Variant
            string code = "";
            // Device code from the record is passed as the sub-test code
            string deviceSubCode = deviceCode;

            // The barcode argument is empty, so the lookup depends on the sub-test code alone and
            // not on the sample.
            return ProcessDeviceResult(code, resultValue, "", deviceSubCode);
        }
    }
}
