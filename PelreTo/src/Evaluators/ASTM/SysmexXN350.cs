/*
 * Reads ASTM records from a Sysmex XN350 for the shared ASTM base class. GetResult turns an R
 * record into a Result, and GetOrderSampleNumber pulls the sample number out of an order query.
 * GetResult maps the record's device code to a configured test through the group-aware resolver,
 * then picks group or individual handling from that test's subtests before handing the value to
 * ProcessDeviceResult.
 */
using PelreTo.DatabaseLayer.Models;
using PelreTo.Evaluators;
using PelreTo.Models;
using System;
using System.IO.Ports;
using System.Linq;

namespace PelreTo.Evaluators.ASTM
{
    /// <summary>
    /// Sysmex XN350 Hematology Analyzer Evaluator
    /// Protocol: ASTM
    /// Group Result Support: YES
    /// </summary>
    public class SysmexXN350 : ASTM, IGroupResultSupport
    {
        public SysmexXN350(PelreTo.DatabaseLayer.Models.Analyzer analyzer) : base(analyzer)
        {
            DeviceName = "Sysmex XN350";
            LogVerbose(PelreTo.Enums.Logging.VerboseCategory.SessionLifecycle,
                $"SysmexXN350 evaluator initialized (ASTM protocol, group result support enabled)");
        }
        protected override Result GetResult(string record)
        {
            LogVerbose(PelreTo.Enums.Logging.VerboseCategory.ResultProcessing,
                $"SysmexXN350 - Extracting result from ASTM result record");

            // Fields are split on '|' and components on '^'. For "R|1|^^^^WBC|7.5", field 2 gives
            // components ["","","","","WBC"], so deviceCode is "WBC" and resultValue is "7.5". A
            // record with fewer fields or components throws IndexOutOfRangeException.
            string[] arrRecord = record.Split('|');
            string[] arrResult = arrRecord[2].Split('^');
            string deviceCode = arrResult[4];
            string resultValue = arrRecord[3];

            LogVerboseParsing("R", "Field2_Component4_DeviceCode", deviceCode);
            LogVerboseParsing("R", "Field3_ResultValue", resultValue);

            // Automatically select correct test (supports group mode)
            LogVerbose(PelreTo.Enums.Logging.VerboseCategory.TestMapping,
                $"Resolving test configuration for device code '{deviceCode}' (group-capable device)");

            DatabaseLayer.Models.TestData? test = ResolveTestForGroupCapableDevice(deviceCode, BarCode);
            // An unmapped code is logged as ignored and yields a Result with CanSave false rather
            // than throwing.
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
            // Group mode holds only when the device code equals a SubTestCode of the resolved
            // test; otherwise the code is treated as the test's own code.
            bool isGroupResult = subtests.Any(st => st.SubTestCode == deviceCode);
            string mode = isGroupResult ? "Group mode (subtest processing)" : "Individual mode (direct test)";

            LogVerbose(PelreTo.Enums.Logging.VerboseCategory.ResultProcessing,
                $"Processing mode: {mode} (HasSubTests={isGroupResult})");

            // In group mode the device code goes in the fourth argument as a subtest code;
            // otherwise it goes in the first as a test code. The unused slot gets an empty string.
            Result result = isGroupResult
                ? ProcessDeviceResult("", resultValue, BarCode, deviceCode)
                : ProcessDeviceResult(deviceCode, resultValue, BarCode, "");

            LogVerbose(PelreTo.Enums.Logging.VerboseCategory.ResultProcessing,
                $"Result processed: TestCode={result.LisTestCode}, SubTestCode={result.LisSubTestCode}, CanSave={result.CanSave}");

            return result;
        }

        protected override string GetOrderSampleNumber(string message)
        {
            LogVerbose(PelreTo.Enums.Logging.VerboseCategory.OrderRequest,
                $"SysmexXN350 - Extracting sample number from order record");

            // The sample number is component 2 of field 3, trimmed, so "O|1|x|^^S12 " yields
            // "S12". Missing fields or components throw IndexOutOfRangeException.
            string sampleNumber = message.Split('|')[3].Split('^')[2].Trim();

            LogVerboseParsing("O", "Field3_Component2_SampleNumber", sampleNumber);
            LogVerbose(PelreTo.Enums.Logging.VerboseCategory.OrderRequest,
                $"Sample number extracted: {sampleNumber}");

            return sampleNumber;
        }
    }
}
