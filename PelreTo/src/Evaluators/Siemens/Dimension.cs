/*
 * Drives a Siemens Dimension link whose frames are STX, then FS-separated fields, then ETX. Eval
 * strips a trailing ENQ or ACK and buffers fragments in FullMessage until one ends with ETX. It
 * then takes the frame type from the first field and answers it. A Poll gets a fixed N frame. A
 * Query looks up the LIS order and sends a D frame listing the tests. A Result is accepted and its
 * values are saved to the LIS. A RequestAcceptance marks the queried order as processed. BarCode
 * and ProcessedTests carry state from a Query to the RequestAcceptance that follows it, so those
 * two frames must arrive in that order.
 */
using PelreTo.DatabaseLayer.Models;
using PelreTo.Enums.Logging;
using PelreTo.Enums.Protocol;
using PelreTo.LisLayer.Exceptions;
using PelreTo.LisLayer.Models;
using PelreTo.Logging.Events;
using PelreTo.Models;
using PelreTo.Models.AppEventArgs;
using System;
using System.Collections.Generic;
using System.Text;

namespace PelreTo.Evaluators.Siemens
{
    /// <summary>
    /// Buffer and order state live on the instance and persist across Eval calls for the same
    /// analyzer.
    /// </summary>
    internal class Dimension : Evaluator
    {
        // ASTM Control Characters
        protected readonly string stx = char.ConvertFromUtf32(AsciiCodes.STX);
        protected readonly string etx = char.ConvertFromUtf32(AsciiCodes.ETX);
        protected readonly string enq = char.ConvertFromUtf32(AsciiCodes.ENQ);
        protected readonly string ack = char.ConvertFromUtf32(AsciiCodes.ACK);
        protected readonly string nack = char.ConvertFromUtf32(AsciiCodes.NAK);
        /// <summary>
        /// FS separates every field in incoming and outgoing frames; GetMessageType,
        /// GetRequestSampleNumber and SaveResults all split on it.
        /// </summary>
        protected readonly string fs = char.ConvertFromUtf32(AsciiCodes.FS);

        // Communication State
        protected string FullMessage { get; set; } = "";

        // Sample Information
        protected string BarCode { get; set; } = "";

        public Dimension(DatabaseLayer.Models.Analyzer analyzer) : base(analyzer)
        {
            LogVerbose(VerboseCategory.SessionLifecycle,
                "Siemens Dimension evaluator initialized (proprietary STX/FS/ETX protocol with Poll/Query/Result/RequestAcceptance message types)");
        }

        protected override int GetTimeoutSeconds() => 60;

        protected DateTime Now { get; set; }

        protected override void Eval(string message)
        {
            LogVerbose(VerboseCategory.DataReceived,
                $"Siemens Dimension - Received message (length: {message.Length})");

            LogDeviceMessage("Session started");

            // Ignore protocol noise
            if (message == ack || message == nack)
            {
                // A bare ACK or NAK is dropped before buffering, and no ACK is sent back for it.
                LogVerbose(VerboseCategory.ProtocolState,
                    $"Siemens Dimension - Ignoring protocol noise ({(message == ack ? "ACK" : "NACK")})");
                return;
            }

            // Strip trailing control chars
            if (message[^1..] == enq)
            {
                LogVerbose(VerboseCategory.DataParsing, "Siemens Dimension - Stripping ENQ from end");
                // ENQ is removed before ACK, so a message ending in ACK then ENQ loses both
                // characters, while one ending in ENQ then ACK keeps the ENQ.
                message = message[..^1];
            }
            if (message.Length > 0 && message[^1..] == ack)
            {
                LogVerbose(VerboseCategory.DataParsing, "Siemens Dimension - Stripping ACK from end");
                message = message[..^1];
            }

            // A lone ENQ (or ACK then ENQ) leaves nothing to accumulate; it is answered as a
            // fragment is.
            if (message.Length == 0)
            {
                SendAck();
                return;
            }

            // Accumulate fragments until ETX
            if (message[^1..] != etx)
            {
                LogVerbose(VerboseCategory.ProtocolState,
                    "Siemens Dimension - Message fragment received (no ETX), accumulating");
                // Text without ETX at its end is appended and acknowledged; the frame type of the
                // buffer is decided only when the ETX-terminated part arrives.
                FullMessage += message;
                LogVerbose(VerboseCategory.DataSending, "Siemens Dimension - Sending ACK for fragment");
                SendAck();

                // Check for QC/Calibration results early (before full message accumulation)
                if (GetMessageType(message) == IncomingMessageType.CalibrationResult)
                {
                    // GetMessageType reads only this fragment, so this check fires only when the
                    // fragment itself starts with STX and C. The acceptance frame then goes out at
                    // once. When ETX later completes the frame, the CalibrationResult branch below
                    // logs and answers it again.
                    LogVerbose(VerboseCategory.ValidationCheck,
                        "Siemens Dimension - QC/Calibration result detected, ignoring");
                    // Log QC ignored with available template variables (type only, tests not yet parsed)
                    GetMonitorTemplates().LogQcIgnored("QC/Calibration");
                    SendResultAcceptanceMessage();
                }
                return;
            }

            // Complete message received
            FullMessage += message;
            LogVerbose(VerboseCategory.ProtocolState,
                $"Siemens Dimension - ETX detected, message complete (total length: {FullMessage.Length})");

            Now = DateTime.Now;
            var messageType = GetMessageType(FullMessage);

            LogVerbose(VerboseCategory.DataParsing,
                $"Siemens Dimension - Message type: {messageType}");

            if (messageType == IncomingMessageType.Poll)
            {
                LogVerbose(VerboseCategory.ProtocolState,
                    "Siemens Dimension - Processing Poll message");
                LogVerbose(VerboseCategory.DataSending,
                    "Siemens Dimension - Sending ACK + NoRequest");
                SendAck();
                // A Poll is answered with ACK followed by the constant frame from
                // SendNoRequestMessage.
                SendNoRequestMessage();
            }
            else if (messageType == IncomingMessageType.Query)
            {
                LogVerbose(VerboseCategory.OrderRequest,
                    "Siemens Dimension - Processing Query message");
                LogVerbose(VerboseCategory.DataSending,
                    "Siemens Dimension - Sending ACK");
                SendAck();
                // SendSampleRequestMessage stores BarCode and adds the resolved tests to
                // ProcessedTests; both are kept after this frame for the RequestAcceptance that
                // follows.
                SendSampleRequestMessage(FullMessage);
            }
            else if (messageType == IncomingMessageType.Result)
            {
                LogVerbose(VerboseCategory.ResultProcessing,
                    "Siemens Dimension - Processing Result message");
                LogVerbose(VerboseCategory.DataSending,
                    "Siemens Dimension - Sending ACK + ResultAcceptance");
                SendAck();
                // The acceptance frame goes out before SaveResults runs, so an LIS failure while
                // saving does not change what the device was told.
                SendResultAcceptanceMessage();
                SaveResults(FullMessage);
            }
            else if (messageType == IncomingMessageType.RequestAcceptance)
            {
                LogVerbose(VerboseCategory.OrderRequest,
                    "Siemens Dimension - Processing RequestAcceptance message");
                LogVerbose(VerboseCategory.DataSending,
                    "Siemens Dimension - Sending ACK");
                SendAck();

                try
                {
                    // Marks the tests collected during the last Query for the sample in BarCode;
                    // without a preceding Query, BarCode is empty.
                    SetLisOrderProcessed(BarCode, ProcessedTests);
                    LogMonitorInfo("Order marked as processed in LIS");
                }
                catch (LISConnectionException ex)
                {
                    LogDeviceMessage(ex.ToMonitorMessage(), LogDirection.Out, Participant.LIS);
                    LogSystem(
                        $"SetOrderAsProcessed Error: {ex.ToMonitorMessage()} (Device: {Analyzer.Name}, Sample: {BarCode})",
                        "ERROR");
                    LogLISError("order processing");
                }
                catch (Exception ex)
                {
                    LogDeviceMessage("ERROR: Failed to SetOrderAsProcessed - " + ex.Message, LogDirection.Out, Participant.LIS);
                    LogSystem(
                        $"SetOrderAsProcessed Error: {ex.Message} (Device: {Analyzer.Name}, Sample: {BarCode})",
                        "ERROR");
                    LogMonitorError("Processing error: " + ex.Message);
                }
                finally
                {
                    // Clearing in finally means a failed LIS call does not leave the barcode for
                    // the next order; ProcessedTests is cleared at the end of Eval.
                    BarCode = "";
                }
            }
            else if (messageType == IncomingMessageType.CalibrationResult)
            {
                LogVerbose(VerboseCategory.ValidationCheck,
                    "Siemens Dimension - Calibration result detected, ignoring");
                LogVerbose(VerboseCategory.DataSending,
                    "Siemens Dimension - Sending ACK + ResultAcceptance");
                SendAck();
                // Log QC ignored with tag names from monitor template
                GetMonitorTemplates().LogQcIgnored("QC/Calibration");
                // Calibration frames are acknowledged and accepted, but no values are read from
                // them.
                SendResultAcceptanceMessage();
            }
            else
            {
                LogVerbose(VerboseCategory.ValidationCheck,
                    $"Siemens Dimension - Unknown message type: {messageType}");
                LogVerbose(VerboseCategory.DataSending,
                    "Siemens Dimension - Sending ACK + ResultAcceptance");
                SendAck();
                // Any other type, including NONE for a buffer that does not start with STX, still
                // gets ACK and an acceptance frame.
                LogMonitorWarning("Unknown message type");
                SendResultAcceptanceMessage();
            }

            LogVerbose(VerboseCategory.ProtocolState,
                "Siemens Dimension - Clearing message buffer and processed tests");
            // The buffer is reset after every complete frame, whatever its type, and the processed
            // tests after every frame but a Query, whose tests the RequestAcceptance frame marks.
            FullMessage = "";
            if (messageType != IncomingMessageType.Query)
                ClearProcessedTests();
        }

        protected virtual IncomingMessageType GetMessageType(string message)
        {
            if (message == ack) return IncomingMessageType.ACK;
            if (message == nack) return IncomingMessageType.NACK;
            // A frame must start with STX; anything else is typed NONE.
            if (message.Substring(0, 1) != stx) return IncomingMessageType.NONE;

            message = message.Substring(0, message.Length - 1);
            // Drops the last character (ETX) and the leading STX, then keeps field 0. For example,
            // STX R FS 0 FS … ETX gives "R", which maps to Result; an unlisted letter gives NONE.
            message = message.Substring(1, message.Length - 1).Split(fs)[0];

            return message switch
            {
                "P" => IncomingMessageType.Poll,
                "M" => IncomingMessageType.RequestAcceptance,
                "I" => IncomingMessageType.Query,
                "R" => IncomingMessageType.Result,
                "C" => IncomingMessageType.CalibrationResult,
                _ => IncomingMessageType.NONE,
            };
        }

        protected virtual string GetRequestSampleNumber(string message)
        {
            message = message.Substring(0, message.Length - 1);
            // Field 1 of the frame, trimmed, is the sample number; for example, STX I FS 12345 FS
            // … ETX gives 12345.
            return message.Substring(1, message.Length - 1).Split(fs)[1].Trim();
        }

        protected virtual void SendAck() =>
            SendMessage(new EvaluatorMessageEventArgs(ack, ""));

        protected virtual void SendNAck() =>
            SendMessage(new EvaluatorMessageEventArgs(nack, ""));

        protected virtual void SendNoRequestMessage()
        {
            // The frame is constant, and CalculateCheckSum is not called for it.
            string message = stx + "N" + fs + "6A" + etx;
            SendMessage(new EvaluatorMessageEventArgs(message, ""));
        }

        protected virtual void SendSampleRequestMessage(string incomingMessage)
        {
            // Extract barcode from request
            BarCode = GetRequestSampleNumber(incomingMessage);

            LogVerbose(VerboseCategory.OrderRequest,
                $"Siemens Dimension - Query received for sample: {BarCode}");

            try
            {
                // Using the new LIS API to get ALL orders for a sample
                LogVerbose(VerboseCategory.OrderRequest,
                    $"Siemens Dimension - Requesting order from LIS for sample: {BarCode}");
                // Any exception from the lookup or from building the reply reaches the catch
                // blocks, which send the N frame instead of a D frame.
                var lisOrder = GetLisOrder(BarCode);

                // Log session start and order request BEFORE response to ensure correct chronological order in log
                LogSessionStart();
                LogOrderRequest(BarCode);

                // Log incoming query from device
                LogDeviceMessage(incomingMessage);

                LogVerbose(VerboseCategory.OrderParsing,
                    $"Siemens Dimension - Building order response for {lisOrder.Tests.Count} test(s)");

                var resolvedTests = ResolveOrderTests(
                    lisOrder,
                    Analyzer.SupportedDeviceID,
                    Analyzer.TestListID);

                // Added as soon as the tests are resolved; they stay in the list until Eval
                // handles a frame that is not a Query.
                ProcessedTests.AddRange(resolvedTests.ProcessedLisTests);

                // Generate order message with all tests
                string tests = "";
                var numberOfTests = 0;
                foreach (var testData in resolvedTests.TestsToSend)
                {
                    // Each code is followed by FS, so the list ends with FS; for example, codes A1
                    // and B2 give "A1 FS B2 FS" and a count of 2.
                    tests += testData.Code + fs;
                    numberOfTests++;
                }

                // Both S and Stat map to 1 and ASAP to 2; any other value, including null, maps to
                // 0.
                string priority = resolvedTests.Priority switch
                {
                    "S" => "1",
                    "Stat" => "1",
                    "ASAP" => "2",
                    _ => "0"
                };

                string sampleType = lisOrder.SampleType;
                if (string.IsNullOrEmpty(sampleType))
                {
                    // The order's own sample type wins. Only when it is null or empty is the
                    // resolved type name translated, and unknown names fall back to 1, the same
                    // code as Serum.
                    sampleType = resolvedTests.SampleType switch
                    {
                        "Whole Blood" => "W",
                        "Serum" => "1",
                        "Plasma" => "2",
                        "Urine" => "3",
                        "CSF" => "4",
                        _ => "1"
                    };
                }

                var patient = lisOrder.Patient;

                LogVerbose(VerboseCategory.DataSending,
                    $"Siemens Dimension - Building D-message with {numberOfTests} test(s), priority={priority}, sampleType={sampleType}");

                // Field order: D, 0, 0, A, patient ID, sample number, sample type, 1, priority, 1,
                // **, 1, test count, then the test codes. Only patient, sample, type, priority,
                // count and codes vary.
                string message = stx + "D" + fs + "0" + fs + "0" + fs + "A" + fs + patient.ID + fs + lisOrder.SampleNumber + fs + sampleType + fs +
                                 "1" + fs + priority + fs + "1" + fs + "**" + fs + "1" + fs + numberOfTests.ToString() + fs + tests;
                // The checksum covers every byte from STX through the last test's FS and is placed
                // just before ETX.
                message += CalculateCheckSum(Encoding.ASCII.GetBytes(message)) + etx;

                LogVerbose(VerboseCategory.DataSending,
                    "Siemens Dimension - Sending order message to device");

                SendMessage(new EvaluatorMessageEventArgs(message, ""));

                // Log outgoing message to device
                LogDeviceMessage(message, LogDirection.Out, Participant.Device);
            }
            catch (LISConnectionException ex)
            {
                LogDeviceMessage("ERROR: LIS connection failed during order retrieval", LogDirection.Out, Participant.LIS);
                LogSystem(
                    $"GetOrderBySampleNumber Error: {ex.ToMonitorMessage()} (Device: {Analyzer.Name}, Sample: {BarCode})",
                    "ERROR");
                LogLISError("order retrieval", ex);
                // After an LIS failure the device still gets an answer to its query, in the form
                // of the N frame.
                SendNoRequestMessage();
                LogMonitorWarning("No order available");
            }
            catch (Exception ex)
            {
                LogDeviceMessage("ERROR: Failed to GetOrderBySampleNumber - " + ex.Message, LogDirection.Out, Participant.LIS);
                LogSystem(
                    $"GetOrderBySampleNumber Error: {ex.Message} (Device: {Analyzer.Name}, Sample: {BarCode})",
                    "ERROR");
                LogMonitorError("Processing error: " + ex.Message);
                SendNoRequestMessage();
                LogMonitorWarning("No order available");
            }
        }

        protected virtual void SaveResults(string message)
        {
            LogVerbose(VerboseCategory.ResultProcessing,
                "Siemens Dimension - Parsing result message");

            // Strip trailing ETX for parsing
            var strippedMessage = message.Substring(0, message.Length - 1);
            // ETX and STX are removed before splitting, so field 0 is the type letter, field 3 the
            // sample number and field 10 the result count.
            var fields = strippedMessage.Substring(1).Split(fs);

            var barCode = fields[3].Trim();
            // A field 10 that is not numeric counts as no results.
            long.TryParse(fields[10], out var numberOfResults);

            LogVerboseParsing("Field3", "SampleNumber", barCode);
            LogVerboseParsing("Field10", "NumberOfTests", numberOfResults.ToString());
            LogVerbose(VerboseCategory.ResultProcessing,
                $"Siemens Dimension - Processing {numberOfResults} result(s) for sample {barCode}");

            LogDeviceMessage(message);

            // Results start at field 11 and take four fields each: code first, value second, and
            // the other two unused here.
            int index = 11;
            var lisResults = new System.Collections.Generic.List<LisResult>();

            // Stops at the declared count, or when a code/value pair would run past the last
            // field. For example, a count of 2 reads fields 11/12 and 15/16, but with only 14
            // fields the loop stops after the first pair.
            for (int i = 1; i <= numberOfResults && index + 1 < fields.Length; i++)
            {
                var testCode = fields[index];
                var resultValue = fields[index + 1];

                LogVerboseParsing($"Result{i}_Field{index}", "TestCode", testCode);
                LogVerboseParsing($"Result{i}_Field{index + 1}", "ResultValue", resultValue);

                var result = GetResult(barCode, testCode, resultValue);

                // Important: only save if result was really processed and is not empty
                if (result.ResultValue != null && result.CanSave)
                {
                    var lisResult = new LisResult
                    {
                        SampleNumber = barCode,
                        TestCode = result.LisTestCode,
                        SubTestCode = result.LisSubTestCode,
                        Result = result.ResultValue
                    };

                    lisResults.Add(lisResult);

                    LogTestResult(result.DeviceTestCode ?? "", result.TestName, result.ResultValue, "", result.DeviceSubTestCode);
                }
                else
                {
                    // A null or empty value is reported as an empty value; any other unsaved
                    // result is reported as not mapped.
                    var reason = string.IsNullOrEmpty(result.ResultValue) ? "empty value" : "not mapped";
                    LogTestIgnored(result.DeviceTestCode ?? "", result.TestName, reason, result.DeviceSubTestCode, result.ResultValue ?? "");
                }

                index += 4;
            }

            if (lisResults.Count > 0)
            {
                try
                {
                    // All results of the frame go to the LIS in one call; on failure the error is
                    // logged and nothing is retried.
                    LogLISSaving(lisResults.Count);
                    // Optimierung: Alle Ergebnisse in einem Batch an LIS senden
                    SaveLisResults(lisResults);
                }
                catch (LISConnectionException ex)
                {
                    LogDeviceMessage(ex.ToMonitorMessage(), LogDirection.Out, Participant.LIS);
                    LogSystem(
                        $"SaveResult Error: {ex.ToMonitorMessage()} (Device: {Analyzer.Name}, Sample: {barCode})",
                        "ERROR");
                    LogLISError("result saving");
                }
                catch (Exception ex)
                {
                    LogDeviceMessage("ERROR: Failed to SaveResult - " + ex.Message, LogDirection.Out, Participant.LIS);
                    LogSystem(
                        $"SaveResult Error: {ex.Message} (Device: {Analyzer.Name}, Sample: {barCode})",
                        "ERROR");
                    LogMonitorError("Processing error: " + ex.Message);
                }
            }
        }

        protected virtual void SendResultAcceptanceMessage()
        {
            // This fixed acceptance frame is sent for Result, CalibrationResult and unknown
            // frames.
            string message = stx + "M" + fs + "A" + fs + fs + "E2" + etx;
            SendMessage(new EvaluatorMessageEventArgs(message, ""));
        }

        protected virtual Result GetResult(string BarCode, string testCode, string resultValue)
        {
            // Codes are treated as single tests here: the device code becomes the test code and
            // the subtest code stays empty.
            return ProcessDeviceResult(testCode, resultValue, BarCode, "");
        }

        protected virtual string CalculateCheckSum(byte[] frame)
        {
            int sum = 0;
            foreach (byte b in frame)
                sum += b;

            // Sums the bytes as an int, formats the sum in uppercase hex and keeps the last two
            // digits, i.e. the sum modulo 256. For example, a sum of 419 is 1A3 and yields A3.
            string hex = sum.ToString("X");
            int start = hex.Length - 2;
            return hex.Substring(start, hex.Length - start);
        }
    }
}
