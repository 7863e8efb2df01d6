/*
 * Evaluates result messages from an analyzer that puts the sample barcode in the patient record
 * and may separate records with a bare carriage return. Eval stores the raw message, resets the
 * result list, lets AnalyzeMessage walk the records, then logs the message and hands any collected
 * results to SaveLisResults. AnalyzeMessage and GetOrderSampleNumber share state through BarCode:
 * each P record sets it and opens a result session, and every R record after it is filed under
 * that barcode. Incoming order records yield no specimen and no sample type.
 */
using PelreTo.DatabaseLayer.Models;
using PelreTo.Enums.Logging;
using PelreTo.Enums.Protocol;
using PelreTo.Evaluators.ASTM;
using PelreTo.Helpers.Logging;
using PelreTo.Models;
using PelreTo.LisLayer.Exceptions;
using PelreTo.LisLayer.Models;

namespace PelreTo.Evaluators.ASTM.exias
{
    class Electrolyte : ASTM
    {
        public Electrolyte(Analyzer analyzer) : base(analyzer)
        {
            DeviceName = "Electrolyte";
            LogVerbose(VerboseCategory.SessionLifecycle, "Electrolyte evaluator initialized (ASTM protocol)");
        }
        protected override string GetOrderInstrumentSpecimen(string message)
        {
            // Electrolyte Specific: No Barcode in Order (O) Field
            return "";
        }
        protected override string GetOrderSampleType(string message)
        {
            // Electrolyte Specific: No Sample Type in Order (O) Field
            return "";
        }

        /// <summary>
        /// Single-entry separator for string.Split, so AnalyzeMessage cuts the message at every CR.
        /// </summary>
        internal static readonly string[] separator = { "\r" };
        /// <summary>
        /// FullMessage has to be set before AnalyzeMessage runs, because AnalyzeMessage reads it.
        /// Results is replaced on each call so that results from an earlier message are never saved
        /// again. Saving is attempted only when at least one result was collected.
        /// </summary>
        protected override void Eval(string message)
        {
            LogVerbose(VerboseCategory.DataParsing, "Electrolyte - Starting message evaluation");
            LogVerbose(VerboseCategory.DataReceived, message);

            FullMessage = message;
            Results = new List<LisResult>();
            AnalyzeMessage();
            Now = DateTime.Now;

            // Log complete device message
            LogDeviceMessage(FullMessage, LogDirection.In, Participant.Device);

            LogVerbose(VerboseCategory.ResultProcessing, $"Message evaluation complete - {Results.Count} result(s) extracted");

            if (Results.Count > 0)
            {
                // LISConnectionException is caught ahead of the general Exception so that
                // connection failures are logged under the LIS component. Either way the error is
                // swallowed, and LogSessionComplete still runs.
                try
                {
                    LogLISSaving(Results.Count);
                    SaveLisResults(Results);
                }
                catch (LISConnectionException ex)
                {
                    LogLISError("saving results");
                    Logger.LogSystem(LogComponent.LIS_API, $"LIS Error: {ex.Message}", SessionId, LogLevel.ERROR, "");
                }
                catch (Exception ex)
                {
                    LogMonitorError($"Failed to save results: {ex.Message}");
                    LogSystem($"Result Save Error: {ex.Message}", "ERROR");
                }
            }
            // No else - result count is already logged above

            LogSessionComplete();
        }
        /// <summary>
        /// The record is split on pipes, and index 3 is the fourth field. For example, P|1||S123
        /// gives P, 1, an empty field and S123, so S123 is returned after trimming. This needs at
        /// least four fields.
        /// </summary>
        protected override string GetOrderSampleNumber(string message)
        {
            LogVerbose(VerboseCategory.OrderRequest, "Electrolyte - Extracting sample number from order record");

            string[] fields = message.Split('|');

            // Electrolyte Order Patient ID is Sample Barcode
            var sampleNumber = fields[3].Trim();
            LogVerboseParsing("O/P", "Field3_SampleNumber", sampleNumber);

            LogVerbose(VerboseCategory.OrderRequest, $"Sample number extracted: {sampleNumber}");
            return sampleNumber;
        }
        protected override void AnalyzeMessage()
        {
            LogVerbose(VerboseCategory.DataParsing, "Electrolyte - Analyzing ASTM message");

            // Electrolyte sometimes use only CR as Record separator!
            string[] records = FullMessage.Split(separator, StringSplitOptions.RemoveEmptyEntries);
            // RemoveEmptyEntries drops the empty pieces left by consecutive or trailing CRs, so no
            // blank record reaches GetRecordType.
            foreach (string record in records)
            {
                string recordType = GetRecordType(record);
                LogVerbose(VerboseCategory.DataParsing, $"Processing record type: {recordType}");

                // The P record has to come before its R records: BarCode is set here and
                // StartSession opens the result session, and each following R record uses that
                // BarCode as its SampleNumber.
                if (recordType == "P")
                {
                    // Electrolyte Specific: Result Hast Sample Barcode in Patient(P) Field
                    LogVerbose(VerboseCategory.ResultProcessing, "Electrolyte - Processing patient record with sample number");
                    BarCode = GetOrderSampleNumber(record);
                    StartSession(BarCode, SessionType.Result);
                    LogSessionStart();
                    LogVerbose(VerboseCategory.ResultProcessing, $"Result message received for sample: {BarCode}");
                    LogResultsReceived(BarCode);
                }
                else if (recordType == "R")
                {
                    // Each R record has its own try, so an exception in one is logged as a monitor
                    // error and the loop goes on to the next record.
                    try
                    {
                        Result testResult = GetResult(record);
                        // Results are kept only if the value is non-empty and CanSave is true.
                        // When both checks fail, the ignored-test log gives empty value as the
                        // reason, because the empty check is tested first.
                        if (!string.IsNullOrEmpty(testResult.ResultValue) && testResult.CanSave)
                        {
                            LisResult lRes = new LisResult
                            {
                                SampleNumber = BarCode,
                                TestCode = testResult.LisTestCode ?? null,  // Use mapped LIS test code or null
                                SubTestCode = testResult.LisSubTestCode ?? null,  // LIS Sub test code (optional)
                            };

                            // Always set NumericValue and/or TextValue (Result object ensures clean separation)
                            lRes.Result = testResult.ResultValue;

                            Results.Add(lRes);

                            // Log test result with enhanced mapping display
                            LogTestResult(testResult.DeviceTestCode ?? "", testResult.TestName, testResult.ResultValue, "", testResult.DeviceSubTestCode);
                        }
                        else
                        {
                            // Log skipped/non-mapped tests
                            string reason = string.IsNullOrEmpty(testResult.ResultValue) ? "empty value" : "not mapped";
                            LogTestIgnored(testResult.DeviceTestCode ?? "", testResult.TestName, reason, testResult.DeviceSubTestCode, testResult.ResultValue ?? "");
                        }
                    }
                    catch (Exception e)
                    {
                        LogMonitorError($"Result processing error: {e.Message}");
                    }
                }
            }
        }
    }
}
