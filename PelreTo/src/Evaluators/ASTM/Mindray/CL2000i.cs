/*
 * Adapts the shared ASTM evaluator to the CL2000i analyzer. O records give the sample number from
 * field 3. R records give test code and value from the first components of fields 2 and 3, and the
 * inherited ProcessDeviceResult then maps them using BarCode. Orders leave as one O record:
 * FormatTestsForPayload joins the test codes with carets and backslashes, and BuildOrderRecord
 * adds sample, priority, transaction date and sample type around them. The H record names the
 * device as Mindray, not CL2000i, and the P record packs date of birth, age and age unit into one
 * field.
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
    /// Mindray CL2000i Analyzer - ASTM Protocol Evaluator
    /// Uses record-level splitting with ETX on all frames.
    /// </summary>
    internal class CL2000i : ASTM
    {
        /// <summary>
        /// DeviceName is Mindray, and that text is what the H record carries. The flags are set
        /// after the log line, which changes nothing it prints because that message is fixed text.
        /// </summary>
        public CL2000i(Analyzer analyzer) : base(analyzer)
        {
            DeviceName = "Mindray";
            LogVerbose(VerboseCategory.SessionLifecycle, 
                "CL2000i evaluator initialized (ASTM E1381-95: Record-level splitting with ETX)");
            UseRecordLevelSplitting = true;
            UseEtxOnlyForAllFrames = true;
        }

        protected override string GetOrderInstrumentSpecimen(string message)
        {
            // Specimen is not parsed from these order records; the hook always returns an empty
            // string.
            return "";
        }

        protected override string GetOrderSampleType(string message)
        {
            // Sample type is also left empty rather than read from the record.
            return "";
        }

        protected override string GetOrderSampleNumber(string message)
        {
            LogVerbose(VerboseCategory.OrderRequest, 
                "CL2000i - Extracting sample number from order record");
            
            var parts = message.Split('|');
            // The sample number sits at index 3. A record with fewer than four fields throws
            // IndexOutOfRangeException.
            string sampleNumber = parts[3].Trim();
            
            LogVerboseParsing("O", "Field3_SampleNumber", sampleNumber);
            
            LogVerbose(VerboseCategory.OrderRequest, 
                $"Sample number extracted: {sampleNumber}");
            
            return sampleNumber;
        }

        protected override Result GetResult(string record)
        {
            LogVerbose(VerboseCategory.ResultProcessing, 
                "CL2000i - Extracting result from ASTM result record");

            var parts = record.Split('|');
            // For R|1|TSH^a|2.5^b, taking component 0 of each field gives code TSH and value 2.5.
            // A field lacking '^' comes back whole.
            string deviceCode = parts[2].Split('^')[0];
            string resultValue = parts[3].Split('^')[0];

            LogVerboseParsing("R", "Field2_Component0_TestCode", deviceCode);
            LogVerboseParsing("R", "Field3_Component0_ResultValue", resultValue);
            LogVerbose(VerboseCategory.TestMapping, 
                "Processing test: DeviceCode=" + deviceCode + ", Value=" + resultValue);

            // Mapping and the CanSave decision are left to ProcessDeviceResult, with the sample
            // taken from the inherited BarCode.
            var result = ProcessDeviceResult(deviceCode, resultValue, BarCode, "");
            
            LogVerbose(VerboseCategory.ResultProcessing, 
                $"Result processed: TestCode={result.LisTestCode}, CanSave={result.CanSave}");

            return result;
        }

        protected override string FormatTestsForPayload(OrderTestResolutionResult resolution, LisOrder order)
        {
            string output = "";
            foreach (TestData test in resolution.TestsToSend)
            {
                // Each code gets three carets and a backslash, and unlike BS600M the code is not
                // repeated, so TSH and FT4 build TSH^^^\FT4^^^\ before trimming.
                output += (test.Code + new string(SpecialCharacters.CaretSym, 3)) + SpecialCharacters.BackSlashSym;
            }
            // Removes the final backslash; an empty test list leaves the empty string untouched.
            if (output != "") output = output.Substring(0, output.Length - 1);
            return output;
        }

        protected override string BuildOrderRecord(OrderTestResolutionResult resolution, LisOrder order, string formattedTestPayload)
        {
            // Builds O|1|^^|sample|tests|priority||TransactionDate, then eight pipes, SampleType,
            // ten pipes, Q and five pipes. Field 2 holds two empty components and the transaction
            // date sits in field 7. The eight-pipe run then places SampleType in field 15, with Q
            // in field 25.
            return "O|1|^^|" + order.SampleNumber + "|" +
                formattedTestPayload + "|" +
                resolution.Priority + "||" + order.TransactionDate + new string(SpecialCharacters.PipeSym, 8) +
                resolution.SampleType + new string(SpecialCharacters.PipeSym, 10) +
                "Q" + new string(SpecialCharacters.PipeSym, 5) + SpecialCharacters.cr;
        }

        protected override string GetHeaderRecord()
        {
            LogVerbose(VerboseCategory.DataSending, 
                "CL2000i - Building ASTM header record");
            
            string recordtype = "H";
            StringBuilder sb = new StringBuilder();
            // The local DateTime hides the type name, hence the fully qualified clock call that
            // gives a 14-digit local timestamp.
            string DateTime = System.DateTime.Now.ToString("yyyyMMddHHmmss");
            
            // Produces H|\^&|||Mindray^^|||||||SA|1394-97|timestamp with CR, with the name in
            // field 4, SA in field 11 and the timestamp in field 13.
            sb.Append(recordtype + "|" + SpecialCharacters.BackSlashSym + "^&" + new string(SpecialCharacters.PipeSym, 3) + DeviceName + new string(SpecialCharacters.CaretSym, 2) + new string(SpecialCharacters.PipeSym, 7) + "SA" + "|1394-97" + "|" + DateTime + SpecialCharacters.cr);
            
            LogVerbose(VerboseCategory.DataSending, 
                $"Header record constructed: DateTime={DateTime}, Device={DeviceName}");
            
            return sb.ToString();
        }

        protected override string GetPatientRecord(Patient patient)
        {
            LogVerbose(VerboseCategory.DataSending, 
                $"CL2000i - Building patient record for ID: {patient.ID}");
            
            string recordType = "P";

            // Date of birth, age and age unit share field 7 as components. Sex follows in field 8,
            // then 26 empty fields. The name is only trimmed, and a null Name throws.
            string result = recordType + "|1" + new string(SpecialCharacters.PipeSym, 2) + patient.ID + new string(SpecialCharacters.PipeSym, 2) + patient.Name.Trim() + new string(SpecialCharacters.PipeSym, 2) + patient.DateOfBirth + SpecialCharacters.CaretSym + patient.Age + SpecialCharacters.CaretSym + patient.AgeUnit + SpecialCharacters.PipeSym + patient.Sex + new string(SpecialCharacters.PipeSym, 26) + SpecialCharacters.cr + "";
            
            LogVerbose(VerboseCategory.DataSending, 
                $"Patient info: ID={patient.ID}, Name={patient.Name.Trim()}, DOB={patient.DateOfBirth}, Sex={patient.Sex}");

            return result;
        }
    }
}
