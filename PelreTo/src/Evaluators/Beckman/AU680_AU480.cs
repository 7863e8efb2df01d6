/*
 * Handles both directions of an STX/ETX framed text exchange with one analyzer. Fragments are
 * buffered until one ends in CR, then stripped of their framing and dispatched on their first two
 * characters. An "R " request is acknowledged, looked up in the LIS and answered with a single
 * order frame, and a later whole-message ACK or NACK confirms it or triggers a resend. A "D "
 * message is acknowledged, split into fixed-width result blocks and saved to the LIS. BarCode,
 * CurrentFrame, Retry, Results and the buffers carry state between calls until SetToIdleMode
 * clears them.
 */
using System;
using System.Collections.Generic;
using PelreTo.DatabaseLayer.Models;
using PelreTo.Enums.Logging;
using PelreTo.LisLayer.Exceptions;
using PelreTo.LisLayer.Models;
using PelreTo.Models;
using PelreTo.Models.AppEventArgs;

namespace PelreTo.Evaluators.Beckman
{
    /// <summary>
    /// One instance keeps per-conversation state in the properties below, so messages must reach it
    /// in arrival order.
    /// </summary>
    internal class AU680_AU480 : Evaluator
    {
        /// <summary>
        /// These are compared against whole incoming messages, so an ACK or NAK is recognized only
        /// when it arrives alone as a one-character message.
        /// </summary>
        protected readonly string stx = char.ConvertFromUtf32(2);
        protected readonly string etx = char.ConvertFromUtf32(3);
        protected readonly string ack = char.ConvertFromUtf32(6);
        protected readonly string nack = char.ConvertFromUtf32(21);
        protected readonly string space = char.ConvertFromUtf32(32);
        /// <summary>
        /// The sample id occupies characters 13 to 32 of a cleaned request or result message, so
        /// both parsers need a cleaned message of at least 33 characters.
        /// </summary>
        protected const int SAMPLE_ID_SIZE = 20;
        protected readonly int stxDec = 2;
        protected readonly int etxDec = 3;
        /// <summary>
        /// With Retry starting at 0, NACKs number one to three each cause a resend and the fourth
        /// gives up, so a frame is transmitted at most four times.
        /// </summary>
        protected const int MAX_RETRY = 3;

        /// <summary>
        /// A non-empty value is what makes ProcessAck treat an incoming ACK as confirmation of an
        /// order for this sample.
        /// </summary>
        protected string BarCode { get; set; } = "";
        /// <summary>
        /// Holds the last order frame sent so that ProcessNack can resend it unchanged.
        /// </summary>
        protected string CurrentFrame { get; set; } = "";
        /// <summary>
        /// Collects fragments across calls until a fragment ending in CR completes the frame.
        /// </summary>
        public string FullMessage { get; set; } = "";
        
        /// <summary>
        /// PrepareOrderMessage returns a queue holding one frame, and the request branch dequeues
        /// exactly one.
        /// </summary>
        public Queue<string> OrderMessage { get; set; } = new();
        
        /// <summary>
        /// Replaced with a fresh list at the start of each result message, so results never carry
        /// over between samples.
        /// </summary>
        protected List<LisLayer.Models.LisResult> Results { get; set; } = new();

        public AU680_AU480(Analyzer analyzer) : base(analyzer, false)
        {
            LogVerbose(VerboseCategory.SessionLifecycle, "Beckman AU680/AU480 evaluator initialized (bidirectional STX/ETX/ACK protocol with retry logic and order sending)");
        }

        protected override int GetTimeoutSeconds()
        {
            return 60;
        }

        /// <summary>
        /// Counts resends of CurrentFrame and returns to 0 only in SetToIdleMode.
        /// </summary>
        protected int Retry { get; set; }
        protected DateTime Now { get; set; }

        protected override void Eval(string message)
        {
            GettingMessage(message);
        }

        // Bidirectional implementation with ACK handling, retry logic, and order sending
        protected virtual void GettingMessage(string message)
        {
            // ACK and NACK are checked before the CR test. An empty message makes the CR test's
            // Substring throw outside the try below, so no NACK is sent for it.
            LogVerbose(VerboseCategory.DataReceived, $"Beckman AU680/AU480 - Received message (length: {message.Length})");
            
            // Handle ACK/NACK responses
            if (message == nack)
            {
                LogVerbose(VerboseCategory.ProtocolState, "Beckman AU680/AU480 - NACK received from device");
                ProcessNack();
                return;
            }
            
            if (message == ack)
            {
                LogVerbose(VerboseCategory.ProtocolState, "Beckman AU680/AU480 - ACK received from device");
                ProcessAck();
                return;
            }
            
            // Handle incoming data/order messages
            if (message.Substring(message.Length - 1, 1) != "\r")
            {
                // No reply is sent for a partial fragment. The next fragment ending in CR triggers
                // processing of the whole buffer.
                LogVerbose(VerboseCategory.ProtocolState, "Beckman AU680/AU480 - Message fragment received (no CR), accumulating");
                FullMessage += message;
                LogVerbose(VerboseCategory.DataParsing, $"Beckman AU680/AU480 - Accumulated message length: {FullMessage.Length}");
            }
            else
            {
                LogVerbose(VerboseCategory.ProtocolState, "Beckman AU680/AU480 - CR detected, message complete");
                // The frame is taken to end in ETX followed by CR, so the last two characters of the
                // accumulated buffer are dropped together, even when they arrived in separate
                // fragments. Anything that arrived in earlier fragments is kept in front.
                string received = FullMessage + message;
                // A received text of a lone CR gives a length of -1 here and throws before the
                // try, so it also gets no NACK.
                FullMessage = received.Substring(0, received.Length - 2);
                string cleanMessage = FullMessage.Substring(1, FullMessage.Length - 1);
                LogVerbose(VerboseCategory.DataParsing, $"Beckman AU680/AU480 - Clean message extracted (length: {cleanMessage.Length})");
                
                // The buffer is cleared before parsing, so an exception below cannot leave stale
                // text to be prepended to the next frame.
                FullMessage = "";
                
                try
                {
                    // Handle protocol noise (device status requests)
                    if (cleanMessage == "DB" || cleanMessage == "RB" || 
                        cleanMessage == "RE" || cleanMessage == "DE")
                    {
                        // These four bare codes get an ACK and nothing else.
                        LogVerbose(VerboseCategory.ProtocolState, $"Beckman AU680/AU480 - Protocol noise received ({cleanMessage}), sending ACK");
                        SendAck();
                        return;
                    }
                    
                    // A cleaned message shorter than two characters throws here inside the try and
                    // is answered with NACK. Types other than "R " and "D " fall through with no
                    // reply at all.
                    var messageType = cleanMessage.Substring(0, 2);
                    LogVerbose(VerboseCategory.DataParsing, $"Beckman AU680/AU480 - Message type: '{messageType}'");
                    
                    if (messageType == "R ")
                    {
                        // The ACK goes out before the LIS lookup. The order frame follows
                        // immediately, and completion is only recorded when the device's ACK
                        // reaches ProcessAck.
                        LogVerbose(VerboseCategory.OrderRequest, "Beckman AU680/AU480 - Processing Order Request message");
                        LogVerbose(VerboseCategory.DataSending, "Beckman AU680/AU480 - Sending ACK");
                        SendAck();
                        GettingRequestMessage(cleanMessage);
                        // GettingRequestMessage assigns OrderMessage on its normal path and on
                        // both fallback paths, so a single frame is there to dequeue unless
                        // building it threw.
                        CurrentFrame = OrderMessage.Dequeue();
                        LogVerbose(VerboseCategory.DataSending, "Beckman AU680/AU480 - Sending order message to device");
                        LogOrderSentToDevice();
                        // The CR and LF are added only for the log. The frame actually sent
                        // already ends in ETX and CR.
                        LogDeviceMessage((CurrentFrame + "\r\n"), LogDirection.Out, Participant.Device);
                        SendMessage(new EvaluatorMessageEventArgs(CurrentFrame, ""));
                    }
                    else if (messageType == "D ")
                    {
                        // The ACK is sent before parsing, so if parsing then throws, the catch
                        // below sends a NACK after that ACK.
                        LogVerbose(VerboseCategory.ResultProcessing, "Beckman AU680/AU480 - Processing Result message");
                        LogVerbose(VerboseCategory.DataSending, "Beckman AU680/AU480 - Sending ACK");
                        SendAck();
                        GettingResultMessage(cleanMessage);
                        // BarCode and Results stay populated after saving. They are replaced by
                        // the next message or cleared only when SetToIdleMode runs.
                        SaveResults();
                    }
                }
                catch (Exception ex)
                {
                    // This catches the Substring range errors raised by short or malformed
                    // messages in either parser, as well as any other failure, and answers with
                    // NACK.
                    LogVerbose(VerboseCategory.ErrorRecovery, $"Beckman AU680/AU480 - Error processing message: {ex.Message}");
                    LogMonitorError($"Error processing message: {ex.Message}");
                    LogVerbose(VerboseCategory.DataSending, "Beckman AU680/AU480 - Sending NACK");
                    SendNAck();
                }
            }
        }

        // Process ACK from device, complete ORDER transmission and reset to idle
        private void ProcessAck()
        {
            LogVerbose(VerboseCategory.ProtocolState, "Beckman AU680/AU480 - Processing ACK from device");

            // An ACK that arrives while no order is pending skips the LIS update and only resets
            // state.
            if (BarCode != "")
            {
                LogVerbose(VerboseCategory.OrderRequest, $"Beckman AU680/AU480 - Order successfully transmitted for sample {BarCode}");

                try
                {
                    LogMonitorSuccess("Order sent to device");
                    LogDeviceMessage(("<ACK>"), LogDirection.In, Participant.Device);
                    // ProcessedTests was filled by PrepareOrderMessage for this order, so only the
                    // tests that were actually resolved are marked processed.
                    SetLisOrderProcessed(BarCode, ProcessedTests);
                    LogSystem($"Session ended: ORDER completed successfully for sample {BarCode}", LogLevel.INFO);
                }
                catch (LisLayer.Exceptions.LISConnectionException ex)
                {
                    LogMonitorError(ex.ToMonitorMessage());
                }
                catch (Exception)
                {
                    LogMonitorError("Unknown error occurred");
                }
            }
            
            LogVerbose(VerboseCategory.ProtocolState, "Beckman AU680/AU480 - Resetting to idle mode");
            // The reset runs even when the LIS update above failed, so a failed confirmation is
            // not retried.
            SetToIdleMode();
        }

        // Process NACK from device, retry transmission or fail after max retries
        private void ProcessNack()
        {
            LogVerbose(VerboseCategory.ErrorRecovery, $"Beckman AU680/AU480 - Processing NACK from device (retry count: {Retry})");
            
            // Trace: Retry values 0, 1 and 2 resend and become 1, 2 and 3, and a NACK arriving at
            // 3 takes the else branch.
            if (Retry < MAX_RETRY)
            {
                LogVerbose(VerboseCategory.ErrorRecovery, $"Beckman AU680/AU480 - Retrying transmission (attempt {Retry + 1}/{MAX_RETRY})");
                LogRetry(Retry + 1, MAX_RETRY, "Device sent NACK");
                LogDeviceMessage($"<NACK> - Retry attempt {Retry + 1}/{MAX_RETRY}", LogDirection.In, Participant.Device);
                LogSystem($"Device NACK - Retry attempt {Retry + 1}/{MAX_RETRY} for sample {BarCode}", "WARNING");
                LogVerbose(VerboseCategory.DataSending, "Beckman AU680/AU480 - Resending current frame");
                SendMessage(new EvaluatorMessageEventArgs(CurrentFrame, ""));
                // The increment comes after the send, which is why the log lines above report
                // Retry + 1 as the current attempt number.
                Retry++;
            }
            else
            {
                LogVerbose(VerboseCategory.ErrorRecovery, $"Beckman AU680/AU480 - Max retries reached ({MAX_RETRY}), transmission failed");
                LogMonitorError($"❌ Max retry attempts reached ({MAX_RETRY}/{MAX_RETRY}) - Order transmission FAILED");
                LogDeviceMessage($"ERROR: Max retry attempts reached ({MAX_RETRY}/{MAX_RETRY}) - Order transmission failed", LogDirection.In, Participant.Device);
                LogSystem($"Max retry attempts reached for sample {BarCode} - ORDER failed", "ERROR");
                LogVerbose(VerboseCategory.ProtocolState, "Beckman AU680/AU480 - Resetting to idle mode after max retries");
                // Giving up does not mark the order processed in the LIS. SetToIdleMode discards
                // the frame and its processed tests.
                SetToIdleMode();
            }
        }

        // Parse result message, extract test results, create LisResult objects
        protected virtual void GettingResultMessage(string message)
        {
            LogVerbose(VerboseCategory.ResultProcessing, "Beckman AU680/AU480 - Parsing result message");
            LogVerbose(VerboseCategory.DataParsing, "Beckman AU680/AU480 - Extracting sample ID (position 13, length 20)");

            // Throws when the cleaned message is shorter than 33 characters. The exception reaches
            // GettingMessage's catch and produces a NACK.
            var barCode = message.Substring(13, SAMPLE_ID_SIZE).Trim();
            BarCode = barCode.Trim();
            LogVerboseParsing("Position13", "SampleNumber", BarCode);
            // Starts a result session, which supplies the SessionId written in the next log line.
            StartSession(BarCode, SessionType.Result);
            LogDeviceMessage($"RESULT process started for sample {BarCode} (SessionId: {SessionId})", LogDirection.In, Participant.Device);
            LogSystem($"Session started: RESULT processing for sample {BarCode}", LogLevel.INFO);
            LogDeviceMessage(message + "\r\n", LogDirection.In, Participant.Device);
            LogOrderRequest(BarCode);
            
            LogVerbose(VerboseCategory.DataParsing, "Beckman AU680/AU480 - Extracting result data (position 38 onwards)");
            // Result blocks start at index 38, so a message shorter than 38 characters throws
            // here.
            var range = message.Substring(38, message.Length - 38);
            LogVerbose(VerboseCategory.ResultProcessing, "Beckman AU680/AU480 - Processing test results (12-char blocks)");
            Results = new List<LisLayer.Models.LisResult>();
            
            while (range != "")
            {
                string frame = range.Substring(0, 12);
                range = range.Substring(14, range.Length - 14);

                // GetResult runs before the inner try, so its exceptions also abort the whole
                // message rather than skipping one block.
                Models.Result result = GetResult(frame);
                try
                {
                    // Only values that the mapping allows to be saved become LisResults, and
                    // everything else is logged as ignored.
                    if (result.ResultValue != null && result.CanSave)
                    {
                        LisResult lisResult = new LisResult()
                        {
                            SampleNumber = BarCode,
                            TestCode = result.LisTestCode,
                            SubTestCode = result.LisSubTestCode,
                            Result = result.ResultValue
                        };
                        Results.Add(lisResult);
                        LogTestResult(result.DeviceTestCode ?? "", result.TestName, result.ResultValue, "", result.DeviceSubTestCode);
                    }
                    else
                    {
                        // A null or empty value is reported as "empty value". Any other value
                        // rejected by CanSave is reported as "not mapped".
                        string reason = string.IsNullOrEmpty(result.ResultValue) ? "empty value" : "not mapped";
                        LogTestIgnored(result.DeviceTestCode ?? "", result.TestName, reason, result.DeviceSubTestCode, result.ResultValue ?? "");
                    }
                }
                catch (Exception ex)
                {
                    LogMonitorError($"Result processing error: {ex.Message}");
                }
            }
            
            LogVerbose(VerboseCategory.ResultProcessing, $"Beckman AU680/AU480 - Parsed {Results.Count} valid result(s)");
        }

        // Get test result by calling base Evaluator method with validation
        protected virtual Models.Result GetResult(string message)
        {
            // The first three characters are the test code and the rest is the value, both
            // trimmed. Example: " 12    4.56 " gives code "12" and value "4.56".
            var testCode = message.Substring(0, 3).Trim();
            var result = message.Substring(3, message.Length - 3).Trim();
            
            LogVerboseParsing("Position0", "TestCode", testCode);
            LogVerboseParsing("Position3", "ResultValue", result);
            
            // Relies on BarCode having been set by GettingResultMessage before the loop.
            return ProcessDeviceResult(testCode, result, BarCode, "");
        }

        // Save results to LIS with error handling
        protected virtual void SaveResults()
        {
            // LIS failures are caught here rather than rethrown, so GettingMessage does not send a
            // NACK after the ACK already sent for this message.
            if (Results.Count > 0)
            {
                LogVerbose(VerboseCategory.ResultProcessing, $"Beckman AU680/AU480 - Saving {Results.Count} result(s) to LIS");
                try
                {
                    LogLISSaving(Results.Count);
                    SaveLisResults(Results);
                    LogSystem($"Session ended: RESULT completed successfully for sample {BarCode}", LogLevel.INFO);
                }
                catch (LisLayer.Exceptions.LISConnectionException ex)
                {
                    LogMonitorError(ex.ToMonitorMessage());
                }
                catch (Exception)
                {
                    LogMonitorError("Unknown error occurred");
                }
            }
            else
            {
                LogVerbose(VerboseCategory.ValidationCheck, "Beckman AU680/AU480 - No results to save");
                GetMonitorTemplates().LogNoValidResults("");
            }
        }

        // Parse order request message, fetch order from LIS
        protected virtual void GettingRequestMessage(string message)
        {
            LogVerbose(VerboseCategory.OrderRequest, "Beckman AU680/AU480 - Parsing order request message");
            LogVerbose(VerboseCategory.DataParsing, "Beckman AU680/AU480 - Extracting sample ID (position 13, length 20)");

            // Request messages use the same sample id position as result messages.
            var barCode = message.Substring(13, SAMPLE_ID_SIZE).Trim();
            BarCode = barCode.Trim();
            LogVerboseParsing("Position13", "SampleNumber", BarCode);
            StartSession(BarCode, SessionType.Order);
            LogDeviceMessage($"ORDER process started for sample {BarCode} (SessionId: {SessionId})", LogDirection.In, Participant.Device);
            LogSystem($"Session started: ORDER processing for sample {BarCode}", LogLevel.INFO);
            LogOrderRequest(BarCode);
            LogDeviceMessage(message + "\r\n", LogDirection.In, Participant.Device);

            LisOrder lisOrder;
            string rackAndSampleInfo;

            try
            {
                LogVerbose(VerboseCategory.OrderRequest, $"Beckman AU680/AU480 - Requesting order from LIS for sample {BarCode}");
                lisOrder = GetLisOrder(BarCode, false);
                LogVerbose(VerboseCategory.DataParsing, "Beckman AU680/AU480 - Extracting rack and sample info (position 2 onwards)");
                // Everything after the two-character type is kept, including the sample id field,
                // and echoed back in the order frame.
                rackAndSampleInfo = message[2..];
                LogVerbose(VerboseCategory.OrderParsing, "Beckman AU680/AU480 - Building order message");
                OrderMessage = PrepareOrderMessage(lisOrder, rackAndSampleInfo);
            }
            catch (LisLayer.Exceptions.LISConnectionException ex)
            {
                LogDeviceMessage("ERROR: LIS connection failed during order retrieval", LogDirection.Out, Participant.LIS);
                LogSystem($"GetOrderBySampleNumber Error: {ex.ToMonitorMessage()} (Device: {Analyzer.Name}, Sample: {BarCode})", "ERROR");
                LogLISError("order retrieval", ex);
                // When the lookup fails, a test-less Serum order is built so that the device still
                // receives a reply frame. Both catch blocks do the same.
                var emptyOrder = new LisOrder { SampleNumber = BarCode, Tests = new List<string>(), Patient = new LisLayer.Models.LIS.Patient { ID = "", Name = "" }, SampleType = "Serum" };
                rackAndSampleInfo = message[2..];
                OrderMessage = PrepareOrderMessage(emptyOrder, rackAndSampleInfo);
                LogMonitorWarning("No order available");
            }
            catch (Exception ex)
            {
                LogDeviceMessage("ERROR: Failed to GetOrderBySampleNumber - " + ex.Message, LogDirection.Out, Participant.LIS);
                LogSystem($"GetOrderBySampleNumber Error: {ex.Message} (Device: {Analyzer.Name}, Sample: {BarCode})", "ERROR");
                LogMonitorError($"Processing error: {ex.Message}");
                var emptyOrder = new LisOrder { SampleNumber = BarCode, Tests = new List<string>(), Patient = new LisLayer.Models.LIS.Patient { ID = "", Name = "" }, SampleType = "Serum" };
                rackAndSampleInfo = message[2..];
                OrderMessage = PrepareOrderMessage(emptyOrder, rackAndSampleInfo);
                LogMonitorWarning("No order available");
            }
        }

        // Prepare order message frame with device-specific format
        protected virtual Queue<string> PrepareOrderMessage(LisOrder lisOrder, string rackAndSampleInfo)
        {
            LogVerbose(VerboseCategory.OrderParsing, "Beckman AU680/AU480 - Preparing order message frame");
            
            Queue<string> Message = new Queue<string>();
            // "Serum" maps to a space and "Urine" maps to 'U'. Any other value, including null,
            // maps to 'W'.
            char RequestType = lisOrder.SampleType == "Serum" ? ' ' : lisOrder.SampleType == "Urine" ? 'U' : 'W';
            LogVerbose(VerboseCategory.OrderParsing, $"Beckman AU680/AU480 - Sample type: {lisOrder.SampleType} ? type code: '{RequestType}'");

            char[] rackAndSampleInfoChars = rackAndSampleInfo.ToCharArray();
            // Index 6 here is index 8 of the cleaned message. A rackAndSampleInfo shorter than 7
            // characters throws, and the fallback rebuild in GettingRequestMessage would hit the
            // same error.
            rackAndSampleInfoChars[6] = RequestType;
            rackAndSampleInfo = new string(rackAndSampleInfoChars);

            // The frame is STX, "S ", the echoed request text, four spaces, "E", one 3-character
            // field per test, then ETX and CR.
            string messageFrame = stx + "S " + rackAndSampleInfo;
            string emptyHeader = new string(' ', 4);
            messageFrame += emptyHeader;
            string emptyOrders = "E";
            messageFrame += emptyOrders;
            
            var resolution = ResolveOrderTests(lisOrder, Analyzer.SupportedDeviceID!, Analyzer.TestListID);
            // Appends rather than replaces, and ProcessedTests is emptied only by
            // ClearProcessedTests in SetToIdleMode.
            ProcessedTests.AddRange(resolution.ProcessedLisTests);

            LogVerbose(VerboseCategory.OrderParsing, $"Beckman AU680/AU480 - Adding {resolution.TestsToSend.Count} test(s) to order message");
            foreach (var test in resolution.TestsToSend)
            {
                // Codes are right-aligned in three characters, for example "5" becomes "  5".
                // Longer codes are not truncated and would shift the following fields.
                string testCode = (test.Code ?? string.Empty).PadLeft(3, ' ');
                messageFrame += testCode;
            }
            
            messageFrame += etx + "\r";
            LogVerbose(VerboseCategory.OrderParsing, $"Beckman AU680/AU480 - Order message prepared with {ProcessedTests.Count} test(s)");
            
            Message.Enqueue(messageFrame);
            return Message;
        }

        protected virtual void SendAck()
        {
            SendMessage(new EvaluatorMessageEventArgs(ack, ""));
        }

        protected virtual void SendNAck()
        {
            SendMessage(new EvaluatorMessageEventArgs(nack, ""));
        }

        // Reset to idle mode, clear session data and processed tests
        protected virtual void SetToIdleMode()
        {
            // Runs after an order has been confirmed by ACK or has run out of retries. It clears
            // every field the protocol uses, so the next message starts a fresh exchange.
            BarCode = "";
            OrderMessage = new Queue<string>();
            Results = new List<LisResult>();
            Retry = 0;
            FullMessage = "";
            CurrentFrame = "";
            ClearProcessedTests();
            ResetSession();
        }
    }
}
