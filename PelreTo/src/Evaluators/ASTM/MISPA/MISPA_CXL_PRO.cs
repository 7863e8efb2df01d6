using PelreTo.DatabaseLayer.Models;
using PelreTo.Enums.Logging;
using PelreTo.LisLayer.Models;
using PelreTo.Models;

namespace PelreTo.Evaluators.ASTM.MISPA
{
    /// <summary>
    /// MISPA CXL PRO Hematology Analyzer - ASTM Protocol Evaluator
    /// 
    /// PROTOCOL: ASTM 1394
    /// DEVICE TYPE: Hematology Analyzer
    /// 
    /// Query Request (from analyzer):
    /// - Q|1|^SAMPLE_NUMBER||ALL||||||||||O
    /// - Field 2: ^SAMPLE_NUMBER (sample/barcode number)
    /// 
    /// Result Message:
    /// - Each R record sent separately with record-level splitting
    /// </summary>
    public class MISPA_CXL_PRO : ASTM
    {
        public MISPA_CXL_PRO(Analyzer analyzer) : base(analyzer)
        {
            DeviceName = "MISPA CXL PRO";
            UseRecordLevelSplitting = true;
            UseEtxOnlyForAllFrames = true;
            LogVerbose(VerboseCategory.SessionLifecycle, 
                "MISPA_CXL_PRO evaluator initialized (ASTM 1394 protocol - Bidirectional, Record-Level Splitting)");
        }

        /// <summary>
        /// Assumes a query with at least three fields and a caret in field 2; otherwise the
        /// indexing throws.
        /// </summary>
        protected override string GetQuerySampleNumber(string message)
        {
            // Q|1|^SAMPLE_NUMBER||ALL||||||||||O
            // Split by | and extract sample number from field 2
            LogVerbose(VerboseCategory.OrderRequest, "Extracting sample ID from Q record");
            var parts = message.Split('|');
            // Takes the second caret component of field 2, so "^S123" yields "S123"; a field with
            // no caret throws IndexOutOfRangeException.
            string sampleNumber = parts[2].Split('^')[1].Trim();
            LogVerboseParsing("Q", "SampleID", sampleNumber);
            return sampleNumber;
        }

        /// <summary>
        /// Processes the R record to extract device test code and result value.
        /// </summary>
        protected override Result GetResult(string record)
        {
            LogVerbose(VerboseCategory.ResultProcessing, "Extracting result from ASTM R record");
            
            // Field 2: device test code component
            // Field 3: result value
            // Field 4: flag
            var parts = record.Split('|');
            // Takes the second caret component of field 2, then strips any literal "\~^" sequence
            // before trimming.
            string deviceCode = parts[2].Split('^')[1].Replace("\\~^", "").Trim();
            string resultValue = parts[3].Trim();
            // The flag field is optional, so a short record gives an empty flag instead of
            // throwing.
            string qcFlag = parts.Length > 4 ? parts[4].Trim() : "";
            
            LogVerboseParsing("R", "DeviceCode", deviceCode);
            LogVerboseParsing("R", "ResultValue", resultValue);
            
            // Check if this is a QC result (field 9 = "QC")
            bool isQCResult = parts.Length > 9 && parts[9].Trim() == "QC";
            
            // QC results are logged but returned with CanSave false, so they never reach
            // ProcessDeviceResult or the test mapping.
            if (isQCResult)
            {
                LogVerbose(VerboseCategory.ResultProcessing, "QC result detected - processing separately");
                LogVerbose(VerboseCategory.ResultProcessing, $"QC result: {deviceCode} = {resultValue} {qcFlag}");
                return new Result { CanSave = false };
            }
            
            // Process device result and map to LIS code
            var result = ProcessDeviceResult(deviceCode, resultValue, BarCode, "");
            
            LogVerbose(VerboseCategory.ResultProcessing, 
                $"Result processed: TestCode={result.LisTestCode}, CanSave={result.CanSave}");

            return result;
        }
    }
}
