/*
 * Reads ASTM records from a Urilyzer for the shared ASTM base class. GetResult resolves the device
 * code through the group-aware test resolver, chooses subtest or test handling from the resolved
 * test's subtests, and runs ProcessDeviceResult. A value starting with '+' for a subtest already
 * present in the inherited Results list is appended to that entry instead of coming back as a new
 * result. GetOrderSampleNumber extracts the sample number from an order query.
 */
using PelreTo.DatabaseLayer.Models;
using PelreTo.Evaluators;
using PelreTo.LisLayer.Models;
using PelreTo.Models;
using System;
using System.IO.Ports;
using System.Linq;

namespace PelreTo.Evaluators.ASTM.Urilyzer
{
    /// <summary>
    /// Urilyzer Urinalysis Analyzer Evaluator
    /// Protocol: ASTM
    /// Group Result Support: YES
    /// Concatenation Support: YES (handles repeated results with '+' prefix)
    /// </summary>
    public class Urilyzer : ASTM, IGroupResultSupport
    {
        public Urilyzer(PelreTo.DatabaseLayer.Models.Analyzer analyzer) : base(analyzer)
        {
            DeviceName = "Urilyzer";
            LogVerbose(PelreTo.Enums.Logging.VerboseCategory.SessionLifecycle,
                $"Urilyzer evaluator initialized (ASTM protocol, group result support enabled)");
        }
        protected override Result GetResult(string record)
        {
            LogVerbose(PelreTo.Enums.Logging.VerboseCategory.ResultProcessing,
                $"Urilyzer - Extracting result from ASTM result record");

            // The code is the first component of field 2, so "R|1|GLU^x|neg" gives deviceCode
            // "GLU" and resultValue "neg". Short records throw IndexOutOfRangeException.
            string[] arrRecord = record.Split('|');
            string[] arrResult = arrRecord[2].Split('^');
            string deviceCode = arrResult[0];
            string resultValue = arrRecord[3];

            LogVerboseParsing("R", "Field2_Component0_TestCode", deviceCode);
            LogVerboseParsing("R", "Field3_ResultValue", resultValue);

            LogVerbose(PelreTo.Enums.Logging.VerboseCategory.TestMapping,
                $"Resolving test configuration for device code '{deviceCode}' (group-capable device)");

            DatabaseLayer.Models.TestData? test = ResolveTestForGroupCapableDevice(deviceCode, BarCode);
            // An unmapped code is logged as ignored and returns a Result with CanSave false, so no
            // merge is attempted.
            if (test == null)
            {
                LogVerbose(PelreTo.Enums.Logging.VerboseCategory.TestMapping,
                    $"Test resolution failed: Device code '{deviceCode}' not configured");
                LogTestIgnored(deviceCode, "", "not configured", "", resultValue);
                return new Result { CanSave = false };
            }

            LogVerbose(PelreTo.Enums.Logging.VerboseCategory.TestMapping,
                $"Test resolved: DeviceCode={deviceCode} → Test={test.Name} (ID={test.ID})");

            // Log processing mode (group or individual)
            var subtests = DatabaseLayer.Models.SubTest.GetSubTestsByTestID(test.ID);
            // Group mode holds only when the device code equals one of the resolved test's
            // SubTestCodes. The code then goes in ProcessDeviceResult's subtest argument;
            // otherwise it goes in its test argument.
            bool isGroupResult = subtests.Any(st => st.SubTestCode == deviceCode);
            string mode = isGroupResult ? "Group mode (subtest processing)" : "Individual mode (direct test)";

            LogVerbose(PelreTo.Enums.Logging.VerboseCategory.ResultProcessing,
                $"Processing mode: {mode} (HasSubTests={isGroupResult})");

            Result result = isGroupResult
                ? ProcessDeviceResult("", resultValue, BarCode, deviceCode)
                : ProcessDeviceResult(deviceCode, resultValue, BarCode, "");

            LogVerbose(PelreTo.Enums.Logging.VerboseCategory.ResultProcessing,
                $"Result processed: TestCode={result.LisTestCode}, SubTestCode={result.LisSubTestCode}, CanSave={result.CanSave}");

            //+ Equal and triple and more repeated result passes like: --+++++ neg.
            if (resultValue.StartsWith('+') && !string.IsNullOrEmpty(result.LisSubTestCode))
            {
                LogVerbose(PelreTo.Enums.Logging.VerboseCategory.ValidationCheck,
                    $"Result concatenation detected: Value starts with '+' for subtest {result.LisSubTestCode}");

                // Check if record exists for test
                int index = Results.FindIndex(r => r.SubTestCode == result.LisSubTestCode);
                // Merging happens only when the value starts with '+', ProcessDeviceResult set a
                // non-empty LisSubTestCode, and Results already holds an entry with that
                // SubTestCode. FindIndex picks the first such entry.
                if (index != -1)
                {
                    string oldResult = Results[index].Result;
                    // The new value is appended after a space, so an existing "+" followed by "++"
                    // becomes "+ ++".
                    Results[index].Result = Results[index].Result + " " + resultValue;
                    LogVerbose(PelreTo.Enums.Logging.VerboseCategory.ResultProcessing,
                        $"Result concatenated: '{oldResult}' + '{resultValue}' → '{Results[index].Result}'");
                    // The merged value lives in the existing entry, so a fresh Result is returned
                    // in place of the processed one, which is dropped.
                    return new Result();
                }
                else
                {
                    // With no earlier entry, the '+' value falls through and is returned as an
                    // ordinary result.
                    LogVerbose(PelreTo.Enums.Logging.VerboseCategory.ValidationCheck,
                        $"No existing result found for concatenation - processing as new result");
                }
            }

            return result;
        }
        protected override string GetOrderSampleNumber(string message)
        {
            LogVerbose(PelreTo.Enums.Logging.VerboseCategory.OrderRequest,
                $"Urilyzer - Extracting sample number from order request");

            // The sample number is component 0 of field 2, trimmed, so "O|1|S12 ^A" yields "S12".
            string[] arrMessage = message.Split('|');
            string[] arrSample1 = arrMessage[2].Split('^');

            string sampleNumber = arrSample1[0].Trim();

            LogVerboseParsing("O", "Field2_Component0_SampleNumber", sampleNumber);
            LogVerbose(PelreTo.Enums.Logging.VerboseCategory.OrderRequest,
                $"Sample number extracted: {sampleNumber}");

            return sampleNumber;
        }
    }
}
