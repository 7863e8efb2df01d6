/*
 * Reads sample numbers and results from an analyzer whose order and result records need their own
 * field positions. GetOrderSampleNumber falls back to the next field when the usual one is empty.
 * GetResult keeps only results whose test ID carries an M or C subtype and passes them, together
 * with the current BarCode, to ProcessDeviceResult.
 */
using PelreTo.DatabaseLayer.Models;
using PelreTo.Enums.Logging;
using PelreTo.Evaluators.ASTM;
using PelreTo.Models;

namespace PelreTo.Evaluators.ASTM.iSENS
{
    public class I_SmartCare10 : ASTM
    {
        public I_SmartCare10(Analyzer analyzer) : base(analyzer)
        {
            LogVerbose(VerboseCategory.SessionLifecycle, "I_SmartCare10 evaluator initialized (ASTM protocol)");
        }

        /// <summary>
        /// Length checks guard both indexes, so a short record gives an empty string instead of
        /// throwing. Example: O|1||ABC leaves fields[2] empty, so ABC is taken from fields[3].
        /// </summary>
        protected override string GetOrderSampleNumber(string message)
        {
            var fields = message.Split('|');
            string sampleNumber = fields.Length > 2 ? fields[2].Trim() : string.Empty;

            // Sometimes the sample barcode comes in Field4 when Field3 is empty
            if (string.IsNullOrEmpty(sampleNumber) && fields.Length > 3)
            {
                sampleNumber = fields[3].Trim();
                LogVerboseParsing("O", "Field3_Empty_Fallback_Field4_InstrumentSpecimenID", sampleNumber);
            }

            return sampleNumber;
        }

        /// <summary>
        /// The third pipe field is split on carets. For example, R|1|^^^NA^M|140 gives the
        /// components empty, empty, empty, NA, M, so the device code is NA, the subtype is M and
        /// the value is 140.
        /// </summary>
        protected override Models.Result GetResult(string record)
        {
            LogVerbose(VerboseCategory.ResultProcessing, $"I_SmartCare10 - Extracting result from ASTM result record");

            var fields = record.Split('|');
            if (fields.Length < 4)
            {
                LogVerbose(VerboseCategory.ResultProcessing, "I_SmartCare10 - Record has insufficient fields");
                return new Result { CanSave = false };
            }

            var deviceCodeComponent = fields[2].Split('^');
            if (deviceCodeComponent.Length < 4)
            {
                LogVerbose(VerboseCategory.ResultProcessing, "I_SmartCare10 - Universal Test ID component has insufficient elements");
                return new Result { CanSave = false };
            }

            // A test ID with exactly four components has no subtype, so subtype stays empty and
            // the record is skipped below. Only M or C (compared without regard to case) go on to
            // ProcessDeviceResult.
            string deviceTestCode = deviceCodeComponent[3];
            string resultValue = fields[3].Trim();

            LogVerboseParsing("R", "Field2_Component3_DeviceCode", deviceTestCode);
            LogVerboseParsing("R", "Field3_ResultValue", resultValue);

            // Check for sub-type in the Universal Test ID
            string subtype = deviceCodeComponent.Length > 4 ? deviceCodeComponent[4].Trim() : string.Empty;

            // Only process M and C sub-type records, skip all other subparameters
            if (!string.Equals(subtype, "M", StringComparison.OrdinalIgnoreCase) && 
                !string.Equals(subtype, "C", StringComparison.OrdinalIgnoreCase))
            {
                LogVerbose(VerboseCategory.ResultProcessing, $"Skipping calibration/QC subparameter result record (type '{subtype}'): {deviceTestCode}");
                LogTestIgnored(deviceTestCode, "", "calibration/QC subparameter", "", resultValue);
                return new Result { CanSave = false };
            }

            return ProcessDeviceResult(deviceTestCode, resultValue, BarCode);
        }
    }
}
