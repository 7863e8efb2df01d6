/*
 * Adapts the shared HL7 evaluator to the Urit 8030. It sets the HL7 message-type strings for
 * results (ORU^R01) and queries (QRY^Q02) and the HL7 version, and it takes the sample number from
 * the PID segment.
 */
using PelreTo.DatabaseLayer.Models;

using System;
using VerboseCategory = PelreTo.Enums.Logging.VerboseCategory;

namespace PelreTo.Evaluators.HL7.Urit
{
    internal class Urit_8030 : HL7
    {
        #region CONSTRUCTOR
        public Urit_8030(Analyzer analyzer)
            : base(analyzer)
        {
            ResultMessageTypeIndicator = "ORU^R01";
            QueryMessageTypeIndicator = "QRY^Q02";
            VersionID = "2.3.1";
            LogVerbose(VerboseCategory.SessionLifecycle, "Urit 8030 evaluator initialized (HL7 v2.3.1)");
        }
        #endregion
        #region METHODS
        /// <summary>
        /// Uses the first PID line: PID-2 when non-empty, otherwise PID-3, trimmed as a whole field
        /// without splitting components. Example: "PID|1||S-1001" has an empty Fields[2], so the
        /// result is "S-1001". Returns "" when there is no PID line and "-" when an exception
        /// occurs, e.g. a PID line with fewer than three fields throwing on Fields[2].
        /// </summary>
        protected override string GetOrderSampleNumber(string Message)
        {
            LogVerbose(VerboseCategory.DataParsing, "Urit 8030 - Extracting sample number from PID segment");
            
            try
            {
                String[] messageRecord = Message.Split(new String[] { EndOfLine }, StringSplitOptions.RemoveEmptyEntries);

                foreach (String record in messageRecord)
                {
                    if (GetRecordType(record) == PatientIdentificationRecordType)
                    {
                        String[] Fields = record.Split('|');
                        
                        // These length-checked copies feed only the verbose log.
                        string field2 = Fields.Length > 2 ? Fields[2] : "";
                        string field3 = Fields.Length > 3 ? Fields[3] : "";
                        
                        LogVerboseParsing(PatientIdentificationRecordType, "Field2_PatientID", field2);
                        LogVerboseParsing(PatientIdentificationRecordType, "Field3_PatientIDList", field3);
                        
                        string sampleId = Fields[2] == "" ? Fields[3] : Fields[2];
                        string usedField = Fields[2] == "" ? "Field3" : "Field2";
                        string sampleNumber = sampleId.Trim();
                        
                        LogVerbose(VerboseCategory.DataParsing, $"Sample number extracted from {usedField}: {sampleNumber}");
                        return sampleNumber;
                    }
                }
            }
            catch (Exception ex)
            {
                LogVerbose(VerboseCategory.ErrorRecovery, $"Failed to extract sample number from PID: {ex.Message}");
                return "-";
            }

            LogVerbose(VerboseCategory.ErrorRecovery, "PID segment not found - returning empty sample number");
            return "";
        }
        #endregion
    }
}
