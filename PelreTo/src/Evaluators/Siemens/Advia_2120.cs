namespace PelreTo.Evaluators.Siemens;

using LisLayer.Exceptions;
using PelreTo.LisLayer.Models;
using PelreTo.Models.AppEventArgs;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using DatabaseLayer.Models;
using PelreTo.Enums.Device.Advia2120;
using PelreTo.Enums.Logging;

internal class Advia_2120 : Evaluator, IGroupResultSupport
{
    // Timer interval
    private const int TimerTimeout = 20;

    protected DateTime Now { get; set; }

    /// <summary>
    /// Character code of the sequence character carried at position one of every frame and sent
    /// alone as the ACK. It starts at 48 ('0') after Reset and steps up to 90 ('Z') before wrapping
    /// back to 48, so it cycles through 43 values.
    /// </summary>
    protected int           MessageToggle;
    /// <summary>
    /// Counts NAKs and rejections since the last accepted exchange. RejectMessage and
    /// RetransmitMessage both raise it and reinitialize the link once it reaches 2, and it drops
    /// back to 0 after each accepted frame or ACK.
    /// </summary>
    protected int           Retransmit;
    /// <summary>
    /// Together with WorkorderSubPhase, this decides how Eval reads the next incoming chunk.
    /// </summary>
    protected Phase         CurrentPhase;
    /// <summary>
    /// Only read while CurrentPhase is WorkorderQuery; Reset and the end of a work order exchange
    /// put it back to GettingAck.
    /// </summary>
    protected WorkorderQuerySubPhase WorkorderSubPhase;

    /// <summary>
    /// Holds the last framed reply that a NAK must resend. Initialization and token frames are not
    /// kept here, because RetransmitMessage rebuilds them from the current toggle.
    /// </summary>
    protected string CurrentMessage = "";
    /// <summary>
    /// Accumulates chunks of one incoming frame until it ends with ETX; index 0 is STX, index 1 the
    /// toggle character and index 2 the message type letter.
    /// </summary>
    protected string FullMessage = "";

    // ASCII control characters
    protected readonly string stx = Char.ConvertFromUtf32(2);    // Start of Text
    protected readonly string etx = Char.ConvertFromUtf32(3);    // End of Text
    protected readonly string nack = Char.ConvertFromUtf32(21);  // NAK (Negative Acknowledgement)
    protected readonly string lf = Char.ConvertFromUtf32(10);    // Line Feed
    protected readonly string cr = Char.ConvertFromUtf32(13);    // Carriage Return

    /// <summary>
    /// The Reset at the end of the constructor leaves the machine in Startup with toggle 48 before
    /// any device connects.
    /// </summary>
    public Advia_2120(Analyzer analyzer) : base(analyzer, isMultiClient: false)
    {
        LogVerbose(VerboseCategory.SessionLifecycle, 
            "Siemens Advia 2120 evaluator initialized (6-phase state machine: Startup→Init→TokenTransfer→WorkorderQuery→Result→Idle with 20s timer)");
        Reset();
    }

    /// <summary>
    /// Gets the timeout in seconds for the operation.
    /// </summary>
    /// <returns>The timeout value in seconds. The default value is <see langword="20"/>.</returns>
    protected override int GetTimeoutSeconds()
    {
        // When this 20 second timer expires, HandleTimeout restarts the handshake.
        return TimerTimeout;
    }
    
    /// <summary>
    /// Processes the device connection event by initializing analyzer communication.
    /// </summary>
    public override void OnDeviceConnected()
    {
        base.OnDeviceConnected();
        
        LogVerbose(VerboseCategory.SessionLifecycle, 
            "Siemens Advia 2120 - Device connected, starting Startup phase");
        LogDeviceMessage("Session started", LogDirection.In, Participant.Device);

        // Reset comes before the initialization frame, so the frame carries toggle '0' and the
        // counters start from zero.
        Reset();
        LogVerbose(VerboseCategory.TimerEvent, 
            "Siemens Advia 2120 - Starting 20s timer for phase transitions");
        Timer.Start();
        LogVerbose(VerboseCategory.ProtocolState, 
            "Siemens Advia 2120 - Sending initialization message (Startup phase)");
        // Moves the phase to Initialization, so the device's single-character '0' reply moves Eval
        // on to token transfer.
        SendInitializationMessage();
    }

    /// <summary>
    /// Called when the device is disconnected. Performs cleanup operations related to timer management.
    /// </summary>
    public override void OnDeviceDisconnected()
    {
        base.OnDeviceDisconnected();
        Timer.Stop();
    }

    /// <summary>
    /// Processes timeout events by resetting the analyzer connection and reinitializing communication.
    /// </summary>
    protected override void HandleTimeout()
    {
        LogVerbose(VerboseCategory.TimerEvent, 
            $"Siemens Advia 2120 - Timeout triggered (Phase={CurrentPhase}), reinitializing connection");
        LogVerbose(VerboseCategory.ErrorRecovery, 
            "Siemens Advia 2120 - Resetting to Startup phase and restarting timer");
        // A timeout in any phase discards partial frames, the session and processed tests, then
        // restarts the handshake from toggle 48.
        Reset();
        Timer.Start();
        SendInitializationMessage();
    }
    
    /// <summary>
    /// Processes and evaluates the specified message, handling different device phases and updating internal state accordingly.
    /// </summary>
    protected override void Eval(string msg)
    {
        LogVerbose(VerboseCategory.DataReceived, 
            $"Siemens Advia 2120 - Received message (length: {msg.Length}, Phase={CurrentPhase})");
        
        // Any incoming data restarts the timer, so only silence leads to HandleTimeout.
        ResetTimer();

        var message = msg;
        // Startup phase
        if (CurrentPhase == Phase.Startup)
        {
            LogVerbose(VerboseCategory.ProtocolState, 
                "Siemens Advia 2120 - Processing Startup phase message");
            // Data arriving before the handshake gets a NAK, then the link is reset and the
            // initialization frame sent. There is no return, so the same message is checked again
            // below with the phase now Initialization.
            RejectMessage();
            Reset();
            SendInitializationMessage();
        }

        // Handle NACK - message was not understood by receiver, device retransmit
        if (message == nack)
        {
            LogVerbose(VerboseCategory.ProtocolState, 
                $"Siemens Advia 2120 - NACK received (Phase={CurrentPhase}), retransmitting");
            // Two NAKs in a row, or a NAK after a rejection, bring Retransmit to 2 and
            // reinitialize the link instead of resending.
            RetransmitMessage(); // Resend appropriate message based on current phase
            ResetTimer();
            return;
        }
        
        // Initialization phase
        if (CurrentPhase == Phase.Initialization)
        {
            LogVerbose(VerboseCategory.ProtocolState, 
                "Siemens Advia 2120 - Processing Initialization phase message");
            // Here the device answers a frame with one character equal to the toggle of that
            // frame; after the '0' initialization frame the expected reply is "0".
            if (message != Convert.ToChar(MessageToggle).ToString())
            {
                LogVerbose(VerboseCategory.ValidationCheck, 
                    $"Siemens Advia 2120 - Message toggle mismatch, rejecting (Expected={Convert.ToChar(MessageToggle)}, Got={message})");
                RejectMessage();
                ResetTimer();
                return;
            }
            LogVerbose(VerboseCategory.ProtocolState, 
                "Siemens Advia 2120 - Transitioning: Initialization → TokenTransfer");
            // The toggle moves on (48 to 49) before the token frame is built, so the S frame
            // carries '1'.
            CurrentPhase = Phase.TokenTransfer;
            Retransmit = 0;
            MessageToggleIncrement();
            SendTokenTransferMessage();
            ResetTimer();
            return;
        }
        
        // Token transfer and Result phase
        if (CurrentPhase == Phase.TokenTransfer ||
            CurrentPhase == Phase.ResultMessage ||
            (CurrentPhase == Phase.WorkorderQuery && WorkorderSubPhase == WorkorderQuerySubPhase.NoWorkerMessage))
        {
            LogVerbose(VerboseCategory.ProtocolState, 
                $"Siemens Advia 2120 - Processing {CurrentPhase} phase message");
            // The same ACK check applies to the token frame, the Z result validation frame and the
            // N no-order frame.
            if (message != Convert.ToChar(MessageToggle).ToString())
            {
                LogVerbose(VerboseCategory.ValidationCheck, 
                    "Siemens Advia 2120 - Message toggle mismatch, rejecting");
                RejectMessage();
                return;
            }
            // An accepted ACK ends the exchange. ClearVariables drops the buffers, processed tests
            // and session, and the link waits in Idle for the next device frame.
            MessageToggleIncrement();
            ClearVariables();
            CurrentPhase = Phase.Idle;
            ResetTimer();
            return;
        }
        
        // Work order query phase
        if (CurrentPhase == Phase.WorkorderQuery && WorkorderSubPhase == WorkorderQuerySubPhase.GettingAck)
        {
            // This is the ACK to the work order frame. The device's validation frame comes next,
            // so the buffer is emptied for it.
            if (message != Convert.ToChar(MessageToggle).ToString())
            {
                RejectMessage();
                return;
            }
            MessageToggleIncrement();
            WorkorderSubPhase = WorkorderQuerySubPhase.GettingWorkorderValidationMessage;
            FullMessage = "";
            ResetTimer();
            return;
        }

        if (CurrentPhase == Phase.WorkorderQuery && WorkorderSubPhase == WorkorderQuerySubPhase.GettingWorkorderValidationMessage)
        {
            // Chunks keep arriving here until the validation frame is complete.
            WorkorderPhaseGettingWorkorderValidationMessage(message);
            return;
        }

        // Idle
        if (CurrentPhase == Phase.Idle)
        {
            IdlePhase(message);
            return;
        }
    }
      
    ///<summary>
    /// Idle phase awaiting result message, work order request or token messages
    ///</summary>
    private void IdlePhase(string message)
    {
        // Chunks are appended across calls, and the frame is handled only once its last character
        // is ETX.
        FullMessage += message;

        // Wait for end of message
        if (FullMessage[^1].ToString() != etx)
        {
            ResetTimer();
            return;
        }
        
        Now = DateTime.Now;
        
        // Incorrect message toggle
        if (FullMessage[1] != Convert.ToChar(MessageToggle))
        {
            // A frame whose toggle at index 1 differs from the expected character is dropped and
            // NAKed. The toggle is not advanced, so a resent frame can carry the same character.
            FullMessage = "";
            RejectMessage();
            ResetTimer();
            return;
        }
        
        // The ACK echoes the toggle of the accepted frame. The increment that follows makes the
        // next outgoing frame use the following character.
        SendAckMessage();
        Retransmit = 0;
        MessageToggleIncrement();
        
        var messageType = FullMessage[2];
        if (messageType == 'S')
        {
            // Token options
            Thread.Sleep(2000);
            // After a 2 second pause on this thread, the token is handed back with an S frame; the
            // ACK to it returns the link to Idle.
            CurrentPhase = Phase.TokenTransfer;
            SendTokenTransferMessage();
        }
        else if (messageType == 'Q') // Work order query
        {
            // The whole frame is passed on, and SendWorkOrder reads the barcode from it.
            SendWorkOrder(FullMessage);
        }
        else if (messageType == 'R')
        {
            SaveResult(FullMessage);
        }
        else
        {
            // An unknown type letter empties the buffer and goes through RejectMessage, which
            // sends a NAK or reinitializes.
            FullMessage = "";
            RejectMessage();
        }
        ResetTimer();
    }

    ///<summary>
    /// Sends the queried work order to the device from LIS
    ///</summary>
    private void SendWorkOrder(string message)
    {
        // Setting the phase first lets Eval's NoWorkerMessage and GettingAck branches handle the
        // device's reply to whichever frame this method sends.
        CurrentPhase = Phase.WorkorderQuery;

        // In the query frame, STX, toggle, type and one more character come first, then the
        // 14-character barcode at indices 4 to 17.
        string barCode = message.Substring(4, 14);  // Sample bar code
        // CurrentBarCode is kept until the validation frame, where the order is marked processed
        // under this barcode.
        CurrentBarCode = barCode;

        StartSession(barCode, SessionType.Order);
        LogDeviceMessage($"ORDER process started for sample {barCode} (SessionId: {SessionId})", 
            LogDirection.In, Participant.Device);
        LogSystem($"Session started: ORDER processing for sample {barCode}", PelreTo.Enums.Logging.LogLevel.INFO);
        LogDeviceMessage(message + "\r\n", LogDirection.In, Participant.Device);

        try
        {
            LogRequestingOrderFromLIS();
            LisOrder order = GetLisOrder(barCode);
            LogOrderDetails(order);

            // An order with no tests gets an N frame instead. Its ACK returns the link to Idle
            // through Eval's shared ACK branch.
            if (order.Tests.Count == 0)
            {
                LogMonitorWarning("No order available");
                WorkorderSubPhase = WorkorderQuerySubPhase.NoWorkerMessage;
                SendNoWorkerMessage(barCode);
                return;
            }

            // Handle priority for emergency tests
            string priority = string.IsNullOrEmpty(order.Priority) ? "" : 
                (order.Priority == "R" ? " " : "U");

            // Generate workorder response   
            var resolution = ResolveOrderTests(order, Analyzer.SupportedDeviceID, Analyzer.TestListID);
            // The tests recorded here are what SetLisOrderProcessed marks once the device accepts
            // the order; ClearVariables empties the list.
            ProcessedTests.AddRange(resolution.ProcessedLisTests);

            // Add test codes padded to 3 characters, each followed by 12 spaces
            string analyzerTestCodes = "";
            // The loop also upgrades priority. An empty order priority becomes "U" at the first
            // Stat test. A set order priority ("R" mapped to a space, anything else to "U") is
            // left alone. A value still empty after the loop becomes a space, so no order priority
            // plus one Stat test gives "U".
            foreach (var test in resolution.TestsToSend)
            {
                foreach (var subTest in SubTest.GetSubTestsByTestID(test.ID))
                {
                    // Each subtest code fills a 15-character slot: padded on the left to 3, then
                    // 12 spaces, so code "4" becomes two spaces, "4" and 12 spaces.
                    analyzerTestCodes += subTest.SubTestCode.PadLeft(3, ' ') + new string(' ', 12);
                }

                // Update global priority based on STAT tests
                if (priority == "" && test.Priority == "Stat")
                    priority = "U";
            }

            // Use blank space for routine lab work
            priority = priority == "" ? " " : priority;
            
            // Prepare patient data for workorder
            string patientName = order.Patient.Name;
            // The name is trimmed, cut to at most 30 characters and right-padded to exactly 30,
            // keeping the fixed-position layout; a 35-character name keeps its first 30.
            patientName = patientName.Trim().Substring(0, Math.Min(patientName.Trim().Length, 30));
            patientName = patientName.PadRight(30, ' ');

            string patientID = order.Patient.ID;
            // The patient ID gets the same treatment at a width of 14.
            patientID = patientID.Trim().Substring(0, Math.Min(patientID.Trim().Length, 14));
            patientID = patientID.PadRight(14, ' ');

            // The LIS supplies yyyyMMdd. A value in another format throws FormatException, and the
            // general catch turns that into a no-order reply.
            string dateOfBirth = DateTime.ParseExact(order.Patient.DateOfBirth, "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture)
                .ToString("MM/dd/yyyy");
            
            // Sex 'U' is sent as a blank; any other character is copied as is.
            string patientSex = order.Patient.Sex == 'U' ? " " : order.Patient.Sex.ToString();
            // The yyyyMMddHHmmss transaction stamp is split into an MM/dd/yy field and an HHmm
            // field, and a malformed stamp ends in the same no-order reply.
            var transactionDate = DateTime.ParseExact(order.TransactionDate, "yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture);
            string formattedDate = transactionDate.ToString("MM/dd/yy");
            string formattedTime = transactionDate.ToString("HHmm");

            // Build complete message
            string msg = Convert.ToChar(MessageToggle) +             
                         "Y " +
                         ' ' +
                         priority +              // Priority
                         "  " + 
                         barCode +              // 14 digit Sample Id
                         new String(' ', 25) +
                         patientID +
                         "   " + 
                         patientName +   // 30 Patient Name
                         " " +   
                         dateOfBirth +
                         " " +
                         patientSex +
                         " " +
                         formattedDate + 
                         " " +
                         formattedTime +   
                         new String(' ', 15);

            // The header line and the test code line each end with CR LF. The checksum covers this
            // text only, without STX.
            msg = msg + cr + lf + analyzerTestCodes + cr + lf;

            // Calculate CRC and build final message
            string CRC = CalculateLongitudinalRedundancyCheck(msg);
            // The frame is STX, the text, one checksum character, then ETX.
            msg = stx + msg + CRC + etx;
            LogDeviceMessage(msg + "\r\n", LogDirection.Out, Participant.Device);
            // Kept in CurrentMessage so a NAK from the device resends this exact frame.
            CurrentMessage = msg;
            SendMessage(new EvaluatorMessageEventArgs(CurrentMessage, ""));
            // Next comes the device's single-character ACK, then its validation frame.
            WorkorderSubPhase = WorkorderQuerySubPhase.GettingAck;
        }
        catch (LISConnectionException ex)
        {
            LogDeviceMessage(ex.ToMonitorMessage(), LogDirection.Out, Participant.LIS);
            LogSystem($"GetOrderBySampleNumber Error: {ex.ToMonitorMessage()} (Device: {Analyzer.Name}, Sample: {barCode})", "ERROR");

            LogLISError("order retrieval");
            // LIS connection failures still answer the query, with an N frame in the
            // NoWorkerMessage sub-phase, so the device's ACK returns the link to Idle.
            WorkorderSubPhase = WorkorderQuerySubPhase.NoWorkerMessage;
            SendNoWorkerMessage(barCode);
        }
        catch (Exception ex)
        {
            LogDeviceMessage("ERROR: Failed to GetOrderBySampleNumber - " + ex.Message, LogDirection.Out, Participant.LIS);
            LogSystem($"GetOrderBySampleNumber Error: {ex.Message} (Device: {Analyzer.Name}, Sample: {barCode})", "ERROR");

            LogMonitorError("Processing error: " + ex.Message);
            // Any other failure, including date parsing errors, takes the same no-order path.
            WorkorderSubPhase = WorkorderQuerySubPhase.NoWorkerMessage;
            SendNoWorkerMessage(barCode);
        }
    }

    /// <summary>
    /// Parse analysis results from device message format
    /// </summary>
    private void SaveResult(string message)
    {
        // ResultMessage makes the device's ACK to the Z frame sent below return the link to Idle.
        CurrentPhase = Phase.ResultMessage;
        // The sample ID sits at the same offset as the barcode in a query frame.
        string sampleID = message.Substring(4, 14);

        // Start result session
        StartSession(sampleID, SessionType.Result);
        LogDeviceMessage($"RESULT process started for sample {sampleID} (SessionId: {SessionId})", 
            LogDirection.In, Participant.Device);
        LogSystem($"Session started: RESULT processing for sample {sampleID}", PelreTo.Enums.Logging.LogLevel.INFO);

        try
        {
            // Find CBC test code in analyzer configuration
            LisOrder lisOrder = GetLisOrder(sampleID);
            // This value only works as a flag. It is set from the first order test that has a
            // mapping for this analyzer's device and test list. Without one, the results are not
            // parsed and only the Z frame is sent.
            string cbcTestCode = "";

            if (lisOrder.Tests != null && lisOrder.Tests.Count > 0)
            {
                foreach (var testCode in lisOrder.Tests)
                {
                    var analyzerTests = TestData.GetTestDataByLisTestId(Analyzer.SupportedDeviceID, Analyzer.TestListID, testCode);
                    if (analyzerTests.Count > 0)
                    {
                        cbcTestCode = analyzerTests[0].LISTestID;
                        break;
                    }
                }
            }

            if (cbcTestCode == "")
            {
                LogMonitorWarning("No CBC tests found for sample");
                LogDeviceMessage(message + "\r\n", LogDirection.In, Participant.Device);
                SendResultValidationMessage();
                return;
            }

            LogDeviceMessage(message + "\r\n", LogDirection.In, Participant.Device);

            // Parse result string: 9 bytes per parameter (3 char ID + 5 char value)
            var resultString = message[58..^4];  // Remove padding and end codes
            var results = new List<LisResult>();

            // The slots come from the frame after dropping its first 58 and last 4 characters.
            // Each 9-character slot gives a code from its first 3 characters and a value from the
            // next 5, with leading zeros removed; the ninth character is not read. For example,
            // "002012340" yields code "2" and value "1234", and a value of "00000" becomes empty.
            // A remainder shorter than 9 characters is skipped by the loop bound.
            for (int i = 0; i <= resultString.Length - 9; i += 9)
            {
                string singleValue = resultString.Substring(i, 9);
                string deviceCode = singleValue[..3].TrimStart('0').Trim();
                string resultValue = singleValue.Substring(3, 5).TrimStart('0').Trim();

                // Resolve analyzer test configuration
                var resolvedTest = ResolveTestForGroupCapableDevice(deviceCode, sampleID);
                // Codes without analyzer configuration are logged and skipped, and the rest of the
                // frame is still read.
                if (resolvedTest == null)
                {
                    LogTestIgnored(deviceCode, "", "not configured", "", resultValue);
                    continue;
                }

                // Check if test has subtests (group mode vs individual mode)
                var hasSubTests = SubTest.GetSubTestsByTestID(resolvedTest.ID)
                    .Any(st => st.SubTestCode == deviceCode);

                // Process result: group mode uses empty dispatcher code, individual mode uses device code as dispatcher
                Models.Result processed = hasSubTests
                    ? ProcessDeviceResult("", resultValue, sampleID, deviceCode)
                    : ProcessDeviceResult(deviceCode, resultValue, sampleID, "");
                // Only results that ProcessDeviceResult marks as savable are collected. Others are
                // logged as ignored with the processed value, or with the raw value when that is
                // null.
                if (processed.CanSave)
                {
                    var lisResult = new LisResult
                    {
                        SampleNumber = sampleID,
                        TestCode = processed.LisTestCode,
                        SubTestCode = processed.LisSubTestCode,
                        Result = processed.ResultValue
                    };
                    LogTestResult(deviceCode, processed.TestName, lisResult.Result);
                    results.Add(lisResult);
                }
                else
                {
                    LogTestIgnored(deviceCode, processed.TestName, "not mapped", "", processed.ResultValue ?? resultValue);
                }
            }

            // Save results to LIS (only if we have valid results)
            if (results.Count > 0)
            {
                try
                {
                    LogLISSaving(results.Count);
                    // Results go to the LIS in one batch. Whether the call succeeds or throws, the
                    // finally block still answers the device with the Z frame.
                    SaveLisResults(results);
                }
                catch (LISConnectionException)
                {
                    LogLISError("result saving");
                }
                catch (Exception ex)
                {
                    LogMonitorError("Processing error: " + ex.Message);
                }
                finally
                {
                    SendResultValidationMessage();
                }
            }
            else
            {
                // With nothing to save, the device is still answered.
                SendResultValidationMessage();
            }
        }
        catch (LISConnectionException ex)
        {
            LogDeviceMessage(ex.ToMonitorMessage(), LogDirection.Out, Participant.LIS);
            LogSystem($"GetOrderBySampleNumber Error: {ex.ToMonitorMessage()} (Device: {Analyzer.Name}, Sample: {sampleID})", "ERROR");

            LogLISError("order retrieval");
            // Failures fetching the order also end with the Z frame, so a reply is still sent for
            // the result frame.
            SendResultValidationMessage();
        }
        catch (Exception ex)
        {
            LogDeviceMessage("ERROR: Failed to GetOrderBySampleNumber - " + ex.Message, LogDirection.Out, Participant.LIS);
            LogSystem($"GetOrderBySampleNumber Error: {ex.Message} (Device: {Analyzer.Name}, Sample: {sampleID})", "ERROR");

            LogMonitorError("Processing error: " + ex.Message);
            SendResultValidationMessage();
        }
    }

    /// <summary>
    /// SRV confirms the workorder message
    /// </summary>
    private void WorkorderPhaseGettingWorkorderValidationMessage(string message)
    {
        FullMessage += message;

        // The end of the frame is detected when the latest chunk ends with ETX.
        if (message.EndsWith(etx) == false)
        {
            ResetTimer();
            return;
        }

        Now = DateTime.Now;
        // The toggle check matches the one in IdlePhase: a mismatch clears the buffer and NAKs
        // without advancing the toggle.
        if (FullMessage[1] != Convert.ToChar(MessageToggle))
        {
            FullMessage = "";
            RejectMessage();
            ResetTimer();
            return;
        }

        SendAckMessage();
        Retransmit = 0;
        MessageToggleIncrement();

        // Only an E frame is handled here. Any other type is NAKed and the sub-phase stays the
        // same, waiting for a new frame.
        if (FullMessage[2] == 'E')
        {
            // Order validation: "10" = accepted, anything else = rejected
            if (FullMessage.Substring(11, 2) == "10")
            {
                // Characters 11 and 12 must read "10" for the order to count as accepted. Only
                // then are the processed tests marked in the LIS, and LIS errors there are only
                // logged.
                LogDeviceMessage("Order acknowledged by device (validation mode 10)", LogDirection.In, Participant.Device);
                LogDeviceAcknowledged();
                LogOrderTransmissionComplete();
                try
                {
                    LogMarkingOrderProcessed(ProcessedTests);
                    SetLisOrderProcessed(CurrentBarCode, ProcessedTests);
                }
                catch (LISConnectionException)
                {
                    LogLISError("order processing");
                }
                catch (Exception ex)
                {
                    LogMonitorError("Processing error: " + ex.Message);
                }
            }
            else
            {
                // A rejected order is only logged, and its tests are not marked processed.
                LogMonitorWarning("Device rejected order for sample: " + CurrentBarCode);
            }
        }
        else
        {
            LogMonitorWarning("Unexpected message type during workorder validation");
            FullMessage = "";
            RejectMessage();
            ResetTimer();
            return;
        }

        // Reset state
        CurrentPhase = Phase.Idle;
        // Either outcome returns to Idle, with the sub-phase reset and ClearVariables dropping the
        // barcode, processed tests and session.
        WorkorderSubPhase = WorkorderQuerySubPhase.GettingAck;
        ClearVariables();
        ResetTimer();
        return;
    }

    ///<summary>
    /// Sends a result validation message in response to a result message
    ///</summary>
    private void SendResultValidationMessage()
    {
        // The Z frame text is the toggle, "Z", a space, 17 spaces, "0", a space and CR LF, before
        // the checksum and framing are added.
        string messageTxt = Convert.ToChar(MessageToggle).ToString()
            + "Z" + " "
            + new string(' ', 17)
            + "0" + " " + cr + lf;
        string CRC = CalculateLongitudinalRedundancyCheck(messageTxt);
        CurrentMessage = stx + messageTxt + CRC + etx;
        // The method sets ResultMessage itself, so the ACK to it returns the link to Idle
        // whichever path sent it.
        CurrentPhase = Phase.ResultMessage;
        SendMessage(new EvaluatorMessageEventArgs(CurrentMessage, ""));
    }

    ///<summary>
    /// Sends a no workorder message to the device
    ///</summary>
    private void SendNoWorkerMessage(string barCode)
    {
        // The N frame text is the toggle, "N R" and the barcode. It is stored in CurrentMessage so
        // a NAK resends it.
        string messageTxt = Convert.ToChar(MessageToggle) + "N" + ' ' + "R" + ' ' + barCode
            + cr + lf;
        string CRC = CalculateLongitudinalRedundancyCheck(messageTxt);
        CurrentMessage = stx + messageTxt + CRC + etx;
        SendMessage(new EvaluatorMessageEventArgs(CurrentMessage, ""));
    }

    ///<summary>
    /// Sends an Analyzer Initialization message to the device
    ///</summary>
    private void SendInitializationMessage()
    {
        // Entering Initialization here lets Eval read the next single character as the ACK. Right
        // after Reset, the text is "0I " plus CR LF.
        CurrentPhase = Phase.Initialization;
        string messageTxt = Convert.ToChar(MessageToggle) + "I" + ' ' + cr + lf;
        string CRC = CalculateLongitudinalRedundancyCheck(messageTxt);
        string msg = stx + messageTxt + CRC + etx;
        // This frame is not stored in CurrentMessage; RetransmitMessage rebuilds it from the
        // toggle instead.
        SendMessage(new EvaluatorMessageEventArgs(msg, ""));
    }

    ///<summary>
    /// Sends a NAK to the device
    ///</summary>
    private void SendNackMessage()
    {
        SendMessage(new EvaluatorMessageEventArgs(nack, ""));
    }


    ///<summary>
    /// Sends an ACK to the device
    ///</summary>
    private void SendAckMessage()
    {
        // The ACK is the bare toggle character with no framing. Callers send it before
        // MessageToggleIncrement.
        SendMessage(new EvaluatorMessageEventArgs(Convert.ToChar(MessageToggle).ToString(), ""));
    }

    /// <summary>
    /// Sends a token transfer message to the device
    /// </summary>
    private void SendTokenTransferMessage()
    {
        // The S frame text is the toggle, "S", 11 spaces and CR LF.
        string messageTxt = Convert.ToChar(MessageToggle) + "S" + ' '
            + new string(' ', 10) + cr + lf;

        string CRC = CalculateLongitudinalRedundancyCheck(messageTxt);
        string msg = stx + messageTxt + CRC + etx;
        SendMessage(new EvaluatorMessageEventArgs(msg, ""));
    }

    /// <summary>
    /// Calculates Longitudinal Redundancy Check for message validation
    /// </summary>
    private static string CalculateLongitudinalRedundancyCheck(string message)
    {
        byte[] encodedMessage = Encoding.ASCII.GetBytes(message);
        // The checksum is the XOR of all ASCII bytes of the unframed text; for example, bytes 0x30
        // and 0x49 XOR to 0x79.
        int checkSum = encodedMessage.Aggregate(0, (current, b) => current ^ b);

        // Special case: ETX character (3) becomes DEL (127)
        if (checkSum == 3)
        {
            // A checksum of 3 would equal the ETX that closes the frame, so it is sent as 127
            // instead.
            checkSum = 127;
        }

        return Convert.ToChar(checkSum).ToString();
    }
    
    private void Reset()
    {
        Now = DateTime.Now;
        CurrentPhase = Phase.Startup;
        WorkorderSubPhase = WorkorderQuerySubPhase.GettingAck;
        // 48 is '0', the first toggle character.
        MessageToggle = 48;
        ClearVariables();
    }

    /// <summary>
    /// This runs after each finished exchange and from Reset. It also ends the session and clears
    /// processed tests, which the work order validation needs until that frame arrives.
    /// </summary>
    private void ClearVariables()
    {
        FullMessage = "";
        Retransmit = 0;
        CurrentMessage = "";
        CurrentBarCode = "";
        ClearProcessedTests();
        ResetSession();
    }

    private void ResetTimer()
    {
        Timer.Reset();
    }

    private void RetransmitMessage()
    {
        // Shares the counter with RejectMessage, so the second failure without an accepted
        // exchange in between rebuilds the link. Initialization and token frames are rebuilt with
        // the current toggle. Other phases resend CurrentMessage, and with nothing stored the link
        // is reinitialized.
        Retransmit++;
        if (Retransmit >= 2)
        {
            Reinitialization();
        }
        else if (CurrentPhase == Phase.Initialization)
        {
            SendInitializationMessage();
        }
        else if (CurrentPhase == Phase.TokenTransfer)
        {
            SendTokenTransferMessage();
        }
        else if (CurrentMessage != "")
        {
            SendMessage(new EvaluatorMessageEventArgs(CurrentMessage, ""));
        }
        else
        {
            Reinitialization();
        }
    }

    private void Reinitialization()
    {
        // Reset followed by a new initialization frame with toggle 48.
        Reset();
        SendInitializationMessage();
    }

    private void RejectMessage()
    {
        // The first rejection sends a NAK; a second one before an accepted exchange reinitializes
        // the link.
        Retransmit++;
        if (Retransmit >= 2)
        {
            Reinitialization();
        }
        else
        {
            SendNackMessage();
        }
    }

    private void MessageToggleIncrement()
    {
        // Cycles from 48 to 90, '0' to 'Z' including the punctuation characters between '9' and
        // 'A'; 90 wraps back to 48.
        MessageToggle = MessageToggle >= 90 ? 48 : MessageToggle + 1;
    }
}
