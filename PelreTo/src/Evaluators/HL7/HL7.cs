/*
 * Frames HL7 v2.x messages that arrive from an analyzer in packets: VT opens a message, FS closes
 * it, and a lone STX is answered with ACK. Once a message is complete, its MSH header decides the
 * path. An ORU^R01 result has its numeric OBX values mapped and saved to the LIS, then gets an
 * ACK^R01. A QRY^Q02 query has its barcode read from QRD and its LIS order fetched and mapped to
 * device tests; the device then gets a QCK^Q02 followed by a DSR^Q03 built from QRD, QRF and DSP
 * segments. Session fields such as BarCode, InProgress, ReceivingOrderAck and RequestType are
 * shared across these steps; SetToIdleMode resets them, and a second message that completes while
 * a session runs is refused with an AR reply.
 */
using PelreTo.DatabaseLayer.Models;
using PelreTo.Enums.Logging;
using PelreTo.Enums.Protocol;
using PelreTo.Helpers.Core;
using PelreTo.LisLayer.Exceptions;
using PelreTo.LisLayer.Models;
using PelreTo.LisLayer.Models.LIS;
using PelreTo.Models;
using PelreTo.Models.AppEventArgs;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace PelreTo.Evaluators.HL7
{
    public class HL7 : Evaluator
    {
        /// <summary>
        /// Field and component separators used for every split; the code always uses these two
        /// characters and never reads them from MSH-2.
        /// </summary>
        protected const char pipe = '|';
        protected const char caret = '^';
        /// <summary>
        /// Segment identifiers compared with the output of GetRecordType; in this class MSH, OBR,
        /// QRD and OBX drive parsing, and PID is only logged.
        /// </summary>
        protected const string HeaderRecordType = "MSH";
        protected const string AckRecordType = "MSA";
        protected const string CommentRecordType = "NTE";
        protected const string SoftwareSegmentRecordType = "SFT";
        protected const string ObservationRequestRecordType = "OBR";
        protected const string PatientIdentificationRecordType = "PID";
        protected const string CommonOrderRecordType = "ORC";
        protected const string ObservationResultRecordType = "OBX";
        protected const string QueryDefinitionSegmentRecordType = "QRD";
        protected const string QueryFilterSegmentRecordType = "QRF";
        protected const string QueryParameterDefinitionRecordType = "QPD";
        protected const string SpecimenSegmentRecordType = "SPM";
        protected const string ResponseControlParameterRecordType = "RCP";
        protected const string SpecimenContainerDetailRecordType = "SAC";
        /// <summary>
        /// MLLP-style framing characters held as one-character strings: VT opens a message, FS ends
        /// it, and CR ends each segment; STX and ACK form the separate handshake at the top of
        /// Eval.
        /// </summary>
        protected readonly string vt = Char.ConvertFromUtf32(11);
        protected readonly string fs = Char.ConvertFromUtf32(28);
        protected readonly string cr = Char.ConvertFromUtf32(13);
        protected readonly string stx = Char.ConvertFromUtf32(2);
        protected readonly string ack = Char.ConvertFromUtf32(6);
        /// <summary>
        /// The same control codes as integer byte values, compared with the first byte of an
        /// ASCII-encoded packet.
        /// </summary>
        protected readonly int vtDec = 11;
        protected readonly int fsDec = 28;
        protected readonly int crDec = 13;
        protected readonly int lfDec = 10;
        /// <summary>
        /// MSH-9 values that GetMessageType compares by exact string equality, so a header carrying
        /// an extra component after R01 matches none of them and yields RequestType.None.
        /// </summary>
        protected string ResultMessageTypeIndicator = "ORU^R01";
        protected string QueryMessageTypeIndicator = "QRY^Q02";
        protected string QueryMessageAckTypeIndicator = "ACK^Q03";
        protected string QueryMessageQueryAckTypeIndicator = "QCK^Q02";
        /// <summary>
        /// Sample number of the current session. SetToIdleMode clears it, but first copies any
        /// non-empty value into _lastKnownBarCode so GetCurrentSampleNumber still has a value
        /// afterwards.
        /// </summary>
        protected string BarCode { get; set; } = "";
        private string _lastKnownBarCode = "";
        /// <summary>
        /// FullMessage holds the complete message under analysis; TempFullMessage accumulates
        /// packets until an FS arrives.
        /// </summary>
        protected string FullMessage { get; set; } = "";
        protected string TempFullMessage { get; set; } = "";
        /// <summary>
        /// When true, the session does not end after an order reply: it waits in ReceivingOrderAck
        /// for the device's acknowledgment, and only that acknowledgment marks the LIS order
        /// processed. When false, the order is marked as soon as it is sent.
        /// </summary>
        public bool HasResponse { get; set; } = true;
        /// <summary>
        /// Separator used to split a message into segments; the default CR matches the cr that
        /// every outgoing builder appends.
        /// </summary>
        public string EndOfLine { get; set; } = "\r";
        /// <summary>
        /// MSH-10 of the current incoming message, echoed in MSH-10 and MSA-2 of every reply and of
        /// the DSR order.
        /// </summary>
        protected string RequestMessageControlID { get; set; } = "";
        /// <summary>
        /// Written into MSH-18 and MSH-12 of outgoing messages: split index n of an MSH line is
        /// field MSH-(n+1), because the pipe after "MSH" is itself MSH-1.
        /// </summary>
        protected string CharacterSet { get; set; } = "ASCII";
        protected string VersionID { get; set; } = "2.x";
        /// <summary>
        /// Fills MSH-5, the receiving-application field, of every outgoing header.
        /// </summary>
        protected string DeviceName = "";

        public HL7(PelreTo.DatabaseLayer.Models.Analyzer analyzer) : base(analyzer, false)
        {
        }

        /// <summary>
        /// Length of the session timer in seconds. Eval starts the timer on VT, continuation
        /// packets reset it, and GetResults resets it once per segment.
        /// </summary>
        protected override int GetTimeoutSeconds()
        {
            return 15;
        }

        /// <summary>
        /// Kind of the current session. SendAck picks the ACK^R01 format only for Result, so the
        /// value must be set before SendAck is called.
        /// </summary>
        protected RequestType RequestType { get; set; }
        /// <summary>
        /// ReceivingOrderAck routes the next completed message to ProcessOrderAcknowledgment
        /// instead of AnalyzeMessage. InProgress is the single-session guard: it is set when a
        /// complete message is accepted and cleared only by SetToIdleMode.
        /// </summary>
        public bool ReceivingOrderAck { get; set; }
        public bool InProgress { get; set; }

        /// <summary>
        /// Now records when the current message started; MessageControlID counts orders sent on
        /// this connection and is written into QRD-4.
        /// </summary>
        protected DateTime Now { get; set; }
        protected long MessageControlID { get; set; }

        public override void OnDeviceConnected()
        {
            base.OnDeviceConnected();
            // Restarts the outgoing counter on each connection, so the first order after
            // connecting carries 1.
            MessageControlID = 0;
        }

        public override void OnDeviceDisconnected()
        {
            // Clears the session state. TempFullMessage is not cleared here; it is emptied when
            // the next VT starts a message on an idle evaluator.
            SetToIdleMode();
        }

        /// <summary>
        /// Byte-level framer for HL7 v2.x over the host's stream-based transport.
        /// Packets are accumulated in TempFullMessage until the FS terminator arrives.
        /// </summary>
        protected override void Eval(string message)
        {
            // STX is answered with ACK and is not part of the message body.
            if (message == stx)
            {
                SendMessage(new EvaluatorMessageEventArgs(ack, ""));
                return;
            }

            // Packets are inspected as ASCII bytes so control characters can be compared with the
            // integer constants.
            var msgBytes = Encoding.ASCII.GetBytes(message);

            // A packet starting with VT marks the start of a new HL7 message.
            if (msgBytes[0] == vtDec)
            {
                LogVerboseDataReceived("VT received - message start", 1);
                // While busy, the new message is still accumulated, and the running timer is not
                // restarted. This lets the whole message be answered with an AR reply once its FS
                // arrives.
                if (InProgress)
                {
                    LogMonitorWarning("Received new HL7 message while session in progress - will reject when complete");
                    LogVerbose(VerboseCategory.ErrorRecovery, "Busy session guard active - new message will be rejected after accumulation");
                }
                else
                {
                    // SetToIdleMode stops the timer, so Timer.Start must follow it. Clearing
                    // TempFullMessage discards bytes left from any earlier, unfinished message.
                    SetToIdleMode();
                    Now = DateTime.Now;
                    LogVerboseTimer("started", GetTimeoutSeconds());
                    Timer.Start();
                    TempFullMessage = "";
                }
            }
            else
            {
                // Any packet that does not start with VT counts as a continuation and resets the
                // timer.
                Timer.Reset();
            }

            // A leading LF byte is dropped before the packet is appended.
            var incomingForAppend = (msgBytes[0] == lfDec && msgBytes.Length > 0)
                ? Encoding.ASCII.GetString(msgBytes, 1, msgBytes.Length - 1)
                : message;

            // For example, packets "<VT>MSH|...<CR>", "OBX|...<CR>" and "<FS><CR>" concatenate
            // into one string, and the FS check below fires only after the last packet.
            TempFullMessage += incomingForAppend;

            // Trim leading junk before the first VT (if any) so the FS
            // terminator and downstream parser don't see stale bytes.
            var vtPos = TempFullMessage.IndexOf(vt, StringComparison.Ordinal);
            // vtPos 0 means the buffer already starts at VT, and -1 means it holds no VT, so in
            // both cases it is kept as it is.
            if (vtPos > 0) TempFullMessage = TempFullMessage.Substring(vtPos);

            // Drop the leading VT itself.
            if (TempFullMessage.Length > 0 && TempFullMessage[0] == vt[0])
                TempFullMessage = TempFullMessage.Substring(1);

            // FS and the trailing CR stay in the string handed on; after splitting on CR they form
            // a final line whose record type matches no segment constant.
            if (TempFullMessage.Contains(fs))
            {
                // This check comes before the busy guard because InProgress is still true from the
                // order session that is waiting for this reply.
                if (ReceivingOrderAck)
                {
                    ProcessOrderAcknowledgment(TempFullMessage);
                    TempFullMessage = "";
                    return;
                }

                // The running session keeps its state; only the new message is refused, using its
                // own control ID.
                if (InProgress)
                {
                    LogMonitorWarning("Rejecting incoming message - session busy");
                    LogVerbose(VerboseCategory.ErrorRecovery, "Message rejected due to busy session (single active session policy)");
                    RejectMessage(TempFullMessage);
                    TempFullMessage = "";
                    return;
                }

                // The session is claimed before parsing, so any message that completes during
                // analysis is rejected.
                InProgress = true;
                FullMessage = TempFullMessage;
                TempFullMessage = "";

                // A VT still present after the leading one was stripped means a second message
                // began before FS. RequestType is forced to Result so SendAck replies with ACK^R01
                // and MSA AE, and the session then ends.
                if (FullMessage.Contains(vt))
                {
                    LogMonitorWarning("Segment sequence error, message ignored");
                    LogSystem(FullMessage, "ERROR");
                    RequestType = RequestType.Result;
                    SendAck(false);
                    SetToIdleMode();
                }
                else
                {
                    // The control ID is captured first so every reply sent during analysis echoes
                    // it.
                    RequestMessageControlID = GetRequestMessageControlID(FullMessage);
                    LogVerbose(VerboseCategory.DataParsing, $"Analyzing HL7 message ({FullMessage.Length} bytes)");
                    AnalyzeMessage(FullMessage);
                }
            }
        }

        /// <summary>
        /// Handles the device's reply to a DSR^Q03 order. An ACK^Q03 or QCK^Q02 header
        /// (RequestType.Ack) marks the LIS order processed with the tests gathered by GetOrderTests
        /// and ends the session. Any other message is answered by RejectMessage and leaves the
        /// session waiting as it was.
        /// </summary>
        private void ProcessOrderAcknowledgment(string message)
        {
            try
            {
                if (GetMessageType(message) == RequestType.Ack)
                {
                    SetLisOrderProcessed(BarCode, ProcessedTests);

                    LogSystem("Session ended: ORDER completed successfully for sample " + BarCode, LogLevel.INFO);

                    SetToIdleMode();
                }
                else
                {
                    RejectMessage(message);
                }
            }
            catch (LISConnectionException)
            {
                // Both failure paths return to idle, so the evaluator stops waiting for this
                // acknowledgment.
                LogLISError("order not marked");
                SetToIdleMode();
            }
            catch (Exception ex)
            {
                LogSessionFailed(BarCode, ex.Message);
                SetToIdleMode();
            }
        }

        protected override void HandleTimeout()
        {
            // When the session timer expires, the session ends without sending anything to the
            // device.
            SetToIdleMode();
        }

        /// <summary>
        /// For a Result session this builds ACK^R01, with MSA AA and code 0 on success or AE with
        /// code 100 otherwise. Any other RequestType gets QCK^Q02, whose MSA is always AA and whose
        /// QAK-2 is OK or NF. For example, with control ID 42 and isOk true, a result session sends
        /// MSA "MSA|AA|42|Message accepted|||0|". Every reply is framed as VT, the segments, then
        /// FS CR.
        /// </summary>
        protected virtual void SendAck(bool isOk = true)
        {
            LogVerboseDataSending($"Sending ACK ({(isOk ? "OK" : "ERROR")})");

            // Local time in yyyyMMddHHmmss, written to MSH-7.
            var dateTime = DateTime.Now.ToString("yyyyMMddHHmmss");

            if (RequestType == RequestType.Result)
            {
                var outMessage = vt + $"MSH|^~\\&|PelreTo||" + DeviceName + $"||{dateTime}||ACK^R01|{RequestMessageControlID}|P|{VersionID}||||||{CharacterSet}|||" + cr;
                if (isOk)
                    outMessage += $"MSA|AA|{RequestMessageControlID}|Message accepted|||0|" + cr + fs + cr;
                else
                    outMessage += $"MSA|AE|{RequestMessageControlID}|Segment sequence error|||100|" + cr + fs + cr;

                // The extra CRLF goes only to the log copy, not to the bytes sent.
                LogDeviceMessage(outMessage + "\r\n", LogDirection.Out, Participant.Device);
                SendMessage(new EvaluatorMessageEventArgs(outMessage, ""));
            }
            else
            {
                // Order and None sessions both take this query-reply branch.
                var outMessage = vt + $"MSH|^~\\&|PelreTo||" + DeviceName + $"||{dateTime}||QCK^Q02|{RequestMessageControlID}|P|{VersionID}||||||{CharacterSet}|||" + cr;
                outMessage += $"MSA|AA|{RequestMessageControlID}|Message accepted|||0|" + cr;
                outMessage += $"ERR|0|" + cr;
                if (isOk)
                    outMessage += $"QAK|SR|OK|" + cr + fs + cr;
                else
                    outMessage += $"QAK|SR|NF|" + cr + fs + cr;

                LogDeviceMessage(outMessage + "\r\n", LogDirection.Out, Participant.Device);
                SendMessage(new EvaluatorMessageEventArgs(outMessage, ""));
            }
        }

        /// <summary>
        /// Refuses a message with MSA AR and code 206. The control ID and message type are read
        /// from the refused message itself rather than from the session fields, so the running
        /// session is untouched. Result messages get ACK^R01; every other type gets QCK^Q02 with
        /// QAK AR. The sending application here is "host" rather than "PelreTo".
        /// </summary>
        protected virtual void RejectMessage(string incomingMessage)
        {
            LogMonitorWarning("Rejecting incoming message");

            string dateTime, reqContID;
            dateTime = DateTime.Now.ToString("yyyyMMddHHmmss");
            reqContID = GetRequestMessageControlID(incomingMessage);

            if (GetMessageType(incomingMessage) == RequestType.Result)
            {
                var message = vt + $"MSH|^~\\&|host||" + DeviceName + $"||{dateTime}||ACK^R01|{reqContID}|P|{VersionID}||||||{CharacterSet}|||" + cr;
                message += $"MSA|AR|{reqContID}|Application record locked|||206|" + cr + fs + cr;
                LogSystem(message + "\r\n", "ERROR");
                SendMessage(new EvaluatorMessageEventArgs(message, ""));
            }
            else
            {
                var message = vt + $"MSH|^~\\&|host||" + DeviceName + $"||{dateTime}||QCK^Q02|{reqContID}|P|{VersionID}||||||{CharacterSet}|||" + cr;
                message += $"MSA|AR|{reqContID}|Application record locked|||206|" + cr;
                message += $"ERR|0|" + cr;
                message += $"QAK|SR|AR|" + cr + fs + cr;
                LogSystem(message + "\r\n", "ERROR");
                SendMessage(new EvaluatorMessageEventArgs(message, ""));
            }
        }

        /// <summary>
        /// Returns the text before the first pipe, dropping one leading LF so segments separated by
        /// CR LF still match. For example, "\nOBX|1|NM|..." gives "OBX", and a line with no pipe is
        /// returned whole.
        /// </summary>
        protected virtual string GetRecordType(string record)
        {
            var segment = record.Split(pipe);
            var recordType = segment[0];

            var bytes = Encoding.ASCII.GetBytes(segment[0]);
            if (bytes[0] == lfDec)
                recordType = Encoding.ASCII.GetString(bytes, 1, bytes.Length - 1);

            return recordType;
        }

        protected virtual void AnalyzeMessage(string Message)
        {
            var msg = Message;
            var messageType = GetMessageType(msg);

            LogVerbose(VerboseCategory.DataParsing, $"Message type detected: {messageType}");

            if (messageType == RequestType.Result)
            {
                LogVerboseState(RequestType.ToString(), RequestType.Result.ToString(), "ORU message detected");
                RequestType = RequestType.Result;

                // A Calibration or QC message is acknowledged with AA and dropped without opening
                // a session or saving anything.
                if (GetResultType(msg) != ResultType.Sample)
                {
                    GetMonitorTemplates().LogQcIgnored("QC/Calibration");
                    SendAck();
                    SetToIdleMode();
                    return;
                }

                // Returns "-" when OBR-4 cannot be parsed and "" when there is no OBR; both values
                // are still used as the session's sample number.
                BarCode = GetOrderSampleNumber(msg);

                StartSession(BarCode, SessionType.Result);
                LogDeviceMessage($"RESULT process started for sample {BarCode} (SessionId: {SessionId})", LogDirection.In, Participant.Device);

                LogSessionStart();
                LogResultsReceived(BarCode);

                // Hook that lets subclasses read extra fields before results are extracted; it
                // does nothing here.
                GetMessageExtraNeededData(msg);

                try
                {
                    var results = GetResults(msg);

                    // A failed LIS save is only logged. SendAck(true) below still runs, so the
                    // device gets AA either way.
                    if (results.Count > 0)
                    {
                        try
                        {
                            LogLISSaving(results.Count);
                            SaveLisResults(results);

                            LogSystem("Session ended: RESULT completed successfully for sample " + BarCode, LogLevel.INFO);
                        }
                        catch (LISConnectionException)
                        {
                            LogLISError("results not saved");
                        }
                        catch (Exception ex)
                        {
                            LogSessionFailed(BarCode, ex.Message);
                        }
                    }

                    SendAck(true);
                    SetToIdleMode();
                }
                catch (Exception ex)
                {
                    LogSessionFailed(BarCode ?? "", ex.Message);
                    SetToIdleMode();
                }
            }
            else if (messageType == RequestType.Order)
            {
                LogVerboseState(RequestType.ToString(), RequestType.Order.ToString(), "QRY message detected");
                RequestType = RequestType.Order;

                // QRD-8 supplies the barcode; "-" means parsing failed and "" means no QRD segment
                // was found.
                BarCode = GetQuerySampleNumber(msg);

                StartSession(BarCode, SessionType.Order);
                LogDeviceMessage($"ORDER process started for sample {BarCode} (SessionId: {SessionId})", LogDirection.In, Participant.Device);

                LogSessionStart();
                LogOrderRequest(BarCode);

                try
                {
                    LogVerbose(VerboseCategory.OrderRequest, "Requesting order from LIS for sample " + BarCode);
                    LogRequestingOrderFromLIS();
                    var order = GetLisOrder(BarCode, false);
                    LogVerbose(VerboseCategory.OrderParsing, $"Order received: {order.Tests.Count} tests found");
                    LogOrderDetails(order);
                    // GetOrderTests also appends the handled LIS tests to ProcessedTests, which
                    // SetLisOrderProcessed uses later.
                    var orderTests = GetOrderTests(order);
                    LogVerbose(VerboseCategory.OrderParsing, $"Mapped to {orderTests.Count} device tests");

                    // An empty LIS order, or one with no test this device runs, is answered with
                    // QAK NF. Even then, the session still waits for an acknowledgment when
                    // HasResponse is true.
                    if (Helper.IsListEmpty(order.Tests) || Helper.IsListEmpty(orderTests))
                    {
                        SendAck(false);
                        LogMonitorWarning("No order available");
                        ReceivingOrderAck = HasResponse;
                        if (!ReceivingOrderAck)
                            SetToIdleMode();
                    }
                    else
                    {
                        LogPreparingOrderMessage();
                        LogTestsToSend(orderTests);
                        // The QCK^Q02 acceptance goes out before the DSR^Q03, so the device
                        // receives two framed messages in that order.
                        SendAck(true);

                        LogMonitorInfo("Sending order to device");
                        SendOrder(msg, order, orderTests);
                        LogDeviceAcknowledged();
                        LogOrderTransmissionComplete();

                        FullMessage = "";

                        // With HasResponse the session stays InProgress, and the next completed
                        // message goes to ProcessOrderAcknowledgment. Without it, the order is
                        // marked here and the session ends at once.
                        ReceivingOrderAck = HasResponse;
                        if (!ReceivingOrderAck)
                        {
                            LogMarkingOrderProcessed(ProcessedTests);
                            SetLisOrderProcessed(BarCode, ProcessedTests);
                            LogSystem("Session ended: ORDER completed successfully for sample " + BarCode, LogLevel.INFO);
                            SetToIdleMode();
                        }
                    }
                }
                catch (LISConnectionException ex)
                {
                    // LIS connection failures answer NF and follow the same waiting rule as an
                    // empty order.
                    LogDeviceMessage(ex.ToMonitorMessage(), LogDirection.Out, Participant.LIS);
                    LogSystem($"GetOrderBySampleNumber Error: {ex.ToMonitorMessage()} (Device: {Analyzer.Name}, Sample: {BarCode})", "ERROR");
                    SendAck(false);
                    LogLISError("order retrieval");
                    LogMonitorWarning("No order available");
                    ReceivingOrderAck = HasResponse;
                    if (!ReceivingOrderAck)
                        SetToIdleMode();
                }
                catch (Exception ex)
                {
                    // Any other exception is handled the same way, with the raw exception message
                    // logged.
                    LogDeviceMessage("ERROR: Failed to GetOrderBySampleNumber - " + ex.Message, LogDirection.Out, Participant.LIS);
                    LogSystem($"GetOrderBySampleNumber Error: {ex.Message} (Device: {Analyzer.Name}, Sample: {BarCode})", "ERROR");
                    SendAck(false);
                    LogSessionFailed(BarCode, ex.Message);
                    LogMonitorWarning("No order available");
                    ReceivingOrderAck = HasResponse;
                    if (!ReceivingOrderAck)
                        SetToIdleMode();
                }
            }
            else
            {
                // An acknowledgment arriving outside the order-ack wait simply ends the session;
                // an unknown type is logged along with the raw message.
                if (messageType == RequestType.Ack)
                {
                    LogMonitorInfo("Query acknowledgment received");
                    SetToIdleMode();
                }
                else
                {
                    LogMonitorWarning($"Unknown message type: {messageType}");
                    LogSystem(FullMessage + "\r\n", "ERROR");
                    SetToIdleMode();
                }
            }
        }

        protected virtual void GetMessageExtraNeededData(string msg)
        {
        }

        /// <summary>
        /// Builds DSR^Q03 as MSH, MSA AA, ERR, QAK OK, QRD, QRF, the DSP block and DSC, framed by
        /// VT and FS CR. MessageControlID is incremented before QRD is built, so QRD-4 carries the
        /// new count while MSH-10 and MSA-2 echo the query's control ID.
        /// </summary>
        protected virtual void SendOrder(string message, LisOrder order, List<TestData> orderTests)
        {
            LogVerbose(VerboseCategory.DataSending, $"Building HL7 DSR^Q03 order message for {orderTests.Count} tests");

            MessageControlID++;
            var datetime = DateTime.Now.ToString("yyyyMMddHHmmss");

            LogVerbose(VerboseCategory.DataSending, "Building MSH segment - message header");
            var outMessage = vt + $"MSH|^~\\&|PelreTo||" + DeviceName + $"||{datetime}||DSR^Q03|{RequestMessageControlID}|P|{VersionID}||||||{CharacterSet}|||" + cr;

            LogVerbose(VerboseCategory.DataSending, "Building MSA segment - message acknowledgment");
            outMessage += $"MSA|AA|{RequestMessageControlID}|Message accepted|||0|" + cr;

            LogVerbose(VerboseCategory.DataSending, "Building ERR segment - error information");
            outMessage += $"ERR|0|" + cr;

            LogVerbose(VerboseCategory.DataSending, "Building QAK segment - query acknowledgment");
            outMessage += $"QAK|SR|OK|" + cr;

            LogVerbose(VerboseCategory.DataSending, "Building QRD segment - query definition");
            outMessage += GetQRDRecord(datetime);

            LogVerbose(VerboseCategory.DataSending, "Building QRF segment - query filter");
            outMessage += GetQRFRecord();

            LogVerbose(VerboseCategory.DataSending, $"Building DSP segments - {orderTests.Count} test orders");
            outMessage += GetDSPRecord(order, orderTests);

            LogVerbose(VerboseCategory.DataSending, "Building DSC segment - continuation pointer");
            outMessage += $"DSC||" + cr + fs + cr;

            LogVerbose(VerboseCategory.DataSending, $"Complete HL7 order message built ({outMessage.Length} bytes)");

            LogDeviceMessage(outMessage + "\r\n", LogDirection.Out, Participant.Device);
            SendMessage(new EvaluatorMessageEventArgs(outMessage, ""));

            LogVerbose(VerboseCategory.DataSending, "Order message sent to device");
        }

        /// <summary>
        /// Delegates mapping to ResolveOrderTests with this analyzer's device and test-list IDs.
        /// ProcessedTests is replaced with a new list by SetToIdleMode, so it collects entries only
        /// within one session.
        /// </summary>
        protected virtual List<TestData> GetOrderTests(LisOrder order)
        {
            LogVerbose(VerboseCategory.OrderParsing, $"Mapping {order.Tests.Count} LIS tests to device tests via shared resolution");

            var options = GetResolutionOptions(order);
            var mappingResult = ResolveOrderTests(order, Analyzer.SupportedDeviceID, Analyzer.TestListID, options);
            ProcessedTests.AddRange(mappingResult.ProcessedLisTests);

            LogVerbose(VerboseCategory.OrderParsing, $"Test mapping complete: {mappingResult.TestsToSend.Count} tests will be sent to device");

            return mappingResult.TestsToSend;
        }

        /// <summary>
        /// Iterates the message line by line and returns the message type of the
        /// first MSH segment with a known type. Falls back to `None` when none is found.
        /// </summary>
        protected virtual RequestType GetMessageType(string Message)
        {
            RequestType messageType = RequestType.None;
            var lines = Message.Split(new string[] { EndOfLine }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var line in lines)
            {
                // Only MSH lines are examined; a header whose MSH-9 matches no indicator is
                // skipped and the next MSH line is tried.
                if (GetRecordType(line) != HeaderRecordType) continue;
                var headerMessageType = GetHeaderMessageType(line);
                if (headerMessageType == ResultMessageTypeIndicator) { messageType = RequestType.Result; break; }
                if (headerMessageType == QueryMessageTypeIndicator) { messageType = RequestType.Order; break; }
                if (headerMessageType == QueryMessageAckTypeIndicator
                    || headerMessageType == QueryMessageQueryAckTypeIndicator)
                { messageType = RequestType.Ack; break; }
            }
            return messageType;
        }

        /// <summary>
        /// Reads split index 15 of an MSH line (MSH-16): "0", empty or missing gives Sample, "1"
        /// gives Calibration and "2" gives QC. Any other value lets the loop try later MSH lines,
        /// and Sample is returned if none decides. For example, a header ending "...|||2|" yields
        /// QC.
        /// </summary>
        protected virtual ResultType GetResultType(string Message)
        {
            ResultType resultType = ResultType.Sample;
            var lines = Message.Split(new string[] { EndOfLine }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var line in lines)
            {
                if (GetRecordType(line) != HeaderRecordType) continue;
                var parts = line.Split(pipe);
                var headerValue = parts.Length > 15 ? parts[15] : "0";
                if (headerValue == "0" || string.IsNullOrEmpty(headerValue)) { resultType = ResultType.Sample; break; }
                if (headerValue == "1") { resultType = ResultType.Calibration; break; }
                if (headerValue == "2") { resultType = ResultType.QC; break; }
            }
            return resultType;
        }

        protected virtual string GetHeaderMessageType(string HeaderSegment)
        {
            // Index 8 is MSH-9. A header with fewer than nine pipes makes the indexer throw
            // IndexOutOfRangeException, and nothing here catches it.
            return HeaderSegment.Split(pipe)[8];
        }

        /// <summary>
        /// Iterates the message line by line and returns the control ID of the first
        /// MSH segment found. Returns "" when no MSH line is found.
        /// </summary>
        protected virtual string GetRequestMessageControlID(string Message)
        {
            var contId = "";
            var lines = Message.Split(new string[] { EndOfLine }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var line in lines)
            {
                if (GetRecordType(line) != HeaderRecordType) continue;
                return GetRequestMessageControlIDFromHeader(line);
            }
            return contId;
        }

        protected virtual string GetRequestMessageControlIDFromHeader(string HeaderSegment)
        {
            // Index 9 is MSH-10, the message control ID.
            return HeaderSegment.Split(pipe)[9];
        }

        /// <summary>
        /// Iterates the message line by line and returns the sample number of the
        /// first OBR segment found. Returns "-" when parsing fails and "" when no
        /// OBR segment is found.
        /// </summary>
        protected virtual string GetOrderSampleNumber(string Message)
        {
            try
            {
                var lines = Message.Split(new string[] { EndOfLine }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var line in lines)
                {
                    if (GetRecordType(line) != ObservationRequestRecordType) continue;
                    // Takes the fifth caret component of OBR-4 and trims it. For example,
                    // "OBR|1|||a^b^c^d^ S42 " gives "S42". If OBR-4 has fewer components, the
                    // indexer throws and the method returns "-".
                    return line.Split(pipe)[4].Split(caret)[4].Trim();
                }
            }
            catch (Exception)
            {
                return "-";
            }

            return "";
        }

        /// <summary>
        /// Iterates the message line by line and returns the sample barcode of the
        /// first QRD segment found. Returns "-" when parsing fails and "" when no
        /// QRD segment is found.
        /// </summary>
        protected virtual string GetQuerySampleNumber(string Message)
        {
            try
            {
                var lines = Message.Split(new string[] { EndOfLine }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var line in lines)
                {
                    if (GetRecordType(line) != QueryDefinitionSegmentRecordType) continue;
                    // Index 8 is QRD-8. For example, "QRD|t|R|D|1|||RD|S42|OTH" gives "S42", the
                    // same position GetQRDRecord writes the barcode to.
                    return line.Split(pipe)[8].Trim();
                }
            }
            catch (Exception)
            {
                return "-";
            }

            return "";
        }

        /// <summary>
        /// Extracts the first segment of the given type from an incoming message,
        /// terminates it with CR so it can be echoed back as a response segment.
        /// Returns the supplied fallback when the segment is not present.
        /// </summary>
        protected string GetInitialSegment(string message, string recordType, string fallbackSegment)
        {
            var lines = message.Split(new string[] { EndOfLine }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var line in lines)
            {
                if (GetRecordType(line) != recordType) continue;
                LogVerbose(VerboseCategory.OrderParsing, $"Echoing incoming {recordType} segment in response");
                // Trailing CR and LF are trimmed and exactly one CR is added, so an echoed segment
                // ends like the ones built here.
                return line.TrimEnd('\r', '\n') + cr;
            }
            LogVerbose(VerboseCategory.ValidationCheck, $"{recordType} segment not found in request - using fallback response segment");
            return fallbackSegment;
        }

        protected virtual string GetQRDRecord(string messageDateTime)
        {
            // Mirrors the incoming QRD layout, with QRD-4 set to MessageControlID and QRD-8 set to
            // BarCode. For example, counter 3 and barcode S42 give
            // "QRD|<time>|R|D|3|||RD|S42|OTH|||T|" followed by CR.
            var qrdSegment = $"QRD|{messageDateTime}|R|D|{MessageControlID}"
                            + $"|||RD|{BarCode}|OTH|||T|{cr}";
            return qrdSegment;
        }

        protected virtual string GetQRFRecord()
        {
            // Fixed query-filter segment; it carries no order-specific values.
            var qrf = $"QRF||||||RCT|COR|ALL||{cr}";
            return qrf;
        }

        /// <summary>
        /// Emits DSP 1 to 28 with patient and sample fields, then one DSP per test numbered from
        /// 29. Priority starts as "Y" only when order.Priority is "S", and any test with Priority
        /// "Stat" forces "Y". The order's sample type is lower-cased, and if it is empty it is
        /// taken from the first test with a non-empty type. Fields 1, 3, 4, 5, 21 to 24 and 26 are
        /// filled; all other DSP lines stay empty.
        /// </summary>
        protected virtual string GetDSPRecord(LisOrder order, List<TestData> orderTests)
        {
            var defaultPriority = string.IsNullOrEmpty(order.Priority) ? "N" : order.Priority == "S" ? "Y" : "N";
            var sampleType = order.SampleType.ToLower();
            var patient = order.Patient;

            var patientData = "";
            var orderData = "";

            // Test lines are built first because they can change defaultPriority and sampleType,
            // which DSP 24 and 26 use. Three tests yield DSP|29, DSP|30 and DSP|31.
            for (var i = 29; i < 29 + orderTests.Count; i++)
            {
                var test = orderTests[i - 29];
                // For a test code GLU this yields "DSP|29||GLU^^^|||" followed by CR.
                orderData += $"DSP|{i}" + $"||{test.Code}^^^|||" + cr;
                if (string.IsNullOrEmpty(sampleType))
                    sampleType = test.SampleType.ToLower();
                if (test.Priority == "Stat")
                    defaultPriority = "Y";
            }

            for (var i = 1; i < 29; i++)
            {
                if (i == 1) patientData += $"DSP|1||{patient.ID}|||" + cr;
                else if (i == 3)
                {
                    // The name is cut to at most 40 characters.
                    var name = patient.Name.Length <= 40
                        ? patient.Name
                        : patient.Name.Substring(0, 40);
                    patientData += $"DSP|3||{name}|||" + cr;
                }
                else if (i == 4)
                {
                    // Six zeros are appended as a time part; for example, a yyyyMMdd value gains
                    // "000000" to become a 14-digit timestamp.
                    var dob = $"{patient.DateOfBirth}000000";
                    patientData += $"DSP|4||{dob}|||" + cr;
                }
                else if (i == 5)
                {
                    // A sex of 'U' is sent as "O"; every other character is sent unchanged.
                    var sex = patient.Sex == 'U' ? "O" : patient.Sex.ToString();
                    patientData += $"DSP|5||{sex}|||" + cr;
                }
                else if (i == 21) patientData += $"DSP|21||{BarCode}|||" + cr;
                else if (i == 22) patientData += $"DSP|22||{BarCode}|||" + cr;
                else if (i == 23)
                {
                    // DSP 23 carries the current local time, not a time read from the order.
                    var colDate = DateTime.Now.ToString("yyyyMMddHHmmss");
                    patientData += $"DSP|23||{colDate}|||" + cr;
                }
                else if (i == 24) patientData += $"DSP|24||{defaultPriority}|||" + cr;
                else if (i == 26) patientData += $"DSP|26||{sampleType}|||" + cr;
                else patientData += $"DSP|{i}" + $"|||||" + cr;
            }
            patientData += orderData;
            return patientData;
        }

        /// <summary>
        /// Walks every segment and converts only OBX lines. A result is collected when it has a
        /// non-null value and CanSave is set, tagged with BarCode and the LIS test and sub-test
        /// codes. A failure on one OBX is logged and the loop continues with the next segment.
        /// Resetting the timer per segment keeps a long message from timing out during parsing.
        /// </summary>
        protected virtual List<LisResult> GetResults(string Message)
        {
            var list = new List<LisResult>();

            var lines = Message.Split(new string[] { EndOfLine }, StringSplitOptions.RemoveEmptyEntries);
            LogVerbose(VerboseCategory.ResultProcessing, $"Extracting results from HL7 message: {lines.Length} segments to process");

            foreach (var line in lines)
            {
                Timer.Reset();
                var segmentType = GetRecordType(line);
                LogVerbose(VerboseCategory.DataParsing, "Processing segment type: " + segmentType);

                if (segmentType == ObservationResultRecordType)
                {
                    LogVerbose(VerboseCategory.ResultProcessing, "OBX segment detected - extracting observation result");

                    try
                    {
                        var res = GetResult(line);
                        LogVerbose(VerboseCategory.ResultProcessing, $"Result extracted: DeviceCode={res.DeviceTestCode}, Value={res.ResultValue}, CanSave={res.CanSave}");

                        if (res.ResultValue != null && res.CanSave)
                        {
                            var lisResult = new LisResult()
                            {
                                SampleNumber = BarCode,
                                TestCode = res.LisTestCode,
                                SubTestCode = res.LisSubTestCode,
                                Result = res.ResultValue,
                            };
                            list.Add(lisResult);
                            LogVerbose(VerboseCategory.ResultProcessing, $"Result added to collection (Total: {list.Count} results)");
                            LogTestResult(
                                res.DeviceTestCode ?? "",
                                res.TestName, res.ResultValue, "",
                                res.DeviceSubTestCode);
                        }
                        else
                        {
                            // The logged reason is chosen in this order: an empty value first,
                            // then the mapper's SkipReason, else "not mapped".
                            var skipText = string.IsNullOrEmpty(res.ResultValue) ? "empty value"
                                          : !string.IsNullOrEmpty(res.SkipReason) ? res.SkipReason
                                          : "not mapped";
                            LogVerbose(VerboseCategory.ResultProcessing,
                                $"Result ignored: {skipText}");
                            LogTestIgnored(
                                res.DeviceTestCode ?? "", res.TestName,
                                skipText,
                                res.DeviceSubTestCode,
                                res.ResultValue ?? "");
                        }
                    }
                    catch (Exception ex)
                    {
                        LogVerbose(VerboseCategory.ErrorRecovery, $"OBX result extraction failed: {ex.Message}");
                        LogMonitorError("Result processing failed");
                    }
                }
                else if (segmentType == HeaderRecordType)
                {
                    LogVerbose(VerboseCategory.DataParsing, "MSH segment - message header");
                }
                else if (segmentType == PatientIdentificationRecordType)
                {
                    LogVerbose(VerboseCategory.DataParsing, "PID segment - patient identification");
                }
                else if (segmentType == ObservationRequestRecordType)
                {
                    LogVerbose(VerboseCategory.DataParsing, "OBR segment - observation request");
                }
                else
                {
                    LogVerbose(VerboseCategory.DataParsing, $"Segment type '{segmentType}' - skipping");
                }
            }

            LogVerbose(VerboseCategory.ResultProcessing, $"Result extraction complete: {list.Count} results collected");
            return list;
        }

        /// <summary>
        /// Handles only numeric observations (OBX-2 "NM"), passing OBX-3 whole (components
        /// included) and OBX-5 to ProcessDeviceResult with BarCode. For example,
        /// "OBX|1|NM|GLU^Glucose|1|5.4|..." maps code "GLU^Glucose" with value "5.4". Other value
        /// types return a new, empty Result.
        /// </summary>
        protected virtual Result GetResult(string segment)
        {
            var parts = segment.Split(pipe);
            if (parts[2] == "NM")
            {
                var deviceTestCode = parts[3];
                var res = parts[5];
                return ProcessDeviceResult(deviceTestCode, res, BarCode, "");
            }
            return new Result();
        }

        /// <summary>
        /// Ends the current session and returns every session field to its idle value, including
        /// the InProgress and ReceivingOrderAck guards. It also stops the timer and replaces
        /// ProcessedTests with a new list. TempFullMessage is left alone, so a message already
        /// being accumulated survives.
        /// </summary>
        protected virtual void SetToIdleMode()
        {
            if (!string.IsNullOrEmpty(BarCode))
            {
                _lastKnownBarCode = BarCode;
            }
            CurrentUsedTest = null;
            ClearSessionLisOrderCache();
            BarCode = "";
            FullMessage = "";
            RequestType = RequestType.None;
            ReceivingOrderAck = false;
            Timer.Stop();
            RequestMessageControlID = "";
            ProcessedTests = new List<string>();
            InProgress = false;
            ResetSession();
        }

        /// <summary>
        /// Prefers the live BarCode, then the base class's CurrentBarCode, then the last non-empty
        /// barcode saved by SetToIdleMode, so logging after a session ends still names a sample.
        /// </summary>
        protected override string GetCurrentSampleNumber()
        {
            if (!string.IsNullOrEmpty(BarCode)) return BarCode;
            if (!string.IsNullOrEmpty(CurrentBarCode)) return CurrentBarCode;
            return _lastKnownBarCode;
        }
    }
}
