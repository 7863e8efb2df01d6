/*
 * Drives a serial conversation with a Vidas analyzer in both directions, as a small state machine
 * held in ProcessType and ProcessPhase. Incoming data enters through Eval, which routes it to
 * GettingMessage while receiving: an ENQ in Idle opens a transfer, each data frame is acknowledged
 * and appended to FullMessage, and EOT hands the gathered text to AnalyzeMessage. AnalyzeMessage
 * either saves a single result to the LIS, or fetches the LIS order for the barcode. For an order,
 * PrepareOrderMessage builds RS-prefixed frames and the state switches to SendingOrder, where each
 * ACK from the device releases the next frame and its checksum. Every ending path, including the
 * 15-second timeout, goes through SetToIdleMode to clear the shared session state.
 */
using PelreTo.DatabaseLayer.Models;
using PelreTo.Enums.Logging;
using PelreTo.Enums.Protocol;
using PelreTo.LisLayer.Exceptions;
using PelreTo.LisLayer.Models;
using PelreTo.LisLayer.Models.LIS;
using PelreTo.Models;
using PelreTo.Models.AppEventArgs;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace PelreTo.Evaluators.Vidas
{
    public class Vidas : Evaluator
    {
        #region Constants
        /// <summary>
        /// Field separator inside a record. Each item starts with a two-letter key such as ci, rt,
        /// ql or qn, followed by its value.
        /// </summary>
        protected const char pipe = '|';
        #endregion
        #region Properties
        /// <summary>
        /// Idle, Establishment (ENQ sent, waiting for the device's first ACK) or Transfer. It is
        /// read together with ProcessType to decide how the next incoming message is handled.
        /// </summary>
        protected ProcessPhase ProcessPhase { get; set; }
        protected RequestType RequestType { get; set; }
        /// <summary>
        /// SendingOrder routes incoming messages to SendingOrder. Any other value, including None
        /// after a reset, routes them to GettingMessage.
        /// </summary>
        protected ProcessType ProcessType { get; set; }
        protected DateTime Now { get; set; }
        /// <summary>
        /// Sample identifier taken from the ci item of the current record. It is used in order
        /// frames, LIS lookups and result saving, and is cleared to empty on reset.
        /// </summary>
        protected string BarCode { get; set; } = "";
        /// <summary>
        /// Record text gathered across the data frames of one receive session: each frame minus its
        /// first character, followed by CR.
        /// </summary>
        protected string FullMessage { get; set; } = "";
        /// <summary>
        /// Last frame dequeued and sent, kept so that a NACK in Transfer can resend exactly the
        /// same frame and checksum.
        /// </summary>
        protected string CurrentFrame { get; set; } = "";
        /// <summary>
        /// Frames still to send for the current order, each already prefixed with RS. One frame is
        /// dequeued per ACK received.
        /// </summary>
        public Queue<string> OrderMessage { get; set; } = new Queue<string>();
        #endregion

        protected readonly string eot = char.ConvertFromUtf32(4);  //<EOT>
        protected readonly string enq = char.ConvertFromUtf32(5);  //<ENQ>
        protected readonly string stx = char.ConvertFromUtf32(2);  //<STX>
        protected readonly string etx = char.ConvertFromUtf32(3);  //<ETX>
        protected readonly string ack = char.ConvertFromUtf32(6);  //<ACK>
        protected readonly string nack = char.ConvertFromUtf32(21);  //<NACK>
        protected readonly string rs = char.ConvertFromUtf32(30);  //<RS>
        protected readonly string gs = char.ConvertFromUtf32(29);  //<GS>
        protected readonly string cr = char.ConvertFromUtf32(13);  //<CR>

        protected readonly int stxDec = 2;
        protected readonly int etxDec = 3;
        protected readonly int rsDec = 30;
        protected readonly int gsDec = 29;

        /// <summary>
        /// Records inside FullMessage are CR-terminated, so splitting on CR with empty entries
        /// removed yields one segment per record.
        /// </summary>
        private static readonly string[] separator = new string[] { "\r" };

        #region Constructors
        public Vidas(Analyzer analyzer) : base(analyzer, false)
        {
            LogVerbose(VerboseCategory.SessionLifecycle,
                "bioMï¿½rieux Vidas evaluator initialized (3-phase state machine: Idle?Establishment?Transfer with ENQ/EOT/ACK protocol and bidirectional orders)");
        }
        #endregion
        /// <summary>
        /// Timer period used by the base class. HandleTimeout runs when the timer expires without a
        /// reset.
        /// </summary>
        protected override int GetTimeoutSeconds() => 15;

        /// <summary>
        /// Routing here depends on ProcessType only; ProcessPhase is examined inside each handler.
        /// </summary>
        protected override void Eval(string message)
        {
            LogVerbose(VerboseCategory.DataReceived,
                $"bioMï¿½rieux Vidas - Received message (length: {message.Length}, ProcessType={ProcessType}, Phase={ProcessPhase})");

            if (ProcessType == ProcessType.SendingOrder)
            {
                LogVerbose(VerboseCategory.OrderRequest,
                    "bioMï¿½rieux Vidas - Processing in SendingOrder mode");
                SendingOrder(message);
                return;
            }

            LogVerbose(VerboseCategory.DataParsing,
                "bioMï¿½rieux Vidas - Processing in GettingMessage mode");
            GettingMessage(message);
        }
        protected virtual void AnalyzeMessage(string Message)
        {
            LogVerbose(VerboseCategory.DataParsing,
                "bioMï¿½rieux Vidas - Analyzing message to determine request type");

            // Only the first record decides the request type. For an order the barcode comes from
            // the first segment, while for a result it is searched across the whole message.
            string[] segments = Message.Split(separator, StringSplitOptions.RemoveEmptyEntries);
            if (GetMessageType(segments[0]) == RequestType.Order)
            {
                LogVerbose(VerboseCategory.OrderRequest,
                    "bioMï¿½rieux Vidas - Order request detected");

                BarCode = GetSampleNumber(segments[0]);
                LogVerboseParsing("Segment0", "SampleNumber", BarCode);

                // Session lifecycle - START
                StartSession(barcode: BarCode, sessionType: SessionType.Order);

                LogDeviceMessage($"ORDER process started for sample {BarCode} (SessionId: {SessionId})", LogDirection.In, Participant.Device);
                LogSystem($"Session started: ORDER processing for sample {BarCode}", Enums.Logging.LogLevel.INFO);
                LogDeviceMessage(FullMessage, LogDirection.In, Participant.Device);

                try
                {
                    LogRequestingOrderFromLIS();
                    LisOrder lisOrder = GetLisOrder(BarCode, false);
                    LogOrderDetails(lisOrder);

                    LogPreparingOrderMessage();
                    // Frames are prepared before any state change, so an exception here leaves
                    // ProcessType as it was. The catch blocks then take the empty order path
                    // instead.
                    OrderMessage = PrepareOrderMessage(lisOrder);

                    ProcessType = ProcessType.SendingOrder;
                    ProcessPhase = ProcessPhase.Establishment;

                    LogMonitorInfo("Sending order to device");
                    // The device must answer this ENQ with ACK. SendingOrder then sees
                    // Establishment and moves on to Transfer.
                    SendEnq();
                }
                catch (LISConnectionException lisEx)
                {
                    LogDeviceMessage("ERROR: LIS connection failed during order retrieval", LogDirection.Out, Participant.LIS);
                    LogSystem($"GetOrderBySampleNumber Error: {lisEx.ToMonitorMessage()} (Device: {Analyzer.Name}, Sample: {BarCode})", "ERROR");
                    LogLISError("order retrieval", lisEx);
                    // Both failure paths still answer the device query, using a placeholder order
                    // built from the barcode.
                    SendEmptyOrder();
                }
                catch (Exception ex)
                {
                    LogDeviceMessage("ERROR: Failed to GetOrderBySampleNumber - " + ex.Message, LogDirection.Out, Participant.LIS);
                    LogSystem($"GetOrderBySampleNumber Error: {ex.Message} (Device: {Analyzer.Name}, Sample: {BarCode})", "ERROR");
                    LogMonitorError("Processing error: " + ex.Message);
                    SendEmptyOrder();
                }
            }
            else
            {
                LogVerbose(VerboseCategory.ResultProcessing,
                    "bioMï¿½rieux Vidas - Result message detected");

                // Searches every pipe item of the full message, so the first ci item found
                // anywhere in the text wins.
                BarCode = GetSampleNumber(Message);
                LogVerboseParsing("Message", "SampleNumber", BarCode);

                // Session lifecycle - START
                StartSession(barcode: BarCode, sessionType: SessionType.Result);

                LogDeviceMessage($"RESULT process started for sample {BarCode} (SessionId: {SessionId})", LogDirection.In, Participant.Device);
                LogSystem($"Session started: RESULT processing for sample {BarCode}", Enums.Logging.LogLevel.INFO);
                LogDeviceMessage(Message + "\r\n", LogDirection.In, Participant.Device);

                LogVerbose(VerboseCategory.ResultProcessing,
                    "bioMï¿½rieux Vidas - Processing test results");
                // SaveResults catches LIS save errors itself, so a failed save does not stop the
                // return to idle below.
                SaveResults(Message);

                LogVerbose(VerboseCategory.ProtocolState,
                    "bioMï¿½rieux Vidas - Transitioning to Idle phase");
                LogSessionComplete();
                SetToIdleMode();
            }
        }
        /// <summary>
        /// Builds one frame per resolved test. Example: patient ID 123, name SMITH JOHN, birth date
        /// 1980-05-02, sex M, barcode S1 and test code TSH give mtmpr|pi123|pnSMITH
        /// JOHN|pb1980/05/02|psM|so|si|ciS1|rtTSH|qd, queued with a leading RS. An order with no
        /// resolved tests returns an empty queue.
        /// </summary>
        protected virtual Queue<string> PrepareOrderMessage(LisOrder lisOrder)
        {
            OrderTestResolutionResult resolved = ResolveOrderTests(lisOrder, Analyzer.SupportedDeviceID, Analyzer.TestListID);
            Queue<string> messageQueue = new Queue<string>();
            string fullMessage = "";

            var patient = lisOrder.Patient;
            string pi = patient.ID;
            // Names longer than 30 characters are cut to their first 30; shorter names pass
            // unchanged.
            string pn = patient.Name.Length <= 30 ? patient.Name : patient.Name.Substring(0, 30);
            // DateTime.Parse uses the current culture and throws on text it cannot read. Both
            // callers catch that: AnalyzeMessage falls back to the empty order, and SendEmptyOrder
            // goes idle.
            string pb = DateTime.Parse(patient.DateOfBirth).ToString("yyyy/MM/dd");
            // Unknown sex 'U' is sent as '-'; any other character is sent as given.
            char ps = patient.Sex == 'U' ? '-' : patient.Sex;

            foreach (TestData test in resolved.TestsToSend)
            {
                string message = "mtmpr|pi" + pi + "|pn" + pn + "|pb" + pb + "|ps" + ps + "|so|si|ci" + BarCode + "|rt" + test.Code + "|qd";
                // fullMessage holds the frames without RS, separated by CR, and is used only for
                // the outgoing log.
                fullMessage += message + cr;
                // The RS is part of the frame bytes, so SendingOrder also counts it in the
                // checksum.
                message = rs + message; //frame start <RS> insert
                messageQueue.Enqueue(message);
            }

            // Remembered so that SetLisOrderProcessed can mark exactly these tests once the whole
            // order has been sent.
            ProcessedTests.AddRange(resolved.ProcessedLisTests);
            LogTestsToSend(resolved.TestsToSend);
            LogDeviceMessage(fullMessage, LogDirection.Out, Participant.Device);

            return messageQueue;
        }
        /// <summary>
        /// Each device reply moves the transmission one step. Trace for two frames: ENQ is sent;
        /// the first ACK gives STX, frame 1 and GS plus checksum; the next ACK gives frame 2 and
        /// its checksum; the last ACK finds the queue empty and sends ETX, then EOT. Messages other
        /// than ACK or NACK only reset the timer.
        /// </summary>
        protected virtual void SendingOrder(string message)
        {
            LogVerbose(VerboseCategory.DataReceived,
                $"bioMï¿½rieux Vidas - SendingOrder received message (length: {message.Length}, Phase={ProcessPhase})");

            // Any reply from the device counts as activity and restarts the timeout.
            Timer.Reset();

            if (message == ack)
            {
                LogVerbose(VerboseCategory.ProtocolState,
                    $"bioMï¿½rieux Vidas - ACK received (Phase={ProcessPhase})");

                LogDeviceMessage("<ACK>", LogDirection.In, Participant.Device);

                // The first ACK answers the ENQ. STX is sent only here, and the first frame
                // follows in the same call.
                if (ProcessPhase == ProcessPhase.Establishment)
                {
                    LogVerbose(VerboseCategory.ProtocolState,
                        "bioMï¿½rieux Vidas - Transitioning: Establishment ? Transfer");
                    ProcessPhase = ProcessPhase.Transfer;

                    LogVerbose(VerboseCategory.DataSending,
                        "bioMï¿½rieux Vidas - Sending STX");
                    SendMessage(new EvaluatorMessageEventArgs(stx));
                }

                Timer.Reset();

                if (OrderMessage.Count > 0)
                {
                    LogVerbose(VerboseCategory.DataSending,
                        $"bioMï¿½rieux Vidas - Sending next frame ({OrderMessage.Count} remaining)");
                    CurrentFrame = OrderMessage.Dequeue();
                    SendMessage(new EvaluatorMessageEventArgs(CurrentFrame));
                    // The checksum frame starts with GS and carries two hex digits computed over
                    // the frame exactly as sent, including its leading RS.
                    SendMessage(new EvaluatorMessageEventArgs(gs + CalculateCheckSumCheckSum(Encoding.ASCII.GetBytes(CurrentFrame))));
                }
                else
                {
                    LogVerbose(VerboseCategory.OrderRequest,
                        "bioMï¿½rieux Vidas - All frames sent, completing order transmission");
                    LogDeviceAcknowledged();
                    LogOrderTransmissionComplete();

                    LogVerbose(VerboseCategory.DataSending,
                        "bioMï¿½rieux Vidas - Sending ETX and EOT");
                    SendMessage(new EvaluatorMessageEventArgs(etx));
                    // ETX and EOT go out before the LIS call, so the device sees a finished
                    // transmission even if marking the order fails.
                    SendEot();

                    // Mark order as processed after ETX/EOT sent
                    try
                    {
                        LogMarkingOrderProcessed(ProcessedTests);
                        SetLisOrderProcessed(BarCode, ProcessedTests);
                        LogSystem($"Session ended: ORDER completed successfully for sample {BarCode}", Enums.Logging.LogLevel.INFO);
                    }
                    catch (LISConnectionException lisEx)
                    {
                        LogMonitorError(lisEx.ToMonitorMessage());
                    }
                    catch (Exception ex)
                    {
                        LogMonitorError("Failed to mark order as processed: " + ex.Message);
                    }
                    finally
                    {
                        LogVerbose(VerboseCategory.ProtocolState,
                            "bioMï¿½rieux Vidas - Transitioning to Idle phase");
                        // Runs whether or not the LIS update succeeded, so the evaluator is ready
                        // for the next ENQ.
                        SetToIdleMode();
                    }
                }
                return;
            }

            if (message == nack)
            {
                LogVerbose(VerboseCategory.ProtocolState,
                    $"bioMï¿½rieux Vidas - NACK received (Phase={ProcessPhase})");

                // A NACK to the ENQ means the device refused the order. Nothing is retransmitted
                // and the state is cleared.
                if (ProcessPhase == ProcessPhase.Establishment)
                {
                    LogVerbose(VerboseCategory.ErrorRecovery,
                        "bioMï¿½rieux Vidas - Device rejected order in Establishment phase, cancelling");
                    LogVerbose(VerboseCategory.ProtocolState, "bioMérieux Vidas - Device rejected the order");

                    LogMonitorWarning("Order rejected by device - canceling");
                    LogSessionComplete();

                    LogSessionComplete();
                    SetToIdleMode();
                }
                else
                {
                    LogVerbose(VerboseCategory.ErrorRecovery,
                        "bioMï¿½rieux Vidas - Device rejected frame, retransmitting");

                    LogMonitorWarning("Device rejected frame - resending...");
                    // A NACK after data resends the same frame without dequeuing, so the queue
                    // position advances only when an ACK arrives.
                    SendMessage(new EvaluatorMessageEventArgs(CurrentFrame));
                    SendMessage(new EvaluatorMessageEventArgs(gs + CalculateCheckSumCheckSum(Encoding.ASCII.GetBytes(CurrentFrame))));
                }
            }
        }
        /// <summary>
        /// Any phase other than Idle is treated as Transfer here. In the receive path only Idle and
        /// Transfer are ever set.
        /// </summary>
        protected virtual void GettingMessage(string message)
        {
            LogVerbose(VerboseCategory.DataReceived,
                $"bioMï¿½rieux Vidas - GettingMessage received (length: {message.Length}, Phase={ProcessPhase})");

            if (ProcessPhase == ProcessPhase.Idle)
            {
                LogVerbose(VerboseCategory.ProtocolState,
                    "bioMï¿½rieux Vidas - Processing in Idle phase");
                GettingMessageGettingMessageIdlePhasePhase(message);
            }
            else //Transfer phase
            {
                LogVerbose(VerboseCategory.ProtocolState,
                    "bioMï¿½rieux Vidas - Processing in Transfer phase");
                // The timer starts only after an ENQ has been accepted, and each received frame
                // resets it, so a device that stops mid-message reaches HandleTimeout.
                Timer.Reset();
                GettingMessageTransferPhase(message);
            }
        }
        /// <summary>
        /// Only ENQ may open a session. Any other input in Idle gets NACK and leaves the phase
        /// unchanged.
        /// </summary>
        protected virtual void GettingMessageGettingMessageIdlePhasePhase(string message)
        {
            if (message == enq)
            {
                LogVerbose(VerboseCategory.ProtocolState,
                    "bioMérieux Vidas - ENQ received in Idle phase, establishing session");

                Now = DateTime.Now;

                LogVerbose(VerboseCategory.TimerEvent,
                    "bioMï¿½rieux Vidas - Starting 15s timer");
                Timer.Start();

                LogVerbose(VerboseCategory.ProtocolState,
                    "bioMï¿½rieux Vidas - Transitioning: Idle ? Transfer");
                ProcessPhase = ProcessPhase.Transfer;

                LogVerbose(VerboseCategory.DataSending,
                    "bioMï¿½rieux Vidas - Sending ACK");
                SendAck();
            }
            else
            {
                LogVerbose(VerboseCategory.ErrorRecovery,
                    "bioMï¿½rieux Vidas - Invalid message in Idle phase, sending NACK");
                SendNAck();
            }
        }
        protected virtual void GettingMessageTransferPhase(string message)
        {
            // STX and ETX are bare framing markers and get no ACK. Only data frames, checksum
            // frames and EOT are acknowledged.
            if (message == stx || message == etx)
            {
                LogVerbose(VerboseCategory.ProtocolState,
                    "bioMï¿½rieux Vidas - " + (message == stx ? "STX" : "ETX") + " received, message framing");
                return;
            }
            else if (message == eot)
            {
                LogVerbose(VerboseCategory.ProtocolState,
                    "bioMï¿½rieux Vidas - EOT received, message transmission complete");
                LogDeviceMessage(FullMessage + "\r\n", LogDirection.In, Participant.Device);

                LogVerbose(VerboseCategory.DataParsing,
                    $"bioMï¿½rieux Vidas - Analyzing complete message (length: {FullMessage.Length})");
                // In the result case AnalyzeMessage has already returned to idle before the ACK
                // below. In the order case it has already sent ENQ, so this ACK follows the ENQ on
                // the line.
                AnalyzeMessage(FullMessage);

                LogVerbose(VerboseCategory.DataSending,
                    "bioMï¿½rieux Vidas - Sending ACK");
                SendAck();
            }
            else if (message.Substring(0, 1) == gs)
            {
                LogVerbose(VerboseCategory.ProtocolState,
                    "bioMï¿½rieux Vidas - GS (checksum) received");

                LogVerbose(VerboseCategory.DataSending,
                    "bioMï¿½rieux Vidas - Sending ACK");
                SendAck();
            }
            else
            {
                LogVerbose(VerboseCategory.DataParsing,
                    $"bioMï¿½rieux Vidas - Accumulating message segment (length: {message.Length})");
                // Drops the leading frame character and ends the record with CR, so AnalyzeMessage
                // can split the records apart again.
                FullMessage += message.Substring(1, message.Length - 1) + cr;

                LogVerbose(VerboseCategory.DataSending,
                    "bioMï¿½rieux Vidas - Sending ACK");
                SendAck();
            }
        }
        /// <summary>
        /// Clears every piece of per-session state, stops the timer and resets the base session.
        /// All ending paths call this, so the next ENQ starts from Idle with no leftover barcode,
        /// text, frames or processed tests.
        /// </summary>
        protected virtual void SetToIdleMode()
        {
            RequestType = RequestType.None;
            BarCode = "";
            FullMessage = "";
            ProcessType = ProcessType.None;
            ProcessPhase = ProcessPhase.Idle;

            Timer.Stop();
            OrderMessage = new Queue<string>();
            ClearProcessedTests();
            ResetSession();
        }
        /// <summary>
        /// Answers an order query when the LIS gives nothing usable. The placeholder uses the
        /// barcode as patient ID, an empty name, today's date as birth date, sex U and no tests. If
        /// resolving tests yields none, the queue is empty and the session goes idle without
        /// sending ENQ; any exception also goes idle.
        /// </summary>
        protected virtual void SendEmptyOrder(LisOrder lisOrder = null)
        {
            LogVerbose(VerboseCategory.OrderRequest, "Preparing empty order message (no tests available)");
            LogMonitorWarning("No order available");

            try
            {
                LisOrder emptyOrder = lisOrder ?? new LisOrder
                {
                    SampleNumber = BarCode,
                    Tests = new List<string>(),
                    Patient = new Patient { ID = BarCode, Name = "", DateOfBirth = DateTime.Now.ToString("yyyyMMdd"), Sex = 'U' },
                    TransactionDate = DateTime.Now.ToString("yyyyMMddHHmmss"),
                    Priority = "R",
                    SampleType = ""
                };

                OrderMessage = PrepareOrderMessage(emptyOrder);

                if (OrderMessage.Count > 0)
                {
                    LogVerbose(VerboseCategory.DataSending, "Sending empty order to device via normal protocol");
                    ProcessType = ProcessType.SendingOrder;
                    ProcessPhase = ProcessPhase.Establishment;
                    SendEnq();
                }
                else
                {
                    LogVerbose(VerboseCategory.OrderRequest, "Empty order preparation failed, returning to idle");
                    SetToIdleMode();
                }
            }
            catch (Exception ex)
            {
                LogSystem($"SendEmptyOrder Error: {ex.Message}", "ERROR");
                LogMonitorError("Failed to send empty order: " + ex.Message);
                SetToIdleMode();
            }
        }
        protected virtual void SendEnq() { SendMessage(new EvaluatorMessageEventArgs(enq)); }
        protected virtual void SendAck() { SendMessage(new EvaluatorMessageEventArgs(ack)); }
        protected virtual void SendNAck() { SendMessage(new EvaluatorMessageEventArgs(nack)); }
        protected virtual void SendEot() { SendMessage(new EvaluatorMessageEventArgs(eot)); }
        /// <summary>
        /// Called by the base class when the timer runs out. EOT tells the device the line is being
        /// released, then local state is reset.
        /// </summary>
        protected override void HandleTimeout()
        {
            LogVerbose(VerboseCategory.TimerEvent,
                $"bioMï¿½rieux Vidas - Timeout triggered (Phase={ProcessPhase}, ProcessType={ProcessType})");

            LogVerbose(VerboseCategory.ErrorRecovery,
                "bioMï¿½rieux Vidas - Sending EOT and resetting to Idle phase");  //Return to start

            SendEot();
            SetToIdleMode();
        }
        /// <summary>
        /// Reads characters 2 to 4 of the first item. Example: mtrsl|... gives rsl, so Result;
        /// mtmpr|... gives mpr, so Order. Any value other than rsl counts as an order request.
        /// </summary>
        protected virtual RequestType GetMessageType(string Segment)
        {
            string[] messageArray = Segment.Split(pipe);
            if (messageArray[0].Substring(2, 3) == "rsl") { return RequestType.Result; }
            else { return RequestType.Order; }
        }
        /// <summary>
        /// Returns the trimmed text after the ci key of the first matching item, or empty when
        /// there is none. Example: items mtrsl, ciS123 and rtTSH give S123.
        /// </summary>
        protected virtual string GetSampleNumber(string Segment)
        {
            foreach (string item in Segment.Split(pipe))
            {
                if (item.Substring(0, 2) == "ci")
                {
                    return item.Substring(2, item.Length - 2).Trim();
                }
            }
            return "";
        }
        /// <summary>
        /// Scans the items in order, keeping the latest rt, ql and qn values and stopping at the
        /// first y3 item, so only values before y3 are used.
        /// </summary>
        protected virtual Result GetResult(string message)
        {
            Result result = new Result();
            var segment = message.Split(pipe);
            string qualitativeResult = "";
            string quantitativeResult = "";
            foreach (string item in segment)
            {
                // Skips bare CR items, which are left where records were joined.
                if (item != "\r")
                {
                    string key = item.Substring(0, 2);
                    if (key == "rt") { result.DeviceTestCode = item.Substring(2, item.Length - 2).Replace("\r", "").Trim(); }
                    else if (key == "ql") { qualitativeResult = item.Substring(2, item.Length - 2).Replace("\r", "").Trim(); }
                    else if (key == "qn") { quantitativeResult = item.Substring(2, item.Length - 2).Replace("\r", "").Trim(); }
                    else if (key == "y3") { break; }
                }
            }

            // Comparison signs are joined to their number before the value is cut at the first
            // space. Example: < 0.10 UI/mL becomes <0.10 UI/mL, then <0.10; with ql POS the
            // combined value is POS <0.10.
            quantitativeResult = quantitativeResult.Replace("< ", "<");
            quantitativeResult = quantitativeResult.Replace("> ", ">");
            if (quantitativeResult.Contains(' ', StringComparison.CurrentCulture))
            {
                quantitativeResult = quantitativeResult.Substring(0, quantitativeResult.IndexOf(' ')).Trim();
            }

            string combinedResult = qualitativeResult + " " + quantitativeResult;
            // The returned Result carries the LIS codes, the value and the CanSave flag that
            // SaveResults checks.
            return ProcessDeviceResult(result.DeviceTestCode ?? "", combinedResult, this.BarCode);
        }
        /// <summary>
        /// At most one result is saved per message, since GetResult yields a single Result.
        /// </summary>
        protected virtual void SaveResults(string message)
        {
            List<LisResult> results = new List<LisResult>();
            Result result = GetResult(message);

            try
            {
                // A result is sent only when it has a value and CanSave is set. Otherwise it is
                // logged as ignored, with the reason empty value when the value is null or empty,
                // and not mapped in any other case.
                if (result.ResultValue != null && result.CanSave)
                {
                    LisResult lisResult = new LisResult
                    {
                        SampleNumber = BarCode,
                        TestCode = result.LisTestCode,
                        SubTestCode = result.LisSubTestCode,
                        Result = result.ResultValue
                    };
                    results.Add(lisResult);
                    LogTestResult(result.DeviceTestCode ?? "", result.TestName, result.ResultValue, "", result.DeviceSubTestCode);
                }
                else
                {
                    string reason = string.IsNullOrEmpty(result.ResultValue) ? "empty value" : "not mapped";
                    LogTestIgnored(result.DeviceTestCode ?? "", result.TestName, reason, result.DeviceSubTestCode, result.ResultValue ?? "");
                }
            }
            catch (Exception ex)
            {
                LogMonitorError("Result processing error: " + ex.Message);
            }

            // LIS errors are logged and not rethrown, so the caller still returns to idle.
            if (results.Count > 0)
            {
                try
                {
                    LogLISSaving(results.Count);
                    SaveLisResults(results);
                    LogSystem($"Session ended: RESULT completed successfully for sample {BarCode}", Enums.Logging.LogLevel.INFO);
                }
                catch (LISConnectionException lisEx)
                {
                    LogMonitorError(lisEx.ToMonitorMessage());
                }
                catch (Exception ex)
                {
                    LogMonitorError("Failed to save results: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Adds every byte as an int, writes the sum in uppercase hex and keeps the last two
        /// digits, which are the low byte of the sum. Example: bytes summing to 708 give 2C4,
        /// returned as C4.
        /// </summary>
        protected virtual string CalculateCheckSumCheckSum(byte[] frame)
        {
            // Summation
            int checkSum = 0;
            foreach (byte b in frame) checkSum += b;
            // Hexadecimal Conversion
            string hex = checkSum.ToString("X");
            // Removing 2 first chars if exists
            int last = hex.Length, size = last - 2;
            return hex.Substring(size, last - size);
        }
    }
}
