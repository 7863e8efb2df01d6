/*
 * Drives an ASTM analyzer link. GettingMessageTransfer buffers incoming frames until one ends with
 * EOT, then validates the structure and has AnalyzeMessage parse the whole buffer. After parsing
 * it either saves the collected results to the LIS or fetches an order for the queried sample and
 * starts sending it. AnalyzeMessage sets BarCode and RequestType from Q and O records, and the
 * later R records and the post-parse branch rely on them, so records must be handled in message
 * order. The header, patient, order, terminator and payload overrides supply the text that
 * PrepareOrderMessage builds into OrderMessage.
 */
using PelreTo.DatabaseLayer.Models;
using PelreTo.DatabaseLayer.Services;
using PelreTo.Enums.Logging;
using PelreTo.Enums.Protocol;
using PelreTo.Helpers.Logging;
using PelreTo.LisLayer.Models;
using PelreTo.LisLayer.Exceptions;
using PelreTo.LisLayer.Models.LIS;
using PelreTo.Models;
using PelreTo.Models.AppEventArgs;
using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace PelreTo.Evaluators.ASTM
{
    /// <summary>
    /// Abbott ARCHITECT driver (ASTM). Sends orders and receives results.
    /// Uses Record-Level Splitting.
    /// </summary>
    public class AbbottArchitect : ASTM
    {
        public AbbottArchitect(Analyzer analyzer) : base(analyzer)
        {
            DeviceName = "ARCHITECT";
            UseRecordLevelSplitting = true;
            UseEtxOnlyForAllFrames = true;
            AllowMultipleMessagesPerSession = true;

            LogVerbose(VerboseCategory.SessionLifecycle,
                "AbbottArchitect evaluator initialized (ASTM protocol, Record-Level Splitting)");
        }

        #region ASTM Protocol Implementation

        protected override void AnalyzeMessage()
        {
            LogVerbose(VerboseCategory.DataParsing,
                "AbbottArchitect - Analyzing ASTM message (splitting by terminator record L|1)");

            // Records are constructed as: Header(s) + Morning Results(s) + Terminator(s) + Last Results + Final Terminator
            // Split by terminator "L|1" to get data blocks that may contain multiple morning tests
            string terminatorPattern = @"L\|1\r";
            // Regex.Split removes every "L|1\r" terminator, so terminator records never reach the
            // record loop. A message without one stays a single segment. A trailing terminator
            // leaves an empty last segment, which yields no records.
            string[] messageParts = Regex.Split(FullMessage, terminatorPattern);

            LogVerbose(VerboseCategory.DataParsing,
                $"Message split into {messageParts.Length} segment(s)");

            foreach (string part in messageParts)
            {
                // Splitting on CR with RemoveEmptyEntries drops blank lines. H, P, C and other
                // record types only get the verbose log below.
                string[] keyWordData = part.Split(_messageSeparator, StringSplitOptions.RemoveEmptyEntries);
                foreach (string record in keyWordData)
                {
                    string recordType = GetRecordType(record);
                    LogVerbose(VerboseCategory.DataParsing, $"Processing record type: {recordType}");

                    if (recordType == "Q")
                    {
                        LogVerbose(VerboseCategory.OrderRequest, "AbbottArchitect - Processing query record for order request");
                        // BarCode is overwritten by each Q record, and the later order lookup in
                        // GettingMessageTransfer uses whichever value was set last.
                        BarCode = GetQuerySampleNumber(record);

                        // In ASTM Client mode, we start the session when the device queries for an order
                        StartSession(BarCode, SessionType.Order);

                        // Both overrides in this class return an empty string, so these two
                        // properties are always cleared here.
                        InstrumentSpecimen = GetOrderInstrumentSpecimen(record);
                        DeviceSampleType = GetOrderSampleType(record);
                        RequestType = RequestType.Order;
                        LogVerbose(VerboseCategory.OrderRequest, $"Order request received for sample: {BarCode}");
                        LogOrderRequest(BarCode);
                    }
                    else if (recordType == "O")
                    {
                        LogVerbose(VerboseCategory.ResultProcessing, "AbbottArchitect - Processing test order record with results");
                        BarCode = GetOrderSampleNumber(record);

                        // Each O record starts a session for its own sample number. R records that
                        // follow are tagged with this BarCode until the next Q or O record.
                        StartSession(BarCode, SessionType.Order);

                        RequestType = RequestType.Result;
                        LogVerbose(VerboseCategory.ResultProcessing, $"Result message received for sample: {BarCode}");
                        LogResultsReceived(BarCode);
                        
                        // Log device communication
                        LogDeviceMessage(part, LogDirection.In, Participant.Device);
                    }
                    else if (recordType == "R")
                    {
                        // A malformed R record, for example one whose test ID has fewer than
                        // eleven components, throws inside GetResult. It is logged here and the
                        // loop goes on with the next record.
                        try
                        {
                            Result result = GetResult(record);
                            // Accepted results are only queued here. GettingMessageTransfer saves
                            // the whole Results batch after parsing.
                            if (result.ResultValue != null && result.CanSave)
                            {
                                Results.Add(new LisResult()
                                {
                                    SampleNumber = BarCode,
                                    TestCode = result.LisTestCode,
                                    SubTestCode = result.LisSubTestCode,
                                    Result = result.ResultValue!
                                });
                                LogTestResult(result.DeviceTestCode ?? "", result.TestName, result.ResultValue, "", result.DeviceSubTestCode);
                            }
                            else
                            {
                                // A null or empty value is reported as "empty value". Every other
                                // rejection, including a non-F flag from GetResult, is reported as
                                // "not mapped".
                                string reason = string.IsNullOrEmpty(result.ResultValue) ? "empty value" : "not mapped";
                                LogTestIgnored(result.DeviceTestCode ?? "", result.TestName, reason, result.DeviceSubTestCode, result.ResultValue ?? "");
                            }
                        }
                        catch (Exception ex)
                        {
                            LogMonitorError($"Result processing error: {ex.Message}");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Called once per received chunk. Ordinary frames are appended to the buffer, and only a
        /// frame ending in EOT triggers validation, parsing and the reply.
        /// </summary>
        protected override void GettingMessageTransfer(string message)
        {
            // Handle protocol signals first
            if (message == enq)
            {
                // Service Startup 
                SendMessage(new EvaluatorMessageEventArgs(nack, ""));
                // ENQ is answered with the nack signal and the method returns without touching the
                // buffer.
                return;
            }

            byte[] asciiBytes = Encoding.ASCII.GetBytes(message);
            // The last byte is checked so that a data frame with EOT appended counts as end of
            // transmission, just like a bare EOT.
            if (message == eot || asciiBytes[asciiBytes.Length - 1] == eotDec)
            {
                // Send ACK for the last frame before closing
                if (message != eot)
                {
                    // Only a frame that carries data gets an ACK here; a bare EOT is not
                    // acknowledged.
                    SendAck();
                }
                
                // Strip EOT character from end of message if present
                if (asciiBytes.Length > 1 && asciiBytes[asciiBytes.Length - 1] == eotDec)
                {
                    // The frame is buffered without its EOT. A lone EOT is one byte long, so it
                    // adds nothing.
                    PrepareMessage(message.Substring(0, message.Length - 1));
                }

                // An error flag or an empty buffer ends the session with no parsing and no reply.
                if (Error || FullMessage == "")
                {
                    LogSessionComplete();
                    SetToIdleMode();
                    return;
                }

                // Finalize byte-structure validation.
                if (!StructureValidator.TryFinalize(out var structureFailure))
                {
                    // On a structure failure the message is logged and rejected with NAK before
                    // any parsing, so none of its results are saved.
                    LogMonitorError($"Message rejected - invalid structure: {structureFailure}");
                    LogSystem(
                        $"Session rejected ({structureFailure}) sample {BarCode}: {FullMessage}",
                        "ERROR");
                    LogDeviceMessage($"REJECTED (structure: {structureFailure}): {FullMessage}", LogDirection.In, Participant.Device);
                    SendNAck();
                    SetToIdleMode();
                    return;
                }

                // AnalyzeMessage fills Results and sets RequestType and BarCode, and the branches
                // below read all three.
                AnalyzeMessage();

                LogVerbose(VerboseCategory.DataReceived, FullMessage);

                if (RequestType == RequestType.Result)
                {
                    // Save all results in batch
                    if (Results.Count > 0)
                    {
                        try
                        {
                            LogLISSaving(Results.Count);
                            // Both catch blocks only log. Whether the save works or fails, the
                            // session is completed and set to idle right after.
                            SaveLisResults(Results);
                        }
                        catch (LISConnectionException ex)
                        {
                            LogLISError("saving results");
                            Logger.LogSystem(LogComponent.LIS_API, $"LIS Error: {ex.Message}", SessionId, LogLevel.ERROR);
                        }
                        catch (Exception ex)
                        {
                            LogMonitorError($"Failed to save results: {ex.Message}");
                            LogSystem($"Result Save Error: {ex.Message}", "ERROR");
                        }
                    }

                    LogSessionComplete();
                    SetToIdleMode();
                }
                else if (RequestType == RequestType.Order)
                {
                    try
                    {
                        // Check if we received a ROW cancellation
                        if (RequestInformationStatusCode == "A")
                        {
                            // The cancel code is cleared before returning so that it does not
                            // cancel the next query's order.
                            RequestInformationStatusCode = "";
                            LogVerbose(VerboseCategory.ProtocolState, "AbbottArchitect - Order canceled from server");
                            SetToIdleMode();
                            return;
                        }

                        LisOrder lisOrder = GetLisOrder(BarCode);
                        // PrepareOrderMessage builds the frames from the header, patient, order
                        // and terminator overrides below.
                        OrderMessage = PrepareOrderMessage(lisOrder);

                        // Send the order
                        ProcessType = ProcessType.SendingOrder;
                        ProcessPhase = ProcessPhase.Establishment;
                        // ProcessType and ProcessPhase are already set at this point, but an empty
                        // order returns to idle without sending anything.
                        if (OrderMessage.Count == 0)
                        {
                            LogMonitorWarning("No tests to send to device");
                            SetToIdleMode();
                            return;
                        }
                        LogOrderSentToDevice();
                        // ENQ opens the host-to-device transfer of OrderMessage.
                        SendEnq();
                    }
                    catch (LISConnectionException ex)
                    {
                        LogDeviceMessage("ERROR: LIS connection failed during order retrieval", LogDirection.Out, Participant.LIS);
                        LogSystem($"GetOrderBySampleNumber Error: {ex.Message} (Device: {Analyzer.Name}, Sample: {BarCode})", "ERROR");
                        LogLISError("order retrieval", ex);
                        // On any lookup failure an empty order is sent so the device's query still
                        // gets a reply.
                        SendEmptyOrder();
                    }
                    catch (Exception ex)
                    {
                        LogDeviceMessage($"ERROR: Failed to GetOrderBySampleNumber - {ex.Message}", LogDirection.Out, Participant.LIS);
                        LogSystem($"GetOrderBySampleNumber Error: {ex.Message} (Device: {Analyzer.Name}, Sample: {BarCode})", "ERROR");
                        LogMonitorError($"Processing error: {ex.Message}");
                        SendEmptyOrder();
                    }
                }
                else
                {
                    // If parsing found neither a query nor a result, this frame is buffered again
                    // and the timer is reset, as for a frame in mid-transmission.
                    Timer.Reset();
                    PrepareMessage(message);
                }
            }
            else
            {
                Timer.Reset();
                PrepareMessage(message);
            }
        }

        /// <summary>
        /// Splits the record on '|' and reads field 2 by '^' components. For
        /// "R|1|^^^ABC^^^^^^^F|4.5", component 3 is "ABC", component 10 is "F" and the value is
        /// "4.5".
        /// </summary>
        protected override Result GetResult(string record)
        {
            LogVerbose(VerboseCategory.ResultProcessing, "AbbottArchitect - Extracting result from ASTM result record");
            string[] fields = record.Split('|');

            // Field 2: Universal Test ID (^^^DeviceTestCode^CanSaveFlag)
            string[] universalTestId = fields[2].Split('^');
            string deviceTestCode = universalTestId[3];
            string value = fields[3].Trim();

            LogVerboseParsing("R", "Field2_Component3_TestCode", deviceTestCode);
            LogVerboseParsing("R", "Field3_ResultValue", value);

            string canSaveFlag = universalTestId[10];
            LogVerboseParsing("R", "Field2_Component10_CanSaveFlag", canSaveFlag);

            LogVerbose(VerboseCategory.TestMapping, $"Processing test: DeviceCode={deviceTestCode}, Value={value}");

            // Test mapping runs whatever the flag says. The flag can only lower CanSave to false,
            // never raise it.
            Result result = ProcessDeviceResult(deviceTestCode, value, BarCode, "");

            // The comparison is exact and case-sensitive, so anything other than "F", including an
            // empty component, marks the result unsaveable.
            if (canSaveFlag != "F")
            {
                LogVerbose(VerboseCategory.ValidationCheck, $"Result validation failed: CanSave flag is '{canSaveFlag}' (expected 'F') - marking as unsaveable");
                result.CanSave = false;
            }
            else
            {
                LogVerbose(VerboseCategory.ValidationCheck, $"Result validation passed: CanSave flag is 'F' - result is valid");
            }

            LogVerbose(VerboseCategory.ResultProcessing, $"Result processed: TestCode={result.LisTestCode}, CanSave={result.CanSave}");

            return result;
        }

        protected override string GetOrderInstrumentSpecimen(string message)
        {
            return "";
        }

        protected override string GetOrderSampleType(string message)
        {
            return "";
        }

        /// <summary>
        /// Each test becomes "^^^" plus its code, and the entries are joined by backslashes. Codes
        /// 16 and 25 give "^^^16\^^^25". An empty test list returns "".
        /// </summary>
        protected override string FormatTestsForPayload(Models.OrderTestResolutionResult resolution, LisOrder order)
        {
            string formattedTestPayload = "";
            foreach (var testData in resolution.TestsToSend)
            {
                formattedTestPayload += $"{new string('^', 3)}{testData.Code}\\";
            }
            if (formattedTestPayload != "")
            {
                // This drops the backslash left after the last test.
                formattedTestPayload = formattedTestPayload[..^1];
            }
            return formattedTestPayload;
        }

        protected override string BuildOrderRecord(Models.OrderTestResolutionResult resolution, LisOrder order, string formattedTestPayload)
        {
            // Counting fields from zero, the sample number sits at 2, the test payload at 4 and
            // the priority at 5. "A" lands at 11 and "Q" at 25, which are ASTM's one-based fields
            // 12 (action code) and 26 (report type).
            return $"O|1|{order.SampleNumber}" +
                $"{new string('|', 2)}" +
                $"{formattedTestPayload}" +
                $"|{resolution.Priority}" + 
                $"{new string('|', 6)}" +
                $"A" +
                $"{new string('|', 14)}" +
                $"Q" +
                $"{cr}";
        }

        protected override string GetTerminationRecord()
        {
            // This is the same text AnalyzeMessage splits incoming messages on.
            string LRecord = "L|1";
            return $"{LRecord}{cr}";
        }

        protected override string GetHeaderRecord()
        {
            string hRecord = "H";
            // "\^&" declares the repeat, component and escape delimiters after the '|' field
            // delimiter. Ten more pipes put "P" at field index 11 and "1" at index 12.
            return $"{hRecord}|\\^&{new string('|', 10)}P|1{cr}";
        }

        protected override string GetPatientRecord(Patient patient)
        {
            LogVerbose(VerboseCategory.DataSending, $"AbbottArchitect - Building patient record for ID: {patient.ID}");
            string pRecord = "P";
            // The name is cut to 20 characters before spaces become '^', so "FIRST LAST" becomes
            // "FIRST^LAST". Trim later removes only whitespace, not carets.
            string patientName = (patient.Name.Length <= 20) ? patient.Name : patient.Name.Substring(0, 20);
            patientName = patientName.Replace(' ', '^');
            LogVerbose(VerboseCategory.DataSending, $"Patient info: ID={patient.ID}, Name={patientName}, DOB={patient.DateOfBirth}, Sex={patient.Sex}");
            // Counting from zero, the ID fills fields 3 and 4, the name 5, date of birth 7 and sex
            // 8. The 17 pipes place the fixed text at field 25.
            return $"{pRecord}|1" +
                $"{new string('|', 2)}" +
                $"{patient.ID}" +
                $"|{patient.ID}" +
                $"|{patientName.Trim()}" +
                $"{new string('|', 2)}" +
                $"{patient.DateOfBirth}" +
                $"|{patient.Sex}" +
                $"{new string('|', 17)}" +
                $"EMERGENCY·SERVICE·(A" +
                $"{cr}";
        }

        /// <summary>
        /// The CR record separator that AnalyzeMessage uses to split each segment into records.
        /// </summary>
        private static readonly string[] _messageSeparator = { "\r" };

        #endregion
    }
}
