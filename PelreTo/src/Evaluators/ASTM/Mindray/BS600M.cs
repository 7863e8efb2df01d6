/*
 * Adapts the shared ASTM evaluator to the BS600M analyzer through its parsing and record-building
 * hooks. Incoming O records give the sample number from pipe field 3. R records give the device
 * test code and value from the first components of fields 2 and 3, which are passed to the
 * inherited ProcessDeviceResult together with BarCode. An outgoing order is a single O record:
 * FormatTestsForPayload builds its test field, and BuildOrderRecord slots that field in. It goes
 * alongside an H record naming the device and a P record that packs date of birth, age and age
 * unit into one field.
 */
using System;
using System.Text;
using PelreTo.DatabaseLayer.Models;
using PelreTo.DatabaseLayer.Services;
using PelreTo.Enums.Logging;
using PelreTo.LisLayer.Models;
using PelreTo.LisLayer.Models.LIS;
using PelreTo.Models;
using PelreTo.StaticData.Constants;

namespace PelreTo.Evaluators.ASTM.Mindray
{
    /// <summary>
    /// Mindray BS600M Analyzer - ASTM Protocol Evaluator
    /// Extends ASTM base class with Mindray-specific order/result handling.
    /// </summary>
    public class BS600M : ASTM
    {
        /// <summary>
        /// DeviceName is reused inside the H record, and the two flags set how the ASTM base frames
        /// records for this analyzer.
        /// </summary>
        public BS600M(Analyzer analyzer) : base(analyzer)
        {
            DeviceName = "BS600M";
            UseRecordLevelSplitting = true;
            UseEtxOnlyForAllFrames = false;
            LogVerbose(VerboseCategory.SessionLifecycle, 
                "BS600M evaluator initialized (ASTM protocol)");
        }

        protected override string GetOrderInstrumentSpecimen(string message)
        {
            // BS600M order records are not parsed for specimen or sample type, so both hooks
            // return an empty string.
            return "";
        }

        protected override string GetOrderSampleType(string message)
        {
            return "";
        }

        protected override string GetOrderSampleNumber(string message)
        {
            LogVerbose(VerboseCategory.OrderRequest, 
                "BS600M - Extracting sample number from order record");
            
            var parts = message.Split('|');
            // The sample number is read from index 3 here, one field later than in the Liaison
            // layout. A record with fewer than four fields throws IndexOutOfRangeException.
            string sampleNumber = parts[3].Trim();
            
            LogVerboseParsing("O", "Field3_SampleNumber", sampleNumber);
            
            LogVerbose(VerboseCategory.OrderRequest, 
                $"Sample number extracted: {sampleNumber}");
            
            return sampleNumber;
        }

        protected override Result GetResult(string record)
        {
            LogVerbose(VerboseCategory.ResultProcessing, 
                "BS600M - Extracting result from ASTM result record");

            var parts = record.Split('|');
            // Component 0 of each field is taken, so R|1|ALT^x|35^y gives code ALT and value 35. A
            // field without '^' is returned whole.
            string deviceCode = parts[2].Split('^')[0];
            string resultValue = parts[3].Split('^')[0];

            LogVerboseParsing("R", "Field2_Component0_TestCode", deviceCode);
            LogVerboseParsing("R", "Field3_Component0_ResultValue", resultValue);
            LogVerbose(VerboseCategory.TestMapping, 
                "Processing test: DeviceCode=" + deviceCode + ", Value=" + resultValue);

            // ProcessDeviceResult handles the LIS code mapping and the CanSave decision. The
            // sample is identified by the inherited BarCode, not by anything in this record.
            var result = ProcessDeviceResult(deviceCode, resultValue, BarCode, "");
            
            LogVerbose(VerboseCategory.ResultProcessing, 
                $"Result processed: TestCode={result.LisTestCode}, CanSave={result.CanSave}");

            return result;
        }

        protected override string FormatTestsForPayload(OrderTestResolutionResult resolution, LisOrder order)
        {
            var testBuilder = new StringBuilder();
            foreach (TestData test in resolution.TestsToSend)
            {
                // Each test becomes code^code^^ followed by a backslash repeat separator, so tests
                // ALT and AST build ALT^ALT^^\AST^AST^^\ before trimming.
                testBuilder.Append($"{test.Code}{SpecialCharacters.CaretSym}{test.Code}" +
                    $"{new string(SpecialCharacters.CaretSym, 2)}{SpecialCharacters.BackSlashSym}");
            }
            string output = testBuilder.ToString();
            // Cutting the last character removes the trailing backslash so the field does not end
            // in an empty repeat. With no tests, output stays empty and Substring is skipped.
            if (output != "") output = output.Substring(0, output.Length - 1);
            return output;
        }

        protected override string BuildOrderRecord(OrderTestResolutionResult resolution, LisOrder order, string formattedTestPayload)
        {
            // Builds O|1||sample|tests|priority, then ten pipes, SampleType, ten pipes, Q and five
            // pipes, then CR. This places the sample in field 3, tests in field 4, priority in
            // field 5, SampleType in field 15 and Q in field 25. The sequence is always 1 because
            // this one record carries every test.
            return "O|1||" + order.SampleNumber + "|" +
                formattedTestPayload + "|" +
                resolution.Priority + new string(SpecialCharacters.PipeSym, 10) +
                resolution.SampleType + new string(SpecialCharacters.PipeSym, 10) +
                "Q" + new string(SpecialCharacters.PipeSym, 5) + SpecialCharacters.cr;
        }

        protected override string GetHeaderRecord()
        {
            LogVerbose(VerboseCategory.DataSending, 
                "BS600M - Building ASTM header record");
            
            string recordtype = "H";
            StringBuilder sb = new StringBuilder();
            // A local named DateTime hides the type, so the clock is reached through the full
            // System.DateTime name. The result is a 14-digit local timestamp.
            string DateTime = System.DateTime.Now.ToString("yyyyMMddHHmmss");
            
            // Yields H|\^&|||BS600M^^|||||||SA|1394-97|timestamp then CR. The device name with two
            // empty components fills field 4, SA is field 11, 1394-97 is field 12 and the
            // timestamp is field 13.
            sb.Append(recordtype + "|" + SpecialCharacters.BackSlashSym + "^&" + new string(SpecialCharacters.PipeSym, 3) + DeviceName + new string(SpecialCharacters.CaretSym, 2) + new string(SpecialCharacters.PipeSym, 7) + "SA" + "|1394-97" + "|" + DateTime + SpecialCharacters.cr);
            
            LogVerbose(VerboseCategory.DataSending, 
                $"Header record constructed: DateTime={DateTime}, Device={DeviceName}");
            
            return sb.ToString();
        }

        protected override string GetPatientRecord(Patient patient)
        {
            LogVerbose(VerboseCategory.DataSending, 
                $"BS600M - Building patient record for ID: {patient.ID}");
            
            string recordType = "P";
            // Field 7 holds DateOfBirth^Age^AgeUnit as three components. ID is in field 3, the
            // trimmed name in field 5 and Sex in field 8, followed by 26 empty trailing fields.
            // Names are not shortened, and a null Name throws.
            string result = recordType + "|1" + new string(SpecialCharacters.PipeSym, 2) + patient.ID + new string(SpecialCharacters.PipeSym, 2) + patient.Name.Trim() + new string(SpecialCharacters.PipeSym, 2) + patient.DateOfBirth + SpecialCharacters.CaretSym + patient.Age + SpecialCharacters.CaretSym + patient.AgeUnit + SpecialCharacters.PipeSym + patient.Sex + new string(SpecialCharacters.PipeSym, 26) + SpecialCharacters.cr + "";
            
            LogVerbose(VerboseCategory.DataSending, 
                $"Patient info: ID={patient.ID}, Name={patient.Name.Trim()}, DOB={patient.DateOfBirth}, Sex={patient.Sex}");

            return result;
        }
    }
}
