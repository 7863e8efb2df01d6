/*
 * Runs a timer-driven, three-phase exchange with the analyzer. It starts with a sequence counter
 * handshake. An order phase then fetches pending sample orders from the device and answers each
 * one with tests looked up in the LIS. A result phase then pulls results one message at a time and
 * saves them to the LIS. Eval buffers incoming text until it ends with EOT+LF and routes the whole
 * message by Phase and sub-phase, while HandleTimeout resends a request or falls back when no
 * reply arrives in time. Order, order-request and result-request frames share one layout: an SOH
 * header ending in a two-digit block code, an STX/ETX data block, a parity digit derived from
 * SequenceCounter and a three-digit byte-sum checksum, closed by EOT+LF.
 */
using PelreTo.DatabaseLayer.Models;
using PelreTo.Enums.Device.Integra;
using PelreTo.Enums.Logging;
using PelreTo.LisLayer.Exceptions;
using PelreTo.Models;
using PelreTo.Models.AppEventArgs;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace PelreTo.Evaluators.Integra
{
    public class Integra : Evaluator
    {
        /// <summary>
        /// Value, in seconds, that GetTimeoutSeconds reports to the base evaluator.
        /// </summary>
        private const int TimerTimeout = 2;
        /// <summary>
        /// ResetNowTime refreshes Now only once it is older than this many seconds.
        /// </summary>
        private const int LogFileMaxTime = 86400; //24 hours in seconds

        /// <summary>
        /// Bumped by GetParity before every order, order-request and result-request frame; its odd
        /// or even state is the parity digit, seeded with 0 or 1 from the device's handshake reply.
        /// </summary>
        protected int SequenceCounter;
        /// <summary>
        /// Selects which handler Eval and HandleTimeout use; in this class it is assigned only by
        /// MoveToOrdersRequestPhase and MoveToResultsRequestPhase.
        /// </summary>
        protected Phase Phase;
        /// <summary>
        /// SendingRequest polls the device for orders; SendingOrders waits for the device to
        /// acknowledge each order sent from OrderList.
        /// </summary>
        protected OrdersRequestSubPhase OrdersRequestSubPhase;
        /// <summary>
        /// SendingRequest means the next timeout sends a result request; GettingResults means a
        /// reply to that request is awaited.
        /// </summary>
        protected ResultsRequestSubPhase ResultsRequestSubPhase;
        /// <summary>
        /// Number of resends of CurrentOrder; SendOrder zeroes it, and OrdersRequestPhase gives up
        /// on the order after three resends.
        /// </summary>
        protected int Retransmit;
        /// <summary>
        /// Set on connect and refreshed by ResetNowTime once it is more than a day old.
        /// </summary>
        protected DateTime Now { get; set; }

        /// <summary>
        /// Filled from the device's order list reply and drained by SendOrder, one order per
        /// acknowledgement.
        /// </summary>
        protected Queue<IntegraOrder> OrderList = new();
        /// <summary>
        /// Last framed order, kept so an unacknowledged order can be resent byte for byte.
        /// </summary>
        protected string CurrentOrder = "";
        /// <summary>
        /// Holds the fragments received so far; cleared after a complete message has been handled.
        /// </summary>
        protected string FullMessage = "";
        /// <summary>
        /// ASCII control characters that frame each message. Every part of a frame is followed by
        /// LF, so after splitting on LF these characters stand alone on their own lines.
        /// </summary>
        protected readonly string soh = char.ConvertFromUtf32(1);
        protected readonly string stx = char.ConvertFromUtf32(2);
        protected readonly string etx = char.ConvertFromUtf32(3);
        protected readonly string eot = char.ConvertFromUtf32(4);
        protected readonly string lf = char.ConvertFromUtf32(10);

        /// <summary>
        /// Each of the three arrays splits messages on LF; the parsers then compare whole lines
        /// against stx and etx.
        /// </summary>
        private static readonly string[] separator = new string[] { "\n" };
        private static readonly string[] separatorArray = new string[] { "\n" };
        private static readonly string[] separatorArray0 = new string[] { "\n" };

        public Integra(Analyzer analyzer)
            : base(analyzer, false)
        {
            LogVerbose(VerboseCategory.SessionLifecycle, "Roche Integra evaluator initialized (complex 3-phase state machine: HandShaking → OrdersRequest → ResultsRequest with 2s timer)");
        }

        protected override int GetTimeoutSeconds()
        {
            return TimerTimeout;
        }

        /// <summary>
        /// Any non-zero parity from the device is stored as 1, so the next GetParity call yields
        /// the opposite digit: a reply of 0 makes the first outgoing parity 1, and a reply of 1
        /// makes it 0.
        /// </summary>
        protected void SetSequenceCounter(int val)
        {
            if (val == 0)
            {
                SequenceCounter = 0;
            }
            else
            {
                SequenceCounter = 1;
            }
        }

        /// <summary>
        /// Increments before returning, so from a zero start the digit runs 1, 0, 1 and so on. The
        /// wrap at 1000 keeps the alternation: 999 becomes 1000 and returns 0, then the next call
        /// resets to 0, increments to 1 and returns 1.
        /// </summary>
        protected int GetParity()
        {
            if (SequenceCounter == 1000){ SequenceCounter = 0; }
            SequenceCounter = SequenceCounter + 1;
            return SequenceCounter % 2;
        }

        #region Overrides

        /// <summary>
        /// Starts the timer before the first counter request goes out, so HandleTimeout can resend
        /// that request if the device stays silent during the handshake.
        /// </summary>
        public override void OnDeviceConnected()
        {
            base.OnDeviceConnected();
            
            LogVerbose(VerboseCategory.SessionLifecycle, "Roche Integra - Device connected, starting HandShaking phase");
            LogDeviceMessage($"Session started: Device connected (SessionId: {SessionId})", LogDirection.In, Participant.Device);
            
            Now = System.DateTime.Now;
            LogVerbose(VerboseCategory.TimerEvent, "Roche Integra - Starting 2s timer for phase transitions");
            Timer.Start();
            
            LogVerbose(VerboseCategory.ProtocolState, "Roche Integra - Sending sequence counter request (HandShaking phase)");
            SendMessage(new EvaluatorMessageEventArgs(PrepareSequenceCounterRequestMessage(), ""));

        }

        public override void OnDeviceDisconnected()
        {
            // Stop timer on disconnect
            Timer.Stop();
            base.OnDeviceDisconnected();
        }

        /// <summary>
        /// Each timeout drives the polling loop. In the handshake it resends the counter request.
        /// While waiting to ask for orders it sends the order request. While sending orders it
        /// drops back to SendingRequest without resending. In the results phase it sends a result
        /// request and starts waiting, and a wait for results that times out returns to the orders
        /// phase.
        /// </summary>
        protected override void HandleTimeout()
        {
            LogVerbose(VerboseCategory.TimerEvent, $"Roche Integra - Timeout triggered (Phase={Phase})");
            
            ResetNowTime();

            if (Phase == Phase.HandShaking)
            {
                LogVerbose(VerboseCategory.TimerEvent, "Roche Integra - Timeout in HandShaking phase, retrying sequence counter request");
                LogVerbose(VerboseCategory.ProtocolState, "Roche Integra - Retrying sequence counter request");
                SendMessage(new EvaluatorMessageEventArgs(PrepareSequenceCounterRequestMessage(), ""));
            }
            else if (Phase == Phase.OrdersRequest)
            {
                if (OrdersRequestSubPhase == OrdersRequestSubPhase.SendingRequest)
                {
                    LogVerbose(VerboseCategory.TimerEvent, "Roche Integra - Timeout in OrdersRequest.SendingRequest, sending order request");
                    LogMonitorInfo("Sending order request message to device...");
                    SendMessage(new EvaluatorMessageEventArgs(PrepareOrderRequestMessage(), ""));
                }
                else
                {
                    LogVerbose(VerboseCategory.ErrorRecovery, "Roche Integra - Timeout in OrdersRequest.SendingOrders, resetting to SendingRequest sub-phase");
                    LogMonitorWarning("Back to sending orders sub phase...");
                    // Orders still in OrderList are not sent again here; the next timeout issues a
                    // fresh order request, and its reply replaces the queue.
                    OrdersRequestSubPhase = OrdersRequestSubPhase.SendingRequest;
                }
            }
            else
            {
                if (ResultsRequestSubPhase == ResultsRequestSubPhase.SendingRequest)
                {
                    LogVerbose(VerboseCategory.TimerEvent, "Roche Integra - Timeout in ResultsRequest.SendingRequest, sending result request");
                    LogMonitorInfo("Sending result request message to device...");
                    SendMessage(new EvaluatorMessageEventArgs(PrepareResultRequestMessage(), ""));
                    // The sub-phase switches only after sending, so a second timeout with no reply
                    // counts as a failed result wait and leads back to the orders phase.
                    ResultsRequestSubPhase = ResultsRequestSubPhase.GettingResults;
                }
                else
                {
                    // Getting results timeout - move back to orders phase
                    LogVerbose(VerboseCategory.ErrorRecovery, "Roche Integra - Timeout in ResultsRequest.GettingResults, moving back to OrdersRequest phase");
                    LogMonitorWarning("Error, move sending orders phase...");
                    MoveToOrdersRequestPhase();
                }
            }

            LogVerbose(VerboseCategory.TimerEvent, "Roche Integra - Resetting timer");
            // Restarting the timer after every action gives the next step a full timeout period.
            Timer.Reset();
        }

        /// <summary>
        /// Appends each fragment to FullMessage and handles the text only when the combined buffer
        /// ends with EOT+LF. A terminator split across reads therefore still completes: a fragment
        /// ending in EOT followed by a lone LF gives a combined tail of EOT+LF.
        /// </summary>
        protected override void Eval(string message)
        {
            LogVerbose(VerboseCategory.DataReceived, $"Roche Integra - Received message (length: {message.Length}, Phase={Phase})");
            
            ResetNowTime();

            string EOTLF = eot + lf;

            string received = FullMessage + message;
            // Input shorter than two characters is compared whole, and it can never equal the
            // two-character EOT+LF.
            string lastTwoCharacters = received.Length < 2 ? received : received.Substring(received.Length - 2);

            if (lastTwoCharacters != EOTLF)
            {
                LogVerbose(VerboseCategory.ProtocolState, "Roche Integra - Message fragment received (no EOT+LF), accumulating");
                FullMessage = FullMessage + message;
                LogVerbose(VerboseCategory.DataParsing, $"Roche Integra - Accumulated message length: {FullMessage.Length}");
            }
            else
            {
                // Add the last segment to FullMessage and process
                FullMessage = FullMessage + message;

                LogVerbose(VerboseCategory.ProtocolState, $"Roche Integra - EOT+LF detected, message complete (total length: {FullMessage.Length})");
                LogDeviceMessage(FullMessage + "\r\n", LogDirection.In, Participant.Device);


                if (Phase == Phase.HandShaking)
                {
                    LogVerbose(VerboseCategory.ProtocolState, "Roche Integra - Routing to HandshakingPhase handler");
                    HandshakingPhase(FullMessage);
                }
                else if (Phase == Phase.OrdersRequest)
                {
                    LogVerbose(VerboseCategory.ProtocolState, $"Roche Integra - Routing to OrdersRequestPhase handler (SubPhase={OrdersRequestSubPhase})");
                    OrdersRequestPhase(FullMessage);
                }
                else
                {
                    LogVerbose(VerboseCategory.ProtocolState, $"Roche Integra - Routing to ResultsRequestPhase handler (SubPhase={ResultsRequestSubPhase})");
                    ResultsRequestPhase(FullMessage);
                }

                // Cleared only after the phase handler returns, so the next reply starts a fresh
                // buffer.
                FullMessage = "";
            }
        }

        #endregion

        /// <summary>
        /// Compares whole Unix seconds. If Now was set 90,000 seconds ago, that exceeds 86,400 and
        /// Now is replaced with the current time; at 80,000 seconds it is kept.
        /// </summary>
        protected virtual void ResetNowTime()
        {
            long UnixTimestampNow = new DateTimeOffset(System.DateTime.Now).ToUnixTimeSeconds();
            long UnixTimestampNowHandler = new DateTimeOffset(Now).ToUnixTimeSeconds();

            if (UnixTimestampNow - UnixTimestampNowHandler > LogFileMaxTime)
            {
                Now = System.DateTime.Now;
            }
        }

        /// <summary>
        /// Block code 00 with an empty data block. Unlike the other requests it carries no parity
        /// or checksum, and the sender name is padded to 18 characters instead of 16.
        /// </summary>
        protected virtual string PrepareSequenceCounterRequestMessage()
        {
            string firstSubMessage = soh + lf + "09 " + "PelreTo".PadRight(18, ' ') + " 00" + lf;
            string SecondSubMessage = stx + lf + etx + lf;
            string WholeMessage = firstSubMessage + SecondSubMessage + eot + lf;

            LogDeviceMessage(WholeMessage + "\r\n", LogDirection.Out, Participant.PelreTo);

            return WholeMessage;
        }

        /// <summary>
        /// Only a block 00 reply with a parity line after ETX ends the handshake. Any other reply
        /// is logged and left to the timer, which resends the counter request.
        /// </summary>
        protected virtual void HandshakingPhase(string message)
        {
            LogVerbose(VerboseCategory.ProtocolState, "Roche Integra - Processing HandshakingPhase message");
            
            string HeaderMessage = GetMessageHeader(message);
            string messageBlockCode = GetMessageBlockCode(HeaderMessage);
            
            LogVerboseParsing("HeaderBlock", "BlockCode", messageBlockCode);

            if (messageBlockCode == "00")
            {
                LogVerbose(VerboseCategory.ProtocolState, "Roche Integra - BlockCode 00 detected (sequence counter response)");
                
                int? responseParity = GetMessageParity(message);
                if (responseParity != null)
                {
                    LogVerboseParsing("Message", "Parity", responseParity.ToString());
                    
                    SetSequenceCounter((int)responseParity);
                    LogMonitorInfo("Sequence counter (" + responseParity + ") received from device...");
                    
                    LogVerbose(VerboseCategory.ProtocolState, $"Roche Integra - Sequence counter set to {responseParity}, transitioning to OrdersRequest phase");
                    // The phase switches before the order request goes out, so the reply to it is
                    // routed to OrdersRequestPhase.
                    MoveToOrdersRequestPhase();
                    
                    LogMonitorInfo("Sending order request message to device...");
                    LogVerbose(VerboseCategory.OrderRequest, "Roche Integra - Sending order request");
                    SendMessage(new EvaluatorMessageEventArgs(PrepareOrderRequestMessage(), ""));
                }
                else
                {
                    LogVerbose(VerboseCategory.ValidationCheck, "Roche Integra - No parity found in message, handshake incomplete");
                }
            }
            else
            {
                LogVerbose(VerboseCategory.ValidationCheck, $"Roche Integra - Unexpected BlockCode: {messageBlockCode} (expected 00)");
            }
        }

        /// <summary>
        /// Empty entries are dropped, so index 0 is the SOH line and index 1 is the header. A
        /// message with fewer than two non-empty lines throws IndexOutOfRangeException.
        /// </summary>
        protected virtual string GetMessageHeader(string message)
        {
            return message.Split(separator, StringSplitOptions.RemoveEmptyEntries)[1];
        }

        /// <summary>
        /// The length argument always works out to 2, so this takes the last two characters, for
        /// example 62 from a header ending in a space and 62. A header shorter than two characters
        /// throws.
        /// </summary>
        protected virtual string GetMessageBlockCode(string headerMessage)
        {
            string lastTwoCharacters = headerMessage.Substring(headerMessage.Length - 2, headerMessage.Length - (headerMessage.Length - 2));
            return lastTwoCharacters;
        }

        /// <summary>
        /// Throws ArgumentOutOfRangeException for a line shorter than two characters.
        /// </summary>
        protected virtual string GetLineCode(string messageLine)
        {
            string lineCode = messageLine.Substring(0, 2);
            return lineCode;
        }

        /// <summary>
        /// Inspects only the first line after the STX line. If that line's code is 99 or 96, it
        /// records the code and the three characters starting at index 2; otherwise both properties
        /// stay null. OrdersRequestPhase reads a null LineCode as an error-free order list and
        /// LineCode 96 as an accepted order.
        /// </summary>
        protected virtual IntegraError ResponseErrorCode(string message)
        {

            string[] messages = message.Split(separator, StringSplitOptions.RemoveEmptyEntries);

            bool find = false;

            IntegraError integraError = new IntegraError();

            foreach (string line in messages)
            {
                if (line == stx)
                {
                    find = true;
                    continue;
                }

                if (find)
                {
                    string lineCode = GetLineCode(line);

                    if (lineCode == "99" || lineCode == "96")
                    {
                        string errorNumber = line.Substring(2, 3);

                        integraError.ErrorCode = errorNumber;
                        integraError.LineCode = lineCode;

                        return integraError;
                    }
                    else
                    {
                        return integraError;
                    }
                }
            }
            return integraError;
        }

        /// <summary>
        /// Parses the first line after the ETX line, where the parity digit sits. Returns null when
        /// there is no ETX line or nothing follows it; int.Parse throws on a non-numeric line.
        /// </summary>
        protected virtual int? GetMessageParity(string message)
        {
            string[] messages = message.Split(separatorArray, StringSplitOptions.RemoveEmptyEntries);

            bool find = false;

            foreach (string line in messages)
            {
                if (line == etx)
                {
                    find = true;
                    continue;
                }

                if (find)
                {
                    return int.Parse(line);
                }
            }
            return null;
        }

        /// <summary>
        /// Resetting the timer gives the order request a full period, whether the caller sends it
        /// directly or the next timeout sends it.
        /// </summary>
        protected virtual void MoveToOrdersRequestPhase()
        {
            LogVerbose(VerboseCategory.ProtocolState, "Roche Integra - Transitioning: HandShaking → OrdersRequest.SendingRequest");
            LogMonitorInfo("Moving to Order Request phase...");

            Phase = Phase.OrdersRequest;
            OrdersRequestSubPhase = OrdersRequestSubPhase.SendingRequest;
            
            LogVerbose(VerboseCategory.TimerEvent, "Roche Integra - Resetting timer for OrdersRequest phase");
            Timer.Reset();
        }

        /// <summary>
        /// Leaves ResultsRequestSubPhase at SendingRequest, so the result request itself is sent by
        /// the next timeout rather than here.
        /// </summary>
        protected virtual void MoveToResultsRequestPhase()
        {
            LogVerbose(VerboseCategory.ProtocolState, "Roche Integra - Transitioning: OrdersRequest → ResultsRequest.SendingRequest");
            LogMonitorInfo("Moving to Result Request phase...");
            
            Phase = Phase.ResultsRequest;
            ResultsRequestSubPhase = ResultsRequestSubPhase.SendingRequest;
            
            Timer.Reset();
        }

        protected virtual string PrepareOrderRequestMessage()
        {
            string firstSubMessage = soh + lf + "09 " + "PelreTo".PadRight(16, ' ') + " 60" + lf;

            string secondSubMessage = stx + lf + "40 1" + lf + etx + lf;

            string ParityMessage = GetParity() + lf;

            string Message = firstSubMessage + secondSubMessage + ParityMessage;

            byte[] ASCIIBytes = Encoding.ASCII.GetBytes(Message);

            string CheckSum = CalculateCheckSum(ASCIIBytes) + lf;

            Message = Message + CheckSum + eot + lf;

            LogDeviceMessage(Message + "\r\n", LogDirection.Out, Participant.PelreTo);

            return Message;
        }

        protected virtual string PrepareResultRequestMessage()
        {
            string firstSubMessage = soh + lf + "09 " + "PelreTo".PadRight(16, ' ') + " 09" + lf;

            string secondSubMessage = stx + lf + "10 01" + lf + etx + lf;

            string ParityMessage = GetParity() + lf;

            string Message = firstSubMessage + secondSubMessage + ParityMessage;

            byte[] ASCIIBytes = Encoding.ASCII.GetBytes(Message);

            string CheckSum = CalculateCheckSum(ASCIIBytes) + lf;

            Message = Message + CheckSum + eot + lf;

            LogDeviceMessage(Message + "\r\n", LogDirection.Out, Participant.PelreTo);

            return Message;
        }

        protected virtual void OrdersRequestPhase(string message)
        {
            string HeaderMessage = GetMessageHeader(message);

            string messageBlockCode = GetMessageBlockCode(HeaderMessage);

            if (OrdersRequestSubPhase == OrdersRequestSubPhase.SendingRequest)
            {
                if (messageBlockCode == "62")
                {
                    if (ResponseErrorCode(message).LineCode == null)
                    {
                        LogMonitorInfo("Get a list of new orders...");

                        LogDeviceMessage(message + "\r\n", LogDirection.In, Participant.Device);
                        
                        // Replaces any orders left over from an earlier list.
                        OrderList = GetOrdersRequestList(message);

                        // The sub-phase is set before SendOrder runs, because SendOrder may move
                        // straight to the results phase if the list is empty or every order fails
                        // to build.
                        OrdersRequestSubPhase = OrdersRequestSubPhase.SendingOrders;

                        SendOrder();
                    }
                    else
                    {
                        LogMonitorWarning("Received an error line code...");
                    }
                }
                else if (messageBlockCode == "69")
                {
                    LogMonitorInfo("No orders available in device...");
                    MoveToResultsRequestPhase();
                }
            }
            else
            {
                if (messageBlockCode == "19")
                {
                    if (ResponseErrorCode(message).LineCode == "96")
                    {
                        LogDeviceMessage("Order acknowledged by device (code 96)", LogDirection.In, Participant.Device);
                        try
                        {
                            LogMonitorSuccess("Order received by device...");
                            // ProcessedTests was filled by PrepareOrderMessage for CurrentBarCode,
                            // and it is cleared only after the LIS call returns without an
                            // exception.
                            SetLisOrderProcessed(CurrentBarCode, ProcessedTests);
                            ClearProcessedTests();
                        }
                        catch (LISConnectionException lisEx)
                        {
                            LogDeviceMessage($"ERROR: Failed to mark order as processed - {lisEx.Message}", LogDirection.Out, Participant.LIS);
                            LogSystem($"LIS SetOrderAsProcessed Error: {lisEx.Message} (Device: {Analyzer.Name}, Sample: {CurrentBarCode})", LogLevel.ERROR.ToString());
                            LogLISError("marking order as processed");
                        }
                        catch (Exception ex)
                        {
                            LogDeviceMessage($"ERROR: Failed to mark order as processed - {ex.Message}", LogDirection.Out, Participant.LIS);
                            LogSystem($"SetOrderAsProcessed Error: {ex.Message} (Device: {Analyzer.Name}, Sample: {CurrentBarCode})", LogLevel.ERROR.ToString());
                            LogMonitorError($"Failed to mark order as processed: {ex.Message}");
                        }
                        finally
                        {
                            // Placed in finally so the next order is sent even when the LIS update
                            // fails.
                            SendOrder();
                        }
                    }
                    else
                    {
                        // Values 0, 1 and 2 allow a resend, so an order goes out at most four
                        // times in all; the device's fourth non-96 reply makes it skip to the next
                        // order.
                        if (Retransmit < 3)
                        {
                            Retransmit++;
                            LogRetry(Retransmit, 3, "order not received by device");
                            SendMessage(new EvaluatorMessageEventArgs(CurrentOrder, ""));
                        }
                        else
                        {
                            LogMonitorWarning("Error sending order, move to next order...");
                            SendOrder();
                        }
                    }
                }
                else
                {
                    LogMonitorWarning("Something wrong, block code other than 19 is received...");
                }
            }
            // Every handled or ignored message restarts the timeout period, so a steady stream of
            // replies keeps HandleTimeout from firing.
            Timer.Reset();
        }

        /// <summary>
        /// Builds and sends the next queued order. An order that fails to build yields an empty
        /// string and is skipped by recursing, one level per failed order, until one order succeeds
        /// or the queue empties and the results phase begins.
        /// </summary>
        protected virtual void SendOrder()
        {
            if (OrderList.Count > 0)
            {
                CurrentOrder = PrepareOrderMessage(OrderList.Dequeue());
                if (string.IsNullOrEmpty(CurrentOrder)) {
                    LogMonitorWarning("Order preparation failed, skipping to next order...");
                    SendOrder();
                    return;
                }
                LogMonitorInfo("Sending order...");
                SendMessage(new EvaluatorMessageEventArgs(CurrentOrder, ""));
                // Zeroed after each send, so every new order gets its own three resends.
                Retransmit = 0;
            }
            else
            {
                LogMonitorInfo("No more orders to send...");
                MoveToResultsRequestPhase();
            }
        }

        protected virtual string PrepareOrderMessage(IntegraOrder order)
        {
            string firstSubMessage = soh + lf + "09 " + "PelreTo".PadRight(16, ' ') + " 10" + lf;

            string thirdSubMessage = "53 " + order.SampleNumber.PadRight(16, ' ') + "00/00/0000 " + order.SampleType.PadRight(3, ' ') + lf;

            string barCode = order.SampleNumber;
            CurrentBarCode = barCode;

            try
            {
                LisLayer.Models.LisOrder lisOrder = GetLisOrder(barCode, false);

                LogDeviceMessage($"Order data parsed and ready: {lisOrder.Tests.Count} tests prepared for device", LogDirection.Out, Participant.LIS);

                var resolution = ResolveOrderTests(lisOrder, Analyzer.SupportedDeviceID, Analyzer.TestListID);

                // "S" = STAT priority sample, "A" = routine
                string priority = resolution.Priority == "S" ? "S" : "A";

                string TestData = "";
                foreach (var test in resolution.TestsToSend)
                {
                    TestData = TestData + "55 " + (test.Code ?? string.Empty).PadRight(3, ' ') + lf;
                }

                // ProcessedTests accumulates here and is marked in the LIS once the device
                // acknowledges the order.
                ProcessedTests.AddRange(resolution.ProcessedLisTests);

                // The one-space string is padded to 44 characters, so 44 spaces follow the
                // priority letter.
                string secondSubMessage = "54 000 00 " + priority + ' '.ToString().PadRight(44, ' ') + lf;

                string DataMessage = secondSubMessage + TestData;

                string WholeData = stx + lf + thirdSubMessage + DataMessage + etx + lf;

                // Parity is taken only after the LIS lookup succeeds, so an order that fails to
                // build does not consume a parity step.
                string ParityMessage = GetParity() + lf;

                string Message = firstSubMessage + WholeData + ParityMessage;

                byte[] ASCIIBytes = Encoding.ASCII.GetBytes(Message);

                string CheckSum = CalculateCheckSum(ASCIIBytes) + lf;

                Message = Message + CheckSum + eot + lf;

                LogDeviceMessage(Message + "\r\n", LogDirection.Out, Participant.PelreTo);

                return Message;
            }
            catch (LISConnectionException lisEx)
            {
                LogDeviceMessage($"ERROR: LIS connection failed during order preparation", LogDirection.Out, Participant.LIS);
                LogSystem($"LIS GetOrderBySampleNumber Error: {lisEx.Message} (Sample: {barCode})", LogLevel.ERROR.ToString());
                LogMonitorError($"LIS connection failed for sample {barCode}");
                return string.Empty;
            }
            catch (Exception ex)
            {
                LogDeviceMessage($"ERROR: Order preparation failed - unexpected error occurred", LogDirection.In, Participant.Device);
                LogSystem($"ORDER Preparation Error: {ex.Message} (Sample: {barCode})", LogLevel.ERROR.ToString());
                LogMonitorError($"Error preparing order for sample {barCode}: {ex.Message}");
                return string.Empty;
            }
        }

        /// <summary>
        /// Reads each line between STX and ETX as one order. The sample number comes from the 15
        /// characters at index 12, trimmed, and the sample type from the 3 characters at index 28;
        /// a shorter line throws. A session is started for every order line as it is read.
        /// </summary>
        protected virtual Queue<IntegraOrder> GetOrdersRequestList(string message)
        {
            Queue<IntegraOrder> orderList = new Queue<IntegraOrder>();

            string[] messages = message.Split(separatorArray, StringSplitOptions.RemoveEmptyEntries);

            bool find = false;

            foreach (string line in messages)
            {
                if (line == stx)
                {
                    find = true;
                    continue;
                }
                if (find)
                {
                    // Returns at ETX, so the parity and checksum lines that follow are never
                    // parsed as orders.
                    if (line == etx) { return orderList; }

                    string sampleNumber = line.Substring(12, 15).Trim();

                    string sampleType = line.Substring(28, 3);

                    // Assign barcode to session now that we know it from the device order request
                    StartSession(sampleNumber, SessionType.Order);
                    LogDeviceMessage($"ORDER process started for sample {sampleNumber} (SessionId: {SessionId})", LogDirection.In, Participant.Device);
                    LogSystem($"Session started: ORDER processing for sample {sampleNumber}", LogLevel.INFO);
                    LogMonitorInfo($"New order found for sample: {sampleNumber}");
                    orderList.Enqueue(new IntegraOrder
                    {
                        SampleNumber = sampleNumber,
                        SampleType = sampleType,
                    });
                }
            }

            return orderList;
        }

        /// <summary>
        /// Only replies that arrive in GettingResults are handled. Block 04 is saved and the next
        /// result is requested, blocks 02 and 03 are skipped with a new request, and block 00 ends
        /// the results phase. Any other block code, and any reply in SendingRequest, only restarts
        /// the timer.
        /// </summary>
        protected virtual void ResultsRequestPhase(string message)
        {
            if (ResultsRequestSubPhase == ResultsRequestSubPhase.GettingResults)
            {
                string HeaderMessage = GetMessageHeader(message);

                string messageBlockCode = GetMessageBlockCode(HeaderMessage);

                if (messageBlockCode == "04")
                {
                    LogMonitorInfo("Saving new result...");
                    SaveResult(message);
                    LogMonitorInfo("Sending result request message to device...");
                    SendMessage(new EvaluatorMessageEventArgs(PrepareResultRequestMessage(), ""));
                }
                else if (messageBlockCode == "02" || messageBlockCode == "03")
                {
                    LogMonitorInfo("Control or calibration result received...");
                    LogMonitorInfo("Ignoring the result and sending new result request message to device...");
                    SendMessage(new EvaluatorMessageEventArgs(PrepareResultRequestMessage(), ""));
                }
                else if (messageBlockCode == "00")
                {
                    LogMonitorInfo("No results available...");
                    // Here block 00 means no results are available, whereas in the handshake it is
                    // the counter reply.
                    MoveToOrdersRequestPhase();
                }

            }
            Timer.Reset();
        }

        protected virtual void SaveResult(string message)
        {
            string barCode = "";
            Result result = new Result();

            string[] messages = message.Split(separatorArray0, StringSplitOptions.RemoveEmptyEntries);

            bool find = false;

            string resultModifier = "";

            foreach (string line in messages)
            {
                if (line == stx)
                {
                    find = true;
                    continue;
                }

                if (find)
                {
                    if (line == etx)
                    {
                        find = false;
                        // The modifier is prefixed to the value, so a value taken from the second
                        // field reaches mapping as text such as < 0.5.
                        result = ProcessDeviceResult(result.DeviceTestCode ?? "", resultModifier + result.ResultValue, barCode, "");
                        if (result.CanSave)
                        {
                            LogTestResult(result.DeviceTestCode ?? "", result.TestName, result.ResultValue, "", result.DeviceSubTestCode);
                            break;
                        }
                        else
                        {
                            var skipReason = string.IsNullOrEmpty(result.ResultValue) ? "empty value" : "not mapped";
                            LogTestIgnored(result.DeviceTestCode ?? "", result.TestName, skipReason, result.DeviceSubTestCode, result.ResultValue ?? "");
                            break;
                        }
                    }

                    string lineCode = GetLineCode(line);

                    if (lineCode == "53")
                    {
                        string sampleNumber = line.Substring(3, 15).Trim();
                        barCode = sampleNumber.Trim();

                        // Assign barcode to session now that we know it from the device
                        StartSession(barCode, SessionType.Result);
                        LogDeviceMessage($"RESULT process started for sample {barCode} (SessionId: {SessionId})", LogDirection.In, Participant.Device);
                        LogSystem($"Session started: RESULT processing for sample {barCode}", LogLevel.INFO);
                        LogMonitorInfo("Result barCode is: " + sampleNumber);
                    }
                    else if (lineCode == "55")
                    {
                        result.DeviceTestCode = line.Substring(3, 3).Trim();
                        LogMonitorInfo("Result test code is: " + result.DeviceTestCode);
                    }
                    else if (lineCode == "00")
                    {
                        // The value field is the 9 characters at index 3, with its sign at index
                        // 13 and its two-digit power of ten at index 14.
                        float value = float.Parse(line.Substring(3, 9).Trim(), CultureInfo.InvariantCulture);
                        string decimalPoint = line.Substring(14, 2).Trim();
                        string valueSign = line.Substring(13, 1);

                        // A first value of exactly -9.999999 or 9.999999 switches parsing to the
                        // second field at index 40, with its sign at index 50 and its power at
                        // index 51, and records a < or > prefix.
                        if (value.ToString(CultureInfo.InvariantCulture) == "-9.999999")
                        {
                            value = float.Parse(line.Substring(40, 9).Trim(), CultureInfo.InvariantCulture);
                            decimalPoint = line.Substring(51, 2).Trim();
                            valueSign = line.Substring(50, 1);
                            resultModifier = "< ";
                        }
                        else if (value.ToString(CultureInfo.InvariantCulture) == "9.999999")
                        {
                            value = float.Parse(line.Substring(40, 9).Trim(), CultureInfo.InvariantCulture);
                            decimalPoint = line.Substring(51, 2).Trim();
                            valueSign = line.Substring(50, 1);
                            resultModifier = "> ";
                        }

                        // Scales by the power of ten. For example, 1.234 with sign + and code 02
                        // gives 123.4, while with sign - it gives 0.01234, shown as 0.01 by the
                        // 0.## format. Any other power code leaves the value unscaled.
                        if (decimalPoint == "01")
                        {
                            if (valueSign == "+") { value *= 10; } else { value /= 10; }
                            result.ResultValue = value.ToString("0.##", CultureInfo.InvariantCulture);
                        }
                        else if (decimalPoint == "02")
                        {
                            if (valueSign == "+") { value *= 100; } else { value /= 100; }
                            result.ResultValue = value.ToString("0.##", CultureInfo.InvariantCulture);
                        }
                        else if (decimalPoint == "03")
                        {
                            if (valueSign == "+") { value *= 1000; } else { value /= 1000; }
                            result.ResultValue = value.ToString("0.##", CultureInfo.InvariantCulture);
                        }
                        else { result.ResultValue = value.ToString("0.##", CultureInfo.InvariantCulture); }
                    }
                }
            }

            if (!result.CanSave) { return; }

            List<LisLayer.Models.LisResult> lisResult = new List<LisLayer.Models.LisResult>();
            LisLayer.Models.LisResult str = new LisLayer.Models.LisResult
            {
                SampleNumber = barCode,
                TestCode = result.LisTestCode,
                SubTestCode = result.LisSubTestCode,
                Result = result.ResultValue,
            };
            lisResult.Add(str);

            try
            {
                SaveLisResults(lisResult);
            }
            catch (PelreTo.LisLayer.Exceptions.LISConnectionException lisEx)
            {
                LogDeviceMessage($"ERROR: Failed to save results - {lisEx.Message}", LogDirection.Out, Participant.LIS);
                LogSystem($"LIS SaveResult Error: {lisEx.Message} (Device: {Analyzer.Name}, Sample: {barCode})", LogLevel.ERROR.ToString());
                LogLISError("saving results");
            }
            catch (Exception ex)
            {
                LogDeviceMessage($"ERROR: Failed to save results - {ex.Message}", LogDirection.Out, Participant.LIS);
                LogSystem($"SaveResult Error: {ex.Message} (Device: {Analyzer.Name}, Sample: {barCode})", LogLevel.ERROR.ToString());
                LogMonitorError($"Failed to save results: {ex.Message}");
            }
        }

        /// <summary>
        /// Adds the byte values and keeps the last three digits, right-padded with spaces: a sum of
        /// 12345 gives 345, and a sum of 45 gives 45 followed by a space.
        /// </summary>
        protected virtual string CalculateCheckSum(byte[] message)
        {
            int sum = 0;

            foreach (byte b in message)
            {
                sum = sum + (int)b;
            }
            sum = sum % 1000;

            return sum.ToString().PadRight(3, ' ');
        }
    }
}
