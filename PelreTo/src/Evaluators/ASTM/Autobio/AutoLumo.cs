/*
 * Handles an AutoLumo analyzer's ASTM exchange on top of the shared ASTM evaluator, for both host
 * queries and result uploads. GettingMessageTransfer collects incoming frames until EOT arrives,
 * either bare or appended to the last frame, then validates the buffered message. AnalyzeMessage
 * splits that message into records and keeps the header's request type, the query's bar code, rack
 * and position, and the raw P and O records, turning R records into LIS results. A query is
 * answered with an order message from the LIS, and a result upload is saved and answered by
 * echoing the P and O records under a new header. Eval sends either reply frame by frame on ACK
 * and retries on NAK; SetToIdleMode then clears the session state.
 */
using PelreTo.DatabaseLayer.Models;
using PelreTo.Helpers.Logging;
using PelreTo.LisLayer.Exceptions;
using PelreTo.LisLayer.Models;
using PelreTo.LisLayer.Models.LIS;
using PelreTo.Models;
using PelreTo.Models.AppEventArgs;
using System.Collections;
using System.Text;

namespace PelreTo.Evaluators.ASTM.Autobio
{
    /// <summary>
    /// AutoLumo immunoassay/LUMINOMETER evaluator (ASTM protocol).
    /// Implements ASTM message handling for order queries and result retrieval.
    /// Uses ASTM base class for order/result processing, with AutoLumo-specific overrides.
    /// </summary>
    public class AutoLumo : ASTM
    {
        /// <summary>
        /// Set while the reply to a result upload is going out, so Eval takes the sending path but
        /// does not mark any LIS order as processed when the frame queue runs out.
        /// </summary>
        protected bool SendingResultResponse { get; set; }
        /// <summary>
        /// Read from header field 11 without its first three characters, and written back after
        /// "RSP" in GetHeaderRecord, so the reply header carries the request type of the message it
        /// answers.
        /// </summary>
        protected string RequestMessageType { get; set; } = "";
        /// <summary>
        /// Set by GetQuerySampleNumber from the query record and placed in the order record's
        /// sample field by BuildOrderRecord; both stay empty if no Q record was read since the last
        /// SetToIdleMode.
        /// </summary>
        protected string SampleRackBarcode { get; set; } = "";
        protected string SamplePosition { get; set; } = "";
        /// <summary>
        /// Raw P and O records from the last received message, kept without their CR;
        /// PrepareResultResponseMessage echoes each non-empty one back with a CR appended.
        /// </summary>
        protected string PatientRecord { get; set; } = "";
        public string OrderRecord { get; set; } = "";

        /// <summary>
        /// Records are split on CR alone; AnalyzeMessage also drops empty pieces, such as the one
        /// after a trailing CR.
        /// </summary>
        private static readonly string[] separator = new string[] { "\r" };

        public AutoLumo(DatabaseLayer.Models.Analyzer analyzer)
            : base(analyzer)
        {
            DeviceName = "AutoLumo";
            LogVerbose(Enums.Logging.VerboseCategory.SessionLifecycle, "AutoLumo evaluator initialized (ASTM protocol)");
        }

        // AutoLumo uses ASTM standard methods for order info
        protected override string GetOrderInstrumentSpecimen(string message)
        {
            // No specimen is read from the query; the Q branch of AnalyzeMessage stores this empty
            // string in InstrumentSpecimen, and GetOrderSampleType likewise yields an empty
            // DeviceSampleType.
            return "";
        }

        protected override string GetOrderSampleType(string message)
        {
            return "";
        }

        protected override Models.Result GetResult(string record)
        {
            LogVerbose(Enums.Logging.VerboseCategory.ResultProcessing, "AutoLumo - Extracting result from ASTM result record");

            // For a record such as "R|1|^T4|^12.5", fields[2] is "^T4" and fields[3] is "^12.5",
            // giving code "T4" and value "12.5". A field with no '^' throws
            // IndexOutOfRangeException, which the R branch of AnalyzeMessage catches and logs.
            string[] fields = record.Split('|');

            // Field 2, component 1: TestCode
            // Field 3, component 1: ResultValue
            string deviceCode = fields[2].Split('^')[1];
            string resultValue = fields[3].Split('^')[1].Trim();

            LogVerboseParsing("R", "Field2_Component1_TestCode", deviceCode);
            LogVerboseParsing("R", "Field3_Component1_ResultValue", resultValue);
            LogVerbose(Enums.Logging.VerboseCategory.TestMapping, "Processing test: DeviceCode=" + deviceCode + ", Value=" + resultValue);

            // BarCode here is the value set by the latest O record in AnalyzeMessage, so each
            // result is tied to that sample.
            Models.Result result = ProcessDeviceResult(deviceCode, resultValue, BarCode);

            LogVerbose(Enums.Logging.VerboseCategory.ResultProcessing, $"Result processed: TestCode={result.LisTestCode}, CanSave={result.CanSave}");

            return result;
        }

        /// <summary>
        /// Extracts sample number from ASTM query record (Q).
        /// Format: Q|1|^BarCode^RackBarCode^Position...
        /// Example: "Q|1|^SAMPLE_BARCODE^RACK^0"
        /// AutoLumo has additional fields (rack barcode, position) beyond standard ASTM.
        /// </summary>
        protected override string GetQuerySampleNumber(string message)
        {
            LogVerbose(Enums.Logging.VerboseCategory.OrderRequest, "AutoLumo - Parsing query sample number from query record");

            // Field 2 (index 2): SampleNumber (format: "^BarCode^RackBarCode^Position")
            string[] fields = message.Split('|');
            // For "Q|1|^S1^RK^0" the parts are "", "S1", "RK" and "0"; fewer than four
            // '^'-separated parts throws IndexOutOfRangeException.
            string[] parts = fields[2].Split('^');
            string sampleNumber = parts[1].Trim();

            // Store rack barcode and position for later use in building order record
            SampleRackBarcode = parts[2].Trim();
            SamplePosition = parts[3].Trim();

            LogVerboseParsing("Q", "Field2_Component1_Barcode", sampleNumber);
            LogVerboseParsing("Q", "Field2_Component2_RackBarcode", SampleRackBarcode);
            LogVerboseParsing("Q", "Field2_Component3_Position", SamplePosition);
            
            return sampleNumber;
        }

        protected override string GetOrderSampleNumber(string message)
        {
            LogVerbose(Enums.Logging.VerboseCategory.ResultProcessing, "AutoLumo - Parsing order sample number from test order record");

            // Field 3, second '^' part: in "O|1|x|^S1^RK^0", fields[3] is "^S1^RK^0" and the bar
            // code is "S1". BuildOrderRecord writes the sample bar code to this same position.
            string barCode = message.Split('|')[3].Split('^')[1].Trim();

            LogVerboseParsing("O", "Field3_Component1_Barcode", barCode );
            
            return barCode;
        }

        /// <summary>
        /// While an order or result reply is going out, device ACK, NAK and EOT are handled here
        /// and any other message is ignored; outside that mode all traffic goes to base.Eval.
        /// </summary>
        protected override void Eval(string message)
        {
            if (ProcessType == Enums.Protocol.ProcessType.SendingOrder || SendingResultResponse)
            {
                if (message == ack)
                {
                    LogDeviceMessage("Device: " + ack, Enums.Logging.LogDirection.In, Enums.Logging.Participant.Device);
                    Timer.Reset();
                    if (OrderMessage.Count > 0)
                    {
                        // Each ACK sends the next queued frame, and CurrentFrame keeps it for a
                        // resend after NAK. The first ACK moves the phase out of Establishment, so
                        // later NAKs resend frames instead of the ENQ.
                        ProcessPhase = Enums.Protocol.ProcessPhase.Transfer;
                        CurrentFrame = OrderMessage.Dequeue();
                        LogDeviceMessage(CurrentFrame, Enums.Logging.LogDirection.Out, Enums.Logging.Participant.Device);
                        SendMessage(new EvaluatorMessageEventArgs(CurrentFrame));
                    }
                    else
                    {
                        try
                        {
                            // A result reply has no LIS order behind it, so only order replies
                            // mark the sent tests as processed; any failure is logged and the
                            // session still ends.
                            if (!SendingResultResponse)
                                SetLisOrderProcessed(BarCode, ProcessedTests);
                        }
                        catch (LISConnectionException ex)
                        {
                            LogLISError("marking order as processed");
                            Logger.LogSystem(Enums.Logging.LogComponent.LIS_API, "LIS Error: " + ex.Message, SessionId, Enums.Logging.LogLevel.ERROR);
                        }
                        catch (Exception ex)
                        {
                            LogMonitorError($"Failed to mark order as processed: {ex.Message}");
                            LogSystem("Order Processing Error: " + ex.Message, "ERROR");
                        }
                        finally
                        {
                            // The finally block runs SetToIdleMode before EOT is sent, clearing
                            // ProcessType and SendingResultResponse so the next device message
                            // goes to base.Eval.
                            SetToIdleMode();
                            SendEot();
                        }
                    }
                }
                else if (message == nack)
                {
                    // A NAKed frame, or the ENQ while no frame has been sent yet, is resent up to
                    // three times. On the fourth NAK the session is dropped without sending EOT.
                    if (Retry < 3)
                    {
                        if (SendingResultResponse)
                        {
                            LogRetry(Retry + 1, 3, "Sending result response - Device sent NAK");
                        }
                        else
                        {
                            LogRetry(Retry + 1, 3, "Sending order - Device sent NAK");
                        }
                        if (ProcessPhase == Enums.Protocol.ProcessPhase.Establishment)
                            SendEnq();
                        else
                            SendMessage(new EvaluatorMessageEventArgs(CurrentFrame));
                        // Retry is not reset on ACK in this method, so the three retries are
                        // counted across all frames of one transmission rather than per frame.
                        Retry += 1;
                    }
                    else
                    {
                        if (SendingResultResponse)
                        {
                            LogMonitorError("❌ Max retry attempts reached (3/3) - Result response transmission FAILED");
                        }
                        else
                        {
                            LogMonitorError("❌ Max retry attempts reached (3/3) - Order transmission FAILED");
                        }
                        SetToIdleMode();
                    }
                }
                else if (message == eot)
                {
                    // An EOT from the device ends the reply early; the session goes idle without
                    // sending EOT.
                    SetToIdleMode();
                }
            }
            else
            {
                base.Eval(message);
            }
        }

        protected override void GettingMessageTransfer(string message)
        {
            if (message == enq) // This case is handle when sending result responses
            {
                // An ENQ that arrives while a message is being received is refused with NAK, and
                // the receive state is left as it is.
                SendMessage(new EvaluatorMessageEventArgs(nack));
            }
            else
            {
                byte[] messageBytes = Encoding.ASCII.GetBytes(message);
                // End of transmission is either a bare EOT or a frame whose last byte is EOT; only
                // the second kind still carries data that needs an ACK and buffering.
                if (message == eot || messageBytes[messageBytes.Length - 1] == eotDec)
                {
                    if (message != eot)
                        SendAck();

                    // AutoLumo may send EOT attached to final frame, remove it.
                    if (messageBytes.Length > 1 && messageBytes[messageBytes.Length - 1] == eotDec)
                    {
                        // The frame takes the same PrepareMessage path as ordinary frames, minus
                        // its trailing EOT, so it joins FullMessage before the message is checked.
                        PrepareMessage(message[..^1]);
                    }

                    // Nothing to answer: an error was flagged or no frame was collected, so the
                    // session just ends.
                    if (Error || FullMessage == "")
                    {
                        LogSessionComplete();
                        SetToIdleMode();
                    }
                    else
                    {
                        // If the structure check fails, the whole message is rejected with NAK
                        // after its EOT; nothing is parsed or saved, and the session goes idle.
                        if (!StructureValidator.TryFinalize(out string validationFailureReason))
                        {
                            LogMonitorError("Message rejected - invalid structure: " + validationFailureReason);
                            LogSystem($"Session rejected ({validationFailureReason}) sample {BarCode}: {FullMessage}", "ERROR");
                            LogDeviceMessage("REJECTED (structure: " + validationFailureReason + "): " + FullMessage, Enums.Logging.LogDirection.In, Enums.Logging.Participant.Device);
                            SendNAck();
                            SetToIdleMode();
                        }
                        else
                        {
                            // AnalyzeMessage sets RequestType, BarCode and Results, which the
                            // branches below rely on.
                            AnalyzeMessage();
                            LogDeviceMessage(FullMessage, Enums.Logging.LogDirection.In, Enums.Logging.Participant.Device);
                            LogVerbose(Enums.Logging.VerboseCategory.DataReceived, FullMessage);

                            if (RequestType == Enums.Protocol.RequestType.Result)
                            {
                                // this is for an AutoLumo unexpected behavior when sending
                                // empty records with no code at the end of the transmission.
                                if (Results.Count > 0)
                                {
                                    try
                                    {
                                        LogLISSaving(Results.Count);
                                        SaveLisResults(Results);
                                    }
                                    catch (LISConnectionException ex)
                                    {
                                        LogLISError("saving results");
                                        Logger.LogSystem(Enums.Logging.LogComponent.LIS_API, "LIS Error: " + ex.Message, SessionId, Enums.Logging.LogLevel.ERROR);
                                    }
                                    catch (Exception ex)
                                    {
                                        LogMonitorError($"Failed to save results: {ex.Message}");
                                        LogSystem("Result Save Error: " + ex.Message, "ERROR");
                                    }
                                }
                                // The reply is built and sent whether or not there were results
                                // and whether saving succeeded, because the exceptions are caught
                                // above. It echoes the received P and O records under a new
                                // header.
                                OrderMessage = PrepareResultResponseMessage();
                                ProcessType = Enums.Protocol.ProcessType.SendingOrder;
                                ProcessPhase = Enums.Protocol.ProcessPhase.Establishment;
                                // The flag makes Eval handle this reply's ACK and NAK and skip
                                // marking a LIS order. SendEnq opens the exchange, and the first
                                // ACK sends the first frame.
                                SendingResultResponse = true;
                                LogVerbose(Enums.Logging.VerboseCategory.ProtocolState, "AutoLumo - Starting result response transmission");
                                SendEnq();
                            }
                            else if (RequestType == Enums.Protocol.RequestType.Order)
                            {
                                try
                                {
                                    // BarCode comes from the Q record; the rack and position
                                    // stored by GetQuerySampleNumber are also used when the order
                                    // record is built.
                                    LisOrder order = GetLisOrder(BarCode);
                                    OrderMessage = PrepareOrderMessage(order);
                                    ProcessType = Enums.Protocol.ProcessType.SendingOrder;
                                    ProcessPhase = Enums.Protocol.ProcessPhase.Establishment;
                                    SendEnq();
                                }
                                catch (LISConnectionException ex)
                                {
                                    LogDeviceMessage("ERROR: LIS connection failed during order retrieval", Enums.Logging.LogDirection.Out, Enums.Logging.Participant.LIS);
                                    LogSystem($"GetOrderBySampleNumber Error: {ex.Message} (Device: {Analyzer.Name}, Sample: {BarCode})", "ERROR");
                                    LogLISError("order retrieval", ex);
                                    // On any LIS failure the device still gets a reply, through
                                    // SendEmptyOrder.
                                    SendEmptyOrder();
                                }
                                catch (Exception ex)
                                {
                                    LogDeviceMessage("ERROR: Failed to GetOrderBySampleNumber - " + ex.Message, Enums.Logging.LogDirection.Out, Enums.Logging.Participant.LIS);
                                    LogSystem($"GetOrderBySampleNumber Error: {ex.Message} (Device: {Analyzer.Name}, Sample: {BarCode})", "ERROR");
                                    LogMonitorError($"Processing error: {ex.Message}");
                                    SendEmptyOrder();
                                }
                            }
                            else
                            {
                                // This branch covers a complete message with no Q or O record, so
                                // the session ends here.
                                SetToIdleMode();
                            }
                        }
                    }
                }
                else
                {
                    Timer.Reset();
                    PrepareMessage(message);
                }
            }
        }

        /// <summary>
        /// Processes ASTM message by analyzing each record (H, Q, P, O, R) by type.
        /// </summary>
        protected override void AnalyzeMessage()
        {
            LogVerbose(Enums.Logging.VerboseCategory.DataParsing, "AutoLumo - Analyzing ASTM message (splitting by CR)");

            // Records are handled in arrival order by type. A malformed R record is logged and
            // skipped, but an exception from parsing an H, Q or O record is not caught here.
            string[] records = FullMessage.Split(separator, StringSplitOptions.RemoveEmptyEntries);

            LogVerbose(Enums.Logging.VerboseCategory.DataParsing, $"Message split into {records.Length} record(s)");

            foreach (string record in records)
            {
                // The branches depend on record order. The H record sets RequestMessageType before
                // the header is rebuilt, and the O record sets the bar code before its R records
                // arrive.
                string recordType = GetRecordType(record);
                LogVerbose(Enums.Logging.VerboseCategory.DataParsing, "Processing record type: " + recordType);

                if (recordType == "H")
                {
                    RequestMessageType = GetDeviceRequestType(record);
                    LogVerbose(Enums.Logging.VerboseCategory.DataParsing, "Device request type: " + RequestMessageType);
                }

                if (recordType == "Q")
                {
                    LogVerbose(Enums.Logging.VerboseCategory.OrderRequest, "AutoLumo - Processing query record for order request");

                    BarCode = GetQuerySampleNumber(record);
                    StartSession(BarCode, DatabaseLayer.Models.SessionType.Order);
                    DeviceSampleType = GetOrderSampleType(record);
                    InstrumentSpecimen = GetOrderInstrumentSpecimen(record);
                    RequestType = Enums.Protocol.RequestType.Order;

                    LogVerbose(Enums.Logging.VerboseCategory.OrderRequest, "Order request received for sample: " + BarCode);
                    LogOrderRequest(BarCode);
                }
                else if (recordType == "P")
                {
                    PatientRecord = record;
                    LogVerbose(Enums.Logging.VerboseCategory.DataParsing, "Patient record stored for later use");
                }
                else if (recordType == "O")
                {
                    LogVerbose(Enums.Logging.VerboseCategory.ResultProcessing, "AutoLumo - Processing test order record with results");

                    // The raw record is kept for the result reply. If several O records arrive,
                    // the last one is echoed, and each R record takes the bar code of the O record
                    // before it.
                    OrderRecord = record;
                    BarCode = GetOrderSampleNumber(record);
                    StartSession(BarCode, DatabaseLayer.Models.SessionType.Order);
                    RequestType = Enums.Protocol.RequestType.Result;

                    LogVerbose(Enums.Logging.VerboseCategory.ResultProcessing, "Result message received for sample: " + BarCode);
                    LogResultsReceived(BarCode);
                }
                else if (recordType == "R")
                {
                    try
                    {
                        Models.Result deviceResult = GetResult(record);
                        // Only records with a non-empty value that mapped to a saveable LIS test
                        // are queued; the rest are logged with the reason.
                        if (!string.IsNullOrEmpty(deviceResult.ResultValue) && deviceResult.CanSave)
                        {
                            LisResult result = new LisResult
                            {
                                SampleNumber = BarCode,
                                TestCode = deviceResult.LisTestCode,
                                SubTestCode = deviceResult.LisSubTestCode,
                                Result = deviceResult.ResultValue,
                            };
                            Results.Add(result);
                            LogTestResult(deviceResult.DeviceTestCode ?? "", deviceResult.TestName, deviceResult.ResultValue, "", deviceResult.DeviceSubTestCode);
                        }
                        else
                        {
                            string reason = string.IsNullOrEmpty(deviceResult.ResultValue) ? "empty value" : "not mapped";
                            LogTestIgnored(deviceResult.DeviceTestCode ?? "", deviceResult.TestName, reason, deviceResult.DeviceSubTestCode, deviceResult.ResultValue ?? "");
                        }
                    }
                    catch (Exception ex)
                    {
                       LogMonitorError("Result processing error: " + ex.Message);
                    }
                }
            }
        }

        protected virtual string GetDeviceRequestType(string message)
        {
            // Takes header field 11, trimmed, minus its first three characters, so "abcdef" gives
            // "def". Fewer than 12 fields or fewer than 3 characters throws. A header built by
            // GetHeaderRecord would read back as the stored type, since "RSP" is three characters.
            string requestPart = message.Split('|')[11].Trim();
            return requestPart.Substring(3, requestPart.Length - 3);
        }

        protected override string GetHeaderRecord()
        {
            string recordType = "H";
            string currentDateTime = DateTime.Now.ToString("yyyyMMddHHmmss");
            // Resulting fields: 0 "H", 1 the \^& delimiters, 4 the sender name, 6 "0", 11 "RSP"
            // plus RequestMessageType, 12 a fixed value, 13 local time. Field 11 is the one
            // GetDeviceRequestType reads.
            return $"{recordType}|\\^&{new string('|', 3)}A2000 Plus{new string('|', 2)}0{new string('|', 5)}RSP{RequestMessageType}|1394-97|{currentDateTime}{cr}";
        }

        /// <summary>
        /// Generates ASTM Patient record with AutoLumo-specific format.
        /// Splits patient name into first and last parts separated by '^' character.
        /// </summary>
        protected override string GetPatientRecord(Patient patient)
        {
            string recordType = "P";
            string nameSeparator = " ";

            string name = patient.Name;
            // Only the first two space-separated words are used, each trimmed and cut to 20
            // characters, so "ALPHA BETA GAMMA" becomes "ALPHA^BETA"; a null or empty name gives
            // "^".
            string[] nameParts = (name ?? "").Split(nameSeparator);

            string fname = nameParts[0];
            fname = fname.Length <= 20 ? fname.Trim() : fname.Trim()[..20];

            string lname = nameParts.ElementAtOrDefault(1) ?? "";
            lname = lname.Length <= 20 ? lname.Trim() : lname.Trim()[..20];

            name = fname + "^" + lname;

            // Resulting fields: 3 patient ID, 5 name, 7 age, 8 sex, followed by 27 empty fields.
            return (recordType + "|1"
                + new string('|', 2) + patient.ID
                + new string('|', 2) + name
                + new string('|', 2) + patient.Age.ToString()
                + "|" + patient.Sex.ToString()
                + new string('|', 27) + cr);
        }

        /// <summary>
        /// Uses '^' delimiter with a fixed '1' suffix per test.
        /// </summary>
        protected override string FormatTestsForPayload(Models.OrderTestResolutionResult resolution, LisOrder order)
        {
            string formattedPayload = "";

            foreach (TestData test in resolution.TestsToSend)
            {
                // Codes "A" and "B" give ^A^1\^B^1 once the last backslash is removed; no tests
                // give an empty payload.
                formattedPayload += "^" + test.Code + "^" + "1" + "\\";
            }

            // Remove last backslash if any tests were added
            if (formattedPayload != "")
                formattedPayload = formattedPayload[..^1];

            return formattedPayload;
        }

        /// <summary>
        /// Builds AutoLumo-specific order record (O) with sample number, rack barcode, and position.
        /// AutoLumo uses 'A' for STAT priority instead of 'S'.
        /// </summary>
        protected override string BuildOrderRecord(Models.OrderTestResolutionResult resolution, LisOrder order, string formattedTestPayload)
        {
            string priority = resolution.Priority == "S" ? "A" : resolution.Priority;

            // AutoLumo format: ^SampleBarcode^RackBarcode^Position
            string sample_barcode = "^" + order.SampleNumber + "^" + SampleRackBarcode + "^" + SamplePosition;

            LogVerbose(Enums.Logging.VerboseCategory.DataSending, $"Order record constructed: Sample={order.SampleNumber}, Priority={priority}, Tests={formattedTestPayload}");

            // Resulting fields: 3 the ^bar code^rack^position group that GetOrderSampleNumber
            // reads back, 4 tests, 5 priority, 14 transaction date, 15 sample type, then 15 empty
            // fields.
            return "O|1"
                  + new string('|', 2) + sample_barcode
                  + "|" + formattedTestPayload
                  + "|" + priority
                  + new string('|', 9) + order.TransactionDate
                  + "|" + resolution.SampleType
                  + new string('|', 15) + cr;
        }

        protected virtual Queue<string> PrepareResultResponseMessage()
        {
            Queue<string> orderMessage = new Queue<string>();

            string header = GetHeaderRecord();
            // The reply is one string: the new header, then the stored P and O records with their
            // CR restored if present, then the termination record.
            string patientRecord = header + (PatientRecord != "" ? PatientRecord + cr : "");
            string fullOrderMessage = patientRecord + (OrderRecord != "" ? OrderRecord + cr : "") + GetTerminationRecord();
            LogDeviceMessage(fullOrderMessage, Enums.Logging.LogDirection.Out, Enums.Logging.Participant.Device);
            byte[] byteMessage = Encoding.ASCII.GetBytes(fullOrderMessage);
            // Each frame carries at most 237 message bytes. A 500-byte message gives
            // Ceiling(500/237) = 3 frames of 237, 237 and 26 bytes.
            int max = 237;
            int numFrames;
            if (byteMessage.Length <= max) { numFrames = 1; }
            else { numFrames = (int)Math.Ceiling((double)byteMessage.Length / max); }
            int frameSize;
            int startFrame = 0;
            for (int i = 1; i <= numFrames; i++)
            {
                // frameSize is the body plus two bytes: one for the frame number in front and one
                // for the ETB or ETX behind it.
                if (byteMessage.Length - startFrame >= max) { frameSize = max + 2; }
                else { frameSize = byteMessage.Length - startFrame + 2; }
                byte[] framePart = new byte[frameSize];
                Array.Copy(byteMessage, startFrame, framePart, 1, frameSize - 2);
                // Frame numbers run from 1 to 7, then 0 for the eighth frame, and the cycle
                // repeats.
                framePart[0] = Encoding.ASCII.GetBytes((i % 8).ToString())[0]; // frame number, modulo 8
                // ETX ends the last frame and ETB ends every earlier one.
                if (i == numFrames) { framePart[frameSize - 1] = (byte)etxDec; }
                else { framePart[frameSize - 1] = (byte)etbDec; }
                string stringFrame = Encoding.ASCII.GetString(framePart, 0, frameSize);
                stringFrame = stx + stringFrame;
                byte[] checkSumPart = Encoding.ASCII.GetBytes(stringFrame);
                // CalculateCheckSum receives the bytes from STX through the ETB or ETX; its
                // result, then CR LF, close the frame.
                stringFrame = stringFrame + CalculateCheckSum(checkSumPart) + cr + lf;
                orderMessage.Enqueue(stringFrame);
                // startFrame advances by the body length just copied.
                startFrame = startFrame + (frameSize - 2);
            }
            return orderMessage;
        }

        /// <summary>
        /// Resets AutoLumo to idle mode.
        /// Clears AutoLumo-specific state along with the common session state.
        /// </summary>
        protected override void SetToIdleMode()
        {
            RequestType = Enums.Protocol.RequestType.None; // No active request
            BarCode = ""; // Clear current sample ID
            InstrumentSpecimen = ""; // Clear current device sample
            FullMessage = ""; // Clear current message buffer
            ProcessType = Enums.Protocol.ProcessType.None; // Stop message processing
            ProcessPhase = Enums.Protocol.ProcessPhase.Idle; // Wait for communication
            Results = new List<LisResult>(); // Clear results to prevent duplicate completion
            Error = false; // Reset error flag
            Timer.Stop(); // Stop communication timer
            DeviceSampleType = ""; // Clear device sample type
            OrderMessage = new Queue<string>(); // Clear order
            CurrentFrame = ""; // Clear last sent frame
            Retry = 0; // Reset retry counter to allow fresh attempts for next session
            // The AutoLumo-only values below are cleared so that a later session's header, order
            // record and result reply do not reuse the values from this sample.
            RequestMessageType = ""; // Clear request message type
            SendingResultResponse = false; // Reset response flag
            SampleRackBarcode = ""; // Clear rack Barcode
            SamplePosition = ""; // Clear sample position
            PatientRecord = ""; // Clear Patient Record
            OrderRecord = ""; // Clear Order Record
        }
    }
}
