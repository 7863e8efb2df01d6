/*
 * Turns Bio-Rad D10 ASTM result records into results for the current sample; result extraction is
 * the only step overridden from the shared ASTM evaluator.
 */
namespace PelreTo.Evaluators.ASTM.BioRad
{
    public class D10 : ASTM
    {
        public D10(DatabaseLayer.Models.Analyzer analyzer)
            : base(analyzer)
        {
            LogVerbose(Enums.Logging.VerboseCategory.SessionLifecycle, "D10 evaluator initialized (ASTM protocol)");
        }

        protected override Models.Result GetResult(string record)
        {
            LogVerbose(Enums.Logging.VerboseCategory.ResultProcessing, "D10 - Extracting result from ASTM result record");

            string[] fields = record.Split('|');
            // For "R|1|^^^T^X|6.1", subFields[3] and subFields[4] are "T" and "X", so the device
            // code is "T-X"; fewer than five '^' parts throws IndexOutOfRangeException.
            string[] subFields = fields[2].Split('^');

            // Combine test code parts (e.g., "CHOL^2M" -> "CHOL-2M")
            string deviceCode = subFields[3] + "-" + subFields[4];

            // Field 3: Result value
            string resultValue = fields[3].Trim();

            LogVerboseParsing("R", "Field2_Component3_TestCodePart1", subFields[3]);
            LogVerboseParsing("R", "Field2_Component4_TestCodePart2", subFields[4]);
            LogVerboseParsing("R", "Field2_CombinedTestCode", deviceCode);
            LogVerboseParsing("R", "Field3_ResultValue", resultValue);

            LogVerbose(Enums.Logging.VerboseCategory.TestMapping, "Processing test: DeviceCode=" + deviceCode + ", Value=" + resultValue);

            Models.Result result = ProcessDeviceResult(deviceCode, resultValue, BarCode);

            LogVerbose(Enums.Logging.VerboseCategory.ResultProcessing, $"Result processed: TestCode={result.LisTestCode}, CanSave={result.CanSave}");

            return result;
        }
    }
}
