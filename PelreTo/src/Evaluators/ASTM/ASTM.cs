using PelreTo.DatabaseLayer.Models;
using PelreTo.Enums.Logging;
using PelreTo.Enums.Protocol;
using PelreTo.LisLayer.Exceptions;
using PelreTo.LisLayer.Models;
using PelreTo.LisLayer.Models.LIS;
using PelreTo.Models;
using PelreTo.Models.AppEventArgs;
using System.Text;

namespace PelreTo.Evaluators.ASTM
{
    /// <summary>
    /// ASTM host side: the E1381 (LIS1-A) link layer - ENQ/ACK/NAK/EOT establishment, numbered
    /// frames "STX fn text ETB|ETX checksum CR LF", retries, contention and the keep-alive phase -
    /// and the E1394 (LIS2-A2) record layer - H/P/O/Q/R/C/L records, results to the LIS and host
    /// queries answered with the LIS order. Subclasses override the record hooks for their model.
    /// </summary>
    public class ASTM : Evaluator
    {
        protected readonly string cr = "\r";
        protected readonly string lf = "\n";
        protected readonly string stx = "\x02";
        protected readonly string etx = "\x03";
        protected readonly string eot = "\x04";
        protected readonly string enq = "\x05";
        protected readonly string ack = "\x06";
        protected readonly string nack = "\x15";
        protected readonly int etxDec = 3;
        protected readonly int etbDec = 23;
        protected readonly int eotDec = 4;

        /// <summary>
        /// Sender name of the H records this host writes; a constant, as static schemas read it.
        /// </summary>
        protected const string HostName = "PelreTo";

        private static readonly char[] FrameEnds = ['\x03', '\x17'];
        private const int MaxRetries = 3;

        protected string DeviceName { get; set; }
        protected string BarCode { get; set; } = "";
        protected DateTime Now { get; set; }
        /// <summary>
        /// The record text of the message being received, frames joined.
        /// </summary>
        protected string FullMessage { get; set; } = "";
        protected List<LisResult> Results { get; set; } = new();
        /// <summary>
        /// Framed outgoing frames, sent one per ACK.
        /// </summary>
        protected Queue<string> OrderMessage { get; set; } = new();
        /// <summary>
        /// The last frame sent, resent on NAK.
        /// </summary>
        protected string CurrentFrame { get; set; } = "";
        /// <summary>
        /// Holds a frame that arrived in several chunks until its checksum and CR are in.
        /// </summary>
        protected string MessageFrame { get; set; } = "";
        protected string InstrumentSpecimen { get; set; } = "";
        protected string DeviceSampleType { get; set; } = "";
        /// <summary>
        /// Q record field 13 (Request Information Status Code); "A" cancels the last request.
        /// </summary>
        protected string RequestInformationStatusCode { get; set; } = "";
        /// <summary>
        /// Outgoing messages are framed record by record instead of in blocks of the frame size.
        /// </summary>
        protected bool UseRecordLevelSplitting { get; set; }
        /// <summary>
        /// Every outgoing frame ends with ETX, intermediate ones included.
        /// </summary>
        protected bool UseEtxOnlyForAllFrames { get; set; }
        /// <summary>
        /// Text bytes per outgoing frame; 200 when not set.
        /// </summary>
        protected int? CustomMaxFrameSize { get; set; }
        /// <summary>
        /// Milliseconds to wait before acknowledging a frame that ends with ETX.
        /// </summary>
        protected int DelayLastAck { get; set; }
        protected int Retry { get; set; }
        protected bool Error { get; set; }
        protected RequestType RequestType { get; set; }
        protected ProcessType ProcessType { get; set; }
        protected ProcessPhase ProcessPhase { get; set; }
        protected AstmStructureValidator StructureValidator { get; } = new();
        protected int _sessionRejectionCount;

        protected bool AllowMultipleMessagesPerSession
        {
            get => StructureValidator.AllowMultipleMessagesPerSession;
            set => StructureValidator.AllowMultipleMessagesPerSession = value;
        }

        protected bool AllowBatchMessages
        {
            get => StructureValidator.AllowBatchMessages;
            set => StructureValidator.AllowBatchMessages = value;
        }

        protected bool AllowResultsWithoutOrders
        {
            get => StructureValidator.AllowResultsWithoutOrders;
            set => StructureValidator.AllowResultsWithoutOrders = value;
        }

        public ASTM(Analyzer analyzer) : base(analyzer, false)
        {
            DeviceName = analyzer?.Name ?? "";
        }

        protected override int GetTimeoutSeconds()
        {
            return 15;
        }

        public override void OnDeviceConnected()
        {
            base.OnDeviceConnected();
            SetToIdleMode();
        }

        public override void OnDeviceDisconnected()
        {
            base.OnDeviceDisconnected();
            SetToIdleMode();
        }

        /// <summary>
        /// A sender that does not finish in time closes the link with EOT; a receiver drops the
        /// incomplete message. Both return to idle.
        /// </summary>
        protected override void HandleTimeout()
        {
            if (ProcessType == ProcessType.SendingOrder)
                SendEot();
            SetToIdleMode();
        }

        protected override string GetCurrentSampleNumber()
        {
            return string.IsNullOrEmpty(BarCode) ? base.GetCurrentSampleNumber() : BarCode;
        }

        #region Link layer

        protected override void Eval(string message)
        {
            if (string.IsNullOrEmpty(message))
                return;

            // A chunk is dispatched piece by piece along its control bytes: each control byte
            // alone, the text between them as one piece. Frames are joined again in MessageFrame.
            var parts = AstmCoalescedChunkSplitter.Split(message);
            if (parts.Count > 1)
            {
                foreach (var part in parts)
                    Eval(part);
                return;
            }

            if (ProcessType == ProcessType.SendingOrder)
            {
                SendingOrder(message);
            }
            else if (ProcessType == ProcessType.GettingMessage)
            {
                GettingMessageTransfer(message);
            }
            else if (ProcessPhase == ProcessPhase.KeepAlive && message != enq)
            {
                // The device answered the keep-alive ENQ: the line is up and there is nothing to
                // send, so the link is closed again.
                LogVerbose(VerboseCategory.TimerEvent, "Keep-alive answered by device");
                if (message != eot) SendEot();
                SetToIdleMode();
            }
            else
            {
                GettingMessageIdle(message);
            }
        }

        /// <summary>
        /// Sending an order: each ACK releases the next frame; the ACK of the last frame completes
        /// the order. NAK resends the frame (or the ENQ) up to three times.
        /// </summary>
        private void SendingOrder(string message)
        {
            if (message == ack)
            {
                Timer.Reset();
                if (OrderMessage.Count > 0)
                {
                    ProcessPhase = ProcessPhase.Transfer;
                    CurrentFrame = OrderMessage.Dequeue();
                    SendMessage(new EvaluatorMessageEventArgs(CurrentFrame));
                    return;
                }

                LogDeviceAcknowledged();
                LogOrderTransmissionComplete();
                try
                {
                    if (ProcessedTests.Count > 0)
                    {
                        LogMarkingOrderProcessed(ProcessedTests);
                        SetLisOrderProcessed(BarCode, ProcessedTests);
                    }
                    LogSessionComplete();
                }
                catch (LISConnectionException ex)
                {
                    LogLISError("marking order as processed", ex);
                }
                catch (Exception ex)
                {
                    LogMonitorError($"Failed to mark order as processed: {ex.Message}");
                }
                finally
                {
                    SetToIdleMode();
                    SendEot();
                }
            }
            else if (message == nack)
            {
                if (Retry < MaxRetries)
                {
                    Retry++;
                    LogRetry(Retry, MaxRetries, "Device sent NAK");
                    SendMessage(new EvaluatorMessageEventArgs(ProcessPhase == ProcessPhase.Transfer ? CurrentFrame : enq));
                }
                else
                {
                    LogMonitorError($"Max retry attempts reached ({MaxRetries}/{MaxRetries}) - Order transmission FAILED");
                    SetToIdleMode();
                    SendEot();
                }
            }
            else if (message == eot)
            {
                LogMonitorWarning("Order transmission ended by device");
                SetToIdleMode();
            }
            else if (message == enq && ProcessPhase == ProcessPhase.Establishment)
            {
                // Line contention: the instrument has priority, the host gives up its bid and
                // receives. The order stays unmarked, so the device's next query gets it again.
                LogVerbose(VerboseCategory.ProtocolState, "ENQ contention - yielding to device");
                SetToIdleMode();
                GettingMessageIdle(message);
            }
        }

        protected virtual void GettingMessageIdle(string message)
        {
            if (message != enq)
            {
                LogVerbose(VerboseCategory.ProtocolState, "Ignoring data outside a session");
                return;
            }

            FullMessage = "";
            MessageFrame = "";
            Results = new List<LisResult>();
            Error = false;
            _sessionRejectionCount = 0;
            StructureValidator.Reset();
            Now = DateTime.Now;
            ProcessType = ProcessType.GettingMessage;
            ProcessPhase = ProcessPhase.Transfer;
            LogVerboseTimer("started", GetTimeoutSeconds());
            Timer.Start();
            SendAck();
        }

        protected virtual void GettingMessageTransfer(string message)
        {
            if (message == enq)
            {
                SendNAck();
                _sessionRejectionCount++;
                if (_sessionRejectionCount == 1)
                    LogMonitorWarning("Incoming request rejected - session in progress (subsequent rejections suppressed)");
                return;
            }

            if (message != eot)
            {
                Timer.Reset();
                PrepareMessage(message);
                return;
            }

            ProcessPhase = ProcessPhase.Termination;
            if (Error || FullMessage == "")
            {
                LogMonitorWarning("Session ended by device");
                SetToIdleMode();
                return;
            }

            if (!StructureValidator.TryFinalize(out var reason))
            {
                LogMonitorError("Message rejected - invalid structure: " + reason);
                LogDeviceMessage("REJECTED (structure: " + reason + "): " + FullMessage, LogDirection.In, Participant.Device);
                SendNAck();
                SetToIdleMode();
                return;
            }

            AnalyzeMessage();
            LogDeviceMessage(FullMessage, LogDirection.In, Participant.Device);

            if (RequestType == RequestType.Result)
            {
                if (Results.Count > 0)
                {
                    try
                    {
                        LogLISSaving(Results.Count);
                        SaveLisResults(Results);
                    }
                    catch (LISConnectionException ex)
                    {
                        LogLISError("results not saved", ex);
                    }
                    catch (Exception ex)
                    {
                        LogMonitorError("Processing error: " + ex.Message);
                    }
                }
                LogSessionComplete();
                SetToIdleMode();
            }
            else if (RequestType == RequestType.Order)
            {
                SendOrder();
            }
            else
            {
                SetToIdleMode();
            }
        }

        /// <summary>
        /// Answers the query of the message just received with the LIS order for BarCode; the
        /// order goes out after ENQ, and an empty order answers a LIS failure.
        /// </summary>
        private void SendOrder()
        {
            if (RequestInformationStatusCode == "A")
            {
                RequestInformationStatusCode = "";
                GetMonitorTemplates().LogOrderCanceled("device");
                SetToIdleMode();
                return;
            }

            try
            {
                LogRequestingOrderFromLIS();
                var order = GetLisOrder(BarCode);
                LogOrderDetails(order);
                LogPreparingOrderMessage();
                OrderMessage = PrepareOrderMessage(order);
                if (OrderMessage.Count == 0)
                {
                    LogMonitorWarning("No tests to send to device");
                    SetToIdleMode();
                    return;
                }

                LogOrderSentToDevice();
                StartSending();
            }
            catch (LISConnectionException ex)
            {
                LogLISError("order retrieval", ex);
                SendEmptyOrder();
            }
            catch (Exception ex)
            {
                LogSessionFailed(BarCode, ex.Message);
                SendEmptyOrder();
            }
        }

        private void StartSending()
        {
            ProcessType = ProcessType.SendingOrder;
            ProcessPhase = ProcessPhase.Establishment;
            Retry = 0;
            Timer.Start();
            SendEnq();
        }

        /// <summary>
        /// Takes one chunk of a frame. A complete frame with a good checksum is acknowledged and its
        /// text added to FullMessage; a bad one is NAKed, so the device resends it.
        /// </summary>
        protected virtual void PrepareMessage(string message)
        {
            MessageFrame += message;
            var start = MessageFrame.IndexOf(stx, StringComparison.Ordinal);
            if (start < 0)
            {
                // Line ends or noise between frames.
                MessageFrame = "";
                return;
            }

            var end = MessageFrame.IndexOfAny(FrameEnds, start);
            if (end < 0 || MessageFrame.Length < end + 4)
                return;

            var frame = MessageFrame.Substring(start + 1, end - start);
            var checksum = MessageFrame.Substring(end + 1, 2);
            var terminated = MessageFrame[end + 3] == '\r';
            MessageFrame = "";

            if (!terminated || frame.Length < 2 || !char.IsDigit(frame[0])
                || !string.Equals(CalculateCheckSum(MessageEncoding.GetBytes(frame)), checksum, StringComparison.OrdinalIgnoreCase))
            {
                LogMonitorWarning($"Frame {frame[..1]} rejected (checksum {checksum}) - NAK sent");
                SendNAck();
                return;
            }

            if (AcceptPayload(frame[1..^1]))
                SendAck(frame[^1] == etxDec);
        }

        /// <summary>
        /// Adds a frame's text to FullMessage through the structure validator: a chunk that breaks
        /// the record structure flags Error and is NAKed; a retransmitted result is not added twice.
        /// </summary>
        protected bool AcceptPayload(string payload, bool stripNull = true)
        {
            if (stripNull)
                payload = payload.Replace("\0", "");

            if (!StructureValidator.TryAcceptChunk(payload, out var reason, out var duplicate))
            {
                Error = true;
                LogMonitorError("Message rejected - invalid structure: " + reason);
                SendNAck();
                return false;
            }

            if (!duplicate)
                FullMessage += payload;
            return true;
        }

        /// <summary>
        /// Sum of the bytes modulo 256 as two upper-case hex digits; a leading STX is not counted.
        /// </summary>
        protected string CalculateCheckSum(byte[] frame)
        {
            var sum = 0;
            for (var i = frame.Length > 0 && frame[0] == 2 ? 1 : 0; i < frame.Length; i++)
                sum += frame[i];
            return (sum % 256).ToString("X2");
        }

        protected void SendEnq() => SendMessage(new EvaluatorMessageEventArgs(enq));

        protected void SendNAck() => SendMessage(new EvaluatorMessageEventArgs(nack));

        protected void SendEot() => SendMessage(new EvaluatorMessageEventArgs(eot));

        protected void SendAck(bool lastFrame = false)
        {
            if (lastFrame && DelayLastAck > 0)
                Thread.Sleep(DelayLastAck);
            SendMessage(new EvaluatorMessageEventArgs(ack));
        }

        /// <summary>
        /// Returns to the neutral state: no session, no buffers, timer stopped.
        /// </summary>
        protected virtual void SetToIdleMode()
        {
            RequestType = RequestType.None;
            BarCode = "";
            InstrumentSpecimen = "";
            DeviceSampleType = "";
            FullMessage = "";
            MessageFrame = "";
            CurrentFrame = "";
            ProcessType = ProcessType.None;
            ProcessPhase = ProcessPhase.Idle;
            Results = new List<LisResult>();
            OrderMessage = new Queue<string>();
            Error = false;
            Retry = 0;
            _sessionRejectionCount = 0;
            Timer.Stop();
            StructureValidator.Reset();
            CurrentUsedTest = null;
            ClearProcessedTests();
            ResetSession();
        }

        #endregion

        #region Record layer

        protected virtual void AnalyzeMessage()
        {
            foreach (var record in FullMessage.Split('\r', StringSplitOptions.RemoveEmptyEntries))
            {
                var recordType = GetRecordType(record);
                LogVerbose(VerboseCategory.DataParsing, "Processing record type: " + recordType);
                if (recordType == "Q")
                {
                    BarCode = GetQuerySampleNumber(record);
                    InstrumentSpecimen = GetOrderInstrumentSpecimen(record);
                    DeviceSampleType = GetOrderSampleType(record);
                    RequestType = RequestType.Order;
                    StartSessionFor(SessionType.Order);
                    LogOrderRequest(BarCode);
                }
                else if (recordType == "O")
                {
                    BarCode = GetOrderSampleNumber(record);
                    RequestType = RequestType.Result;
                    StartSessionFor(SessionType.Result);
                    LogResultsReceived(BarCode);
                }
                else if (recordType == "R")
                {
                    try
                    {
                        var result = GetResult(record);
                        if (!string.IsNullOrEmpty(result.ResultValue) && result.CanSave)
                        {
                            Results.Add(new LisResult
                            {
                                SampleNumber = BarCode,
                                TestCode = result.LisTestCode,
                                SubTestCode = result.LisSubTestCode,
                                Result = result.ResultValue
                            });
                            LogTestResult(result.DeviceTestCode ?? "", result.TestName, result.ResultValue, "", result.DeviceSubTestCode);
                        }
                        else
                        {
                            var reason = string.IsNullOrEmpty(result.ResultValue) ? "empty value"
                                : !string.IsNullOrEmpty(result.SkipReason) ? result.SkipReason : "not mapped";
                            LogTestIgnored(result.DeviceTestCode ?? "", result.TestName, reason, result.DeviceSubTestCode, result.ResultValue ?? "");
                        }
                    }
                    catch (Exception ex)
                    {
                        LogMonitorError("Result processing error: " + ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Records of one sample share a session; a new sample number starts a new one.
        /// </summary>
        private void StartSessionFor(SessionType sessionType)
        {
            if (!string.IsNullOrEmpty(SessionId) && BarCode == CurrentBarCode)
                return;
            StartSession(BarCode, sessionType);
            LogSessionStart();
        }

        /// <summary>
        /// The record type letter: the first field, without a leading LF or frame number.
        /// </summary>
        protected string GetRecordType(string record)
        {
            var type = record.Split('|')[0].TrimStart('\n', '\x02');
            return type.Length > 1 && char.IsDigit(type[0]) ? type[1..] : type;
        }

        private static string Field(string record, int field, int component = -1)
        {
            var fields = record.Split('|');
            if (fields.Length <= field) return "";
            if (component < 0) return fields[field].Trim();
            var components = fields[field].Split('^');
            return components.Length > component ? components[component].Trim() : "";
        }

        /// <summary>
        /// O field 3 (Specimen ID), else field 4 (Instrument Specimen ID).
        /// </summary>
        protected virtual string GetOrderSampleNumber(string message)
        {
            var sampleNumber = Field(message, 2, 0);
            return sampleNumber != "" ? sampleNumber : Field(message, 3, 0);
        }

        /// <summary>
        /// Q field 3 (Starting Range ID), component 2 (specimen ID); also keeps field 13.
        /// </summary>
        protected virtual string GetQuerySampleNumber(string message)
        {
            RequestInformationStatusCode = Field(message, 12);
            var sampleNumber = Field(message, 2, 1);
            return sampleNumber != "" ? sampleNumber : Field(message, 2, 0);
        }

        /// <summary>
        /// The Starting Range ID components after the specimen ID, echoed back in the order.
        /// </summary>
        protected virtual string GetOrderInstrumentSpecimen(string message)
        {
            var components = Field(message, 2).Split('^');
            return components.Length > 2 ? string.Join("^", components[2..]) : "";
        }

        protected virtual string GetOrderSampleType(string message)
        {
            return "";
        }

        /// <summary>
        /// R field 3 (Universal Test ID) component 4 is the device code, field 4 the value.
        /// </summary>
        protected virtual Result GetResult(string record)
        {
            var deviceCode = Field(record, 2, 3);
            var value = Field(record, 3);
            LogVerboseParsing("R", "Field2_Component3_TestCode", deviceCode);
            LogVerboseParsing("R", "Field3_ResultValue", value);
            return ProcessDeviceResult(deviceCode, value, BarCode);
        }

        protected virtual string GetHeaderRecord()
        {
            return $"H|\\^&|||{HostName}|||||{DeviceName}||P|1|{DateTime.Now:yyyyMMddHHmmss}{cr}";
        }

        protected virtual string GetPatientRecord(Patient patient)
        {
            return $"P|1|{patient.ID}|||{patient.Name.Trim().Replace(' ', '^')}||{patient.DateOfBirth}|{patient.Sex.ToString().Trim('\0')}{cr}";
        }

        protected virtual string GetTerminationRecord()
        {
            return "L|1|N" + cr;
        }

        protected virtual string FormatTestsForPayload(OrderTestResolutionResult resolution, LisOrder order)
        {
            return string.Join("\\", resolution.TestsToSend.Select(t => "^^^" + t.Code));
        }

        protected virtual string BuildOrderRecord(OrderTestResolutionResult resolution, LisOrder order, string formattedTestPayload)
        {
            return OrderRecord(1, resolution, order, formattedTestPayload);
        }

        protected virtual string BuildOrderRecords(OrderTestResolutionResult resolution, LisOrder order)
        {
            return BuildOrderRecord(resolution, order, FormatTestsForPayload(resolution, order));
        }

        protected virtual string BuildSingleTestRecord(TestData test, OrderTestResolutionResult resolution, LisOrder order, int sequenceNumber)
        {
            return OrderRecord(sequenceNumber, resolution, order, "^^^" + test.Code);
        }

        /// <summary>
        /// One O record per test, numbered from 1.
        /// </summary>
        protected string BuildMultiRecordOutput(OrderTestResolutionResult resolution, LisOrder order)
        {
            var sequence = 1;
            return string.Concat(resolution.TestsToSend.Select(test => BuildSingleTestRecord(test, resolution, order, sequence++)));
        }

        /// <summary>
        /// A LIS2-A2 order record: specimen, instrument specimen, tests, priority, requested date,
        /// action code N, specimen descriptor and report type O.
        /// </summary>
        private string OrderRecord(int sequence, OrderTestResolutionResult resolution, LisOrder order, string tests)
        {
            return $"O|{sequence}|{order.SampleNumber}|{InstrumentSpecimen}|{tests}|{resolution.Priority}|{order.TransactionDate}"
                + $"|||||N||||{resolution.SampleType}||||||||||O{cr}";
        }

        protected virtual string GetOrderRecord(LisOrder order)
        {
            return GetOrderRecord(order, out _);
        }

        protected virtual string GetOrderRecord(LisOrder order, out List<TestData> testsToSend)
        {
            var resolution = ResolveOrderTests(order, Analyzer.SupportedDeviceID, Analyzer.TestListID, GetResolutionOptions(order));
            ProcessedTests.AddRange(resolution.ProcessedLisTests);
            testsToSend = resolution.TestsToSend;
            return testsToSend.Count == 0 ? "" : BuildOrderRecords(resolution, order);
        }

        /// <summary>
        /// The framed order message H, P, O..., L; an empty queue when no test maps to the device.
        /// </summary>
        protected virtual Queue<string> PrepareOrderMessage(LisOrder lisOrder)
        {
            var message = GetHeaderRecord() + GetPatientRecord(lisOrder.Patient);
            var orderRecords = GetOrderRecord(lisOrder, out var testsToSend);
            if (testsToSend.Count == 0)
                return new Queue<string>();

            message += orderRecords + GetTerminationRecord();
            LogDeviceMessage(message, LogDirection.Out, Participant.Device);
            LogTestsToSend(testsToSend);
            return FrameMessage(message);
        }

        /// <summary>
        /// Answers a query with no order: H (+P) + L, sent after ENQ.
        /// </summary>
        protected virtual void SendEmptyOrder(LisOrder? lisOrder = null)
        {
            var message = GetHeaderRecord() + (lisOrder != null ? GetPatientRecord(lisOrder.Patient) : "") + GetTerminationRecord();
            LogDeviceMessage(message, LogDirection.Out, Participant.Device);
            ClearProcessedTests();
            OrderMessage = FrameMessage(message);
            StartSending();
        }

        /// <summary>
        /// Cuts a message into frames "STX fn text ETB|ETX checksum CR LF", fn running 1..7, 0, 1...;
        /// by record when UseRecordLevelSplitting, each piece at most CustomMaxFrameSize (200) long.
        /// </summary>
        protected Queue<string> FrameMessage(string message)
        {
            var maxSize = CustomMaxFrameSize ?? 200;
            var blocks = UseRecordLevelSplitting
                ? message.Split('\r', StringSplitOptions.RemoveEmptyEntries).Select(r => r + cr).ToList()
                : new List<string> { message };
            var frames = new Queue<string>();
            var pieces = blocks.SelectMany(block => block.Chunk(maxSize).Select((c, i) => (Text: new string(c), Last: (i + 1) * maxSize >= block.Length))).ToList();
            for (var i = 0; i < pieces.Count; i++)
            {
                var end = pieces[i].Last || UseEtxOnlyForAllFrames ? etxDec : etbDec;
                var frame = (i + 1) % 8 + pieces[i].Text + (char)end;
                frames.Enqueue(stx + frame + CalculateCheckSum(MessageEncoding.GetBytes(frame)) + cr + lf);
            }
            return frames;
        }

        #endregion
    }
}
