/*
 * Configures the Cormay Accent 200 on HL7 v2.3.1. It reads the sample number from OBR-2 of the
 * first OBR segment. When orders are resolved, only tests with a non-blank code are kept.
 */
using PelreTo.Models;
using PelreTo.Models.AppEventArgs;
using System;

namespace PelreTo.Evaluators.HL7.Cormay
{
    internal class Accent_200 : HL7
    {
        public Accent_200(DatabaseLayer.Models.Analyzer analyzer) : base(analyzer)
        {
            VersionID = "2.3.1";
            LogVerbose(PelreTo.Enums.Logging.VerboseCategory.SessionLifecycle, $"Accent 200 evaluator initialized (HL7 v2.3.1)");
        }

        /// <summary>
        /// Segments are split on the base EndOfLine value rather than a literal "\r".
        /// </summary>
        protected override string GetOrderSampleNumber(string Message)
        {
            LogVerbose(PelreTo.Enums.Logging.VerboseCategory.OrderRequest, "Accent 200 - Extracting sample number from OBR segment");
            try
            {
                string[] recordsData = Message.Split(new string[] { EndOfLine }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string record in recordsData)
                {
                    if (GetRecordType(record) == ObservationRequestRecordType)
                    {
                        var fields = record.Split('|');
                        // Only the first OBR segment is read, and its field 2 is returned even if
                        // blank.
                        string sampleNumber = fields[2];
                        LogVerboseParsing(ObservationRequestRecordType, "Field2_SampleNumber", sampleNumber.Trim());
                        LogVerbose(PelreTo.Enums.Logging.VerboseCategory.OrderRequest, "Sample number extracted: " + sampleNumber.Trim());
                        return sampleNumber.Trim();
                    }
                }
                LogVerbose(PelreTo.Enums.Logging.VerboseCategory.ValidationCheck, "OBR segment not found in message");
            }
            catch (Exception ex) // all exceptions 
            {
                // Any exception, such as an OBR with fewer than three fields, yields "-" rather
                // than an empty string, so callers can tell a parse error from a missing OBR.
                LogVerbose(PelreTo.Enums.Logging.VerboseCategory.ErrorRecovery, "Error extracting sample number: " + ex.Message + " - returning '-'");
                return "-";
            }
            LogVerbose(PelreTo.Enums.Logging.VerboseCategory.ValidationCheck, "Sample number not found - returning empty string");
            return ""; // this command includes no sample number
        }

        /// <summary>
        /// Tests whose Code is null, empty or whitespace are filtered out before the order is sent.
        /// </summary>
        protected override PelreTo.Models.OrderTestResolutionOptions GetResolutionOptions(PelreTo.LisLayer.Models.LisOrder order)
        {
            return new PelreTo.Models.OrderTestResolutionOptions
            {
                CustomTestFilter = test => !string.IsNullOrWhiteSpace(test.Code)
            };
        }

    }
}
