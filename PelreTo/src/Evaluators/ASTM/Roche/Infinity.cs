using Dapper;
using PelreTo.DatabaseLayer;
using PelreTo.DatabaseLayer.Models;
using PelreTo.Enums.Logging;
using PelreTo.Enums.Protocol;
using PelreTo.Evaluators.Behaviors;
using PelreTo.LisLayer.Exceptions;
using PelreTo.LisLayer.Models;
using PelreTo.LisLayer.Models.LIS;
using PelreTo.Models;
using PelreTo.Services;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Text;

namespace PelreTo.Evaluators.ASTM.Roche;

/// <summary>
/// Roche Infinity evaluator implementing the ASTM E1381-95 protocol with 
/// support for KeepAlive behavior and Query Forward messages.
/// 
/// This evaluator extends the ASTM base class to handle Roche Infinity's 
/// two-way communication protocol, including:
/// - LIS automatic message integration (ORDER and QUERY responses)
/// - KeepAlive ticker for regular device ENQ queries
/// - ReceiveOnly mode that ignores LIS orders
/// </summary>
public class Infinity : ASTM, IHasExtraOptions, IDisposable
{
    /// <summary>
    /// Receive Only Mode, The evaluator will not send orders to the device, 
    /// but will accept results from the device.
    /// </summary>
    private bool ReceiveOnly = false;

    /// <summary>
    /// KeepAlive behavior instance for managing periodic ENQ queries to the device.
    /// </summary>
    private readonly KeepAliveBehavior _keepAlive;

    /// <summary>
    /// setting data
    /// </summary>
    private Setting SettingData;
    /// <summary>
    /// Key of the per-analyzer row in the settings table, built once in the constructor as the
    /// prefix plus the analyzer ID; the settings-update handler matches on it, so both must agree.
    /// </summary>
    private readonly string SettingName;
    public static string SettingKeyPrefix => "InfinityAnalyzerExtraOptions";

    /// <summary>
    /// Describes the editable extra options for this analyzer type. Keys must match what the
    /// constructor and the update handler read from the stored JSON; "ReceiveOnly" is read here,
    /// while "KeepAliveTime" is not read by this class.
    /// </summary>
    public static List<ExtraOptionField> GetSchema() => new()
    {
        new ExtraOptionField { Key = "ReceiveOnly", Label = "Receive Only", Type = "checkbox", Value = false },
        new ExtraOptionField { Key = "KeepAliveTime", Label = "Keep Alive Time (seconds)", Type = "number", Value = 10, Min = 1, Max = 300 }
    };

    /// <param name="analyzer">The analyzer configuration from the database.</param>
    public Infinity(Analyzer analyzer) : base(analyzer)
    {
        LogVerbose(VerboseCategory.SessionLifecycle, "Roche Infinity evaluator initializing (ASTM E1381-95 with KeepAlive support)");

        // Infinity sends each result record with individual ETX framing (not record-level STX).
        // This enables record-level splitting.
        UseRecordLevelSplitting = true;

        // Class-level flag for ETX-only mode: When UseEtxOnlyForAllFrames = true, the base class Transfering()
        // continues to buffer continuation frames (frame 2, 3, 4...) until finding one that ends with ETX.
        // Then a message is complete even without STX in subsequent frames. This is necessary for Infinity
        // because some records span multiple frames with ETX markers, requiring special buffering logic.
        // Standard ASTM devices wait for STX from frame 2+ to determine completion.
        UseEtxOnlyForAllFrames = true;


        // Initialize setting name for the analyzer.
        SettingName = $"InfinityAnalyzerExtraOptions_{Analyzer.ID}";

        // Getting setting from the database, it can be used to save the analyzer setting in database.
        SettingData = Setting.GetSettingsByName(SettingName);
        // A missing value yields an empty object, so every option falls back to its default
        // instead of throwing on parse.
        var settings = SettingData.Value == null
            ? new JObject()
            : JObject.Parse(SettingData.Value);

        // An absent key means false; a present key is converted, so a stored "true" or true both
        // enable receive-only.
        ReceiveOnly = settings["ReceiveOnly"] != null && Convert.ToBoolean(settings["ReceiveOnly"]);    // Default value is false


        LogVerbose(VerboseCategory.SessionLifecycle, $"Infinity configuration loaded: ReceiveOnly={ReceiveOnly}");


        // Initialize KeepAlive behavior (10 second default interval).
        _keepAlive = new KeepAliveBehavior(SettingName, 10, 1000);
        // The handler runs on the ticker's schedule, alongside device traffic, so it checks the
        // phase before touching the link.
        _keepAlive.OnKeepAliveTick += (s, e) =>
        {
            // Only an idle link, or one already in a keep-alive exchange, may be probed; an ENQ in
            // the middle of a transfer or an order send would collide with that session.
            if (ProcessPhase == ProcessPhase.Idle || ProcessPhase == ProcessPhase.KeepAlive)
            {
                LogVerbose(VerboseCategory.TimerEvent, $"Infinity - KeepAlive ticker fired (interval={_keepAlive.CurrentInterval}s, phase={ProcessPhase})");
                // The phase is set before the ENQ so the ACK or reply that follows is read as part
                // of the keep-alive exchange.
                ProcessPhase = ProcessPhase.KeepAlive;
                SendEnq();
            }
            else
            {
                LogVerbose(VerboseCategory.TimerEvent, $"Infinity - KeepAlive ticker skipped (phase={ProcessPhase} is busy)");
            }
        };

        // Static event: the subscription keeps this instance reachable until Dispose removes it.
        Setting.OnSettingsUpdated += Setting_OnSettingsUpdated;  // Event to sync settings in real-time.
        LogVerbose(VerboseCategory.SessionLifecycle, "Infinity evaluator initialized successfully");
    }
    #region Device Specific Methods and Overrides

    /// <summary>
    /// Get timeout value in seconds for the Infinity device.
    /// 60 seconds because QF messages and result processing
    /// can take longer than typical commands.
    /// </summary>
    /// <returns>Timeout in seconds (60 for Infinity)</returns>
    protected override int GetTimeoutSeconds()
    {
        return 60; // Infinity needs longer timeout for QF messages and result processing
    }
    //=======================================================================
    #region Setting Events
    private void Setting_OnSettingsUpdated(object sender, DatabaseLayer.Models.DatabaseEventArgs.SettingsUpdatedEventArgs e)
    {
        var setting = e.NewSetting;
        // All analyzers share the static event, so only the row named for this analyzer is
        // applied.
        if (setting.Name == SettingName)   // Update only matching setting
        {
            SettingData = setting;
            var settings = SettingData.Value == null ? new JObject() : JObject.Parse(SettingData.Value);
            // Same parsing as the constructor, so a cleared value reverts to receive-only off.
            ReceiveOnly = settings["ReceiveOnly"] != null && Convert.ToBoolean(settings["ReceiveOnly"]);
        }
    }
    #endregion

    #endregion
    //=======================================================================
    #region Overrides Methods
    /// <summary>
    /// Main method to handle device connection logic.
    /// </summary>
    public override void OnDeviceConnected()
    {
        LogVerbose(VerboseCategory.SessionLifecycle, "Infinity - Device connected: Starting KeepAlive ticker and subscribing to LIS automatic orders");

        // Subscribe to the LIS service events for automatic orders
        LISDataService.OnLISAutomaticOrderMessage += LISDataService_OnLISAutomaticOrderMessage;

        // Start the keep-alive ticker
        _keepAlive.Start();
    }

    /// <summary>
    /// Main method to handle device disconnection logic.
    /// </summary>
    public override void OnDeviceDisconnected()
    {
        LogVerbose(VerboseCategory.SessionLifecycle, "Infinity - Device disconnected: Stopping KeepAlive ticker and unsubscribing from LIS automatic orders");

        // Unsubscribe from the LIS service events
        LISDataService.OnLISAutomaticOrderMessage -= LISDataService_OnLISAutomaticOrderMessage;

        // Dispose the keep-alive ticker
        _keepAlive.Dispose();
    }
    /// <summary>
    /// Filter received LIS orders messages from the LIS to send them to the device if deviceName is same and ReceiveOnly is false
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void LISDataService_OnLISAutomaticOrderMessage(object sender, LisLayer.LisEventArgs.LISAutomaticOrderMessageEventArgs e)
    {
        LogVerbose(VerboseCategory.OrderRequest, $"Infinity - LIS automatic order event received for device='{e.DeviceName}', sample='{e.Order.SampleNumber}'");

        // Orders arrive for every analyzer; only those naming this one are sent, and none while
        // receive-only is on.
        if (e.DeviceName == Analyzer.Name && !ReceiveOnly)
        {
            LogVerbose(VerboseCategory.OrderRequest, $"Infinity - Processing automatic order (ReceiveOnly={ReceiveOnly})");

            // Prepare the order for sending to the device.
            BarCode = e.Order.SampleNumber;
            // The timestamp is taken once so all records built for this order share it.
            Now = DateTime.Now;

            // Start session tracking
            StartSession(BarCode, SessionType.Order);

            // Log the order information section using centralized logging method
            LogOrderRequest(BarCode);

            LogOrderDetails(e.Order);

            RequestType = RequestType.Order;

            // Use the base class's PrepareOrderMessage() method to build the complete ASTM order:
            // The base method handles:
            // - Retrieving test configuration from database (OrderTestResolutionServiceIntegration)
            // - Grouping tests by device-specific requirements (GetTestsGroupedByDevice)
            // - Building message frames with proper ASTM structure:
            //   - Header Record (H) with device name and timestamp
            //   - Patient Information Record (P) with sample ID and patient details
            //   - Order Record (O) with test codes in device-specific format
            //   - Terminator Record (L) marking end of transmission
            // - Returning List<string> of frames ready for transmission
            OrderMessage = PrepareOrderMessage(e.Order);   // Prepare the order message using the base method

            // Type and phase are set before the timer starts, so a timeout is charged to the
            // establishment phase of an order send.
            ProcessType = ProcessType.SendingOrder;
            ProcessPhase = ProcessPhase.Establishment;

            #region  Timer Control 
            Timer.Start(); /* Starting the timer for the Establishment phase */
            #endregion

            // An order whose tests resolve to nothing yields no frames; the evaluator goes back to
            // idle without sending ENQ or marking the order processed.
            if (OrderMessage.Count == 0)
            {
                LogVerbose(VerboseCategory.ValidationCheck, "No order message to send - returning to idle");
                LogMonitorWarning("No tests to send to device");
                SetToIdleMode();
                return;
            }

            LogVerbose(VerboseCategory.DataSending, $"Automatic order prepared: {OrderMessage.Count} frame(s)");
            // Log order sent to device using centralized method
            LogOrderSentToDevice();

            #region Marking the received order in the LIS as processed
            // The order is marked processed in the LIS before ENQ is sent, so a later failure on
            // the serial link leaves it marked anyway. A LIS connection failure here is only
            // logged and the send still goes ahead.
            try
            {
                LogMarkingOrderProcessed(ProcessedTests);
                SetLisOrderProcessed(BarCode, ProcessedTests);
            }
            catch (LISConnectionException)
            {
                LogLISError("marking order as processed");
            }
            #endregion

            /*Send ENQ byte*/
            SendEnq(); // Start the transmission process for LIS order to device
        }
        else
        {
            LogVerbose(VerboseCategory.ValidationCheck, $"Automatic order ignored (DeviceMatch={e.DeviceName == Analyzer.Name}, ReceiveOnly={ReceiveOnly})");
        }
    }

    /// <summary>
    /// Analyze the received ASTM message from the device
    /// </summary>
    protected override void AnalyzeMessage()
    {
        LogVerbose(VerboseCategory.DataParsing, "Infinity - Analyzing ASTM message (splitting by CR)");

        // Message might be complex object, but always has at least 1 record; if not, it is empty frame!
        var records = FullMessage.Split(separator, StringSplitOptions.RemoveEmptyEntries);
        LogVerbose(VerboseCategory.DataParsing, $"Message split into {records.Length} record(s)");

        foreach (var record in records)
        {
            var recordType = GetRecordType(record);
            LogVerbose(VerboseCategory.DataParsing, "Processing record type: " + recordType);

            // Query records start a session and record the sample, but no order is sent back; the
            // session is closed as an order request after the message ends.
            if (recordType == "Q") // Query Forward message (Results only mode - no order support)
            {
                LogVerbose(VerboseCategory.OrderRequest, "Infinity - Processing query forward message (will be ignored per device protocol)");

                // Process the received query parameters.
                BarCode = GetQuerySampleNumber(record);
                DeviceSampleType = GetOrderSampleType(record);
                InstrumentSpecimen = GetOrderInstrumentSpecimen(record);

                RequestType = RequestType.Order;
                StartSession(BarCode, SessionType.Order);

                LogMonitorInfo($"Query request for sample {BarCode} (ignored per protocol)");
            }
            else if (recordType == "O") // Order message; O record is test tranfer from device to the system
            {
                LogVerbose(VerboseCategory.ResultProcessing, "Infinity - Processing test order record for results");

                BarCode = GetOrderSampleNumber(record);
                // R records are credited to the sample of the O record before them.
                RequestType = RequestType.Result;

                // Start new result session when device sends results for this sample
                StartSession(BarCode, SessionType.Result);

                LogVerbose(VerboseCategory.ResultProcessing, "Result message received for sample: " + BarCode);

                // Log results received from device
                LogResultsReceived(BarCode);
            }
            else if (recordType == "R")
            {
                // A failing R record is logged and skipped; the remaining records in the message
                // are still processed.
                try
                {
                    var deviceResult = GetResult(record);   // Get result from device

                    // Add to results list only if we can save to database
                    if (!string.IsNullOrEmpty(deviceResult.ResultValue) && deviceResult.CanSave)
                    {
                        var result = new LisResult
                        {
                            SampleNumber = BarCode,
                            TestCode = deviceResult.LisTestCode,
                            SubTestCode = deviceResult.LisSubTestCode,
                            Result = deviceResult.ResultValue
                        };
                        Results.Add(result);

                        // Log individual test results when available
                        LogTestResult(deviceResult.DeviceTestCode ?? "", deviceResult.TestName, deviceResult.ResultValue, "", deviceResult.DeviceSubTestCode);
                    }
                    else
                    {
                        // Use unified logging method for consistent error handling
                        var reason = string.IsNullOrEmpty(deviceResult.ResultValue) ? "empty value" : "not mapped";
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

    /// <summary>
    /// Receives and processes ASTM protocol messages from the Roche Infinity device.
    ///
    /// Handles ENQ (inquiry) messages with appropriate ACK/NACK responses,
    /// processes complete ASTM message sequences, and manages session cleanup
    /// after successful result processing or errors.
    /// </summary>
    /// <param name="message">Raw message received from the device.</param>
    protected override void GettingMessageTransfer(string message)
    {
        // An ENQ during a transfer is refused with NAK so the device retries later instead of
        // starting a second message.
        if (message == enq)   // Device sent an ENQ (inquiry) message, we are busy now
        {
            SendMessage(new Models.AppEventArgs.EvaluatorMessageEventArgs(nack, ""));
            LogVerbose(VerboseCategory.ProtocolState, "Infinity - Incoming ENQ rejected (busy processing)");
        }
        else
        {
            var bytes = Encoding.ASCII.GetBytes(message);
            #region END OF TRANSMISSION
            // The EOT may arrive alone or stuck to the end of the final chunk; in the second case
            // the chunk is ACKed and its data is kept.
            if (message == eot || bytes[^1] == eotDec)   // End of ASTM Message
            {
                if (message != eot) { SendAck(); }
                // A one-byte message that is only 0x04 is covered by the eot test and carries no
                // data to append.
                if (bytes.Length > 1 && bytes[^1] == eotDec)   // Remove end of text from the message
                {
                    PrepareMessage(message[..^1]); // finalize the message
                }

                // An empty message after EOT, or a framing error, ends the session without
                // analysing or saving anything.
                if (Error || FullMessage == "")  // Error on Communication, return message is ERROR or message is empty in message transfer process
                {
                    LogVerbose(VerboseCategory.ErrorRecovery, "Infinity - Message error or empty, moving to idle");
                    LogMonitorWarning("Communication error - session ended");
                    SetToIdleMode();
                    return;
                }

                // Structural validation happens here, once, after the full ASTM message
                // has accumulated and before analysis. A rejection skips the analyze/save
                // path entirely, sends NAK, and returns the evaluator to idle.
                if (!StructureValidator.TryFinalize(out var rejectReason))
                {
                    LogMonitorError("Message rejected - invalid structure: " + rejectReason);
                    LogSystem($"Session rejected ({rejectReason}) sample {BarCode}: {FullMessage}", "ERROR");
                    LogDeviceMessage("REJECTED (structure: " + rejectReason + "): " + FullMessage, LogDirection.In, Participant.Device);
                    SendNAck();
                    SetToIdleMode();
                    return;
                }

                AnalyzeMessage();  // Analyze the received ASTM message

                LogDeviceMessage(FullMessage, LogDirection.In, Participant.Device);

                // RequestType holds the value set by the last Q or O record analysed, so a message
                // with both is handled by whichever came last.
                if (RequestType == RequestType.Result)
                {
                    #region SAVE TO LIS   
                    if (Results.Count > 0)
                    {
                        try
                        {
                            // Log results to LIS system using centralized logging method
                            LogLISSaving(Results.Count);
                            SaveLisResults(Results);
                        }
                        catch (LISConnectionException)
                        {
                            LogLISError("saving results");
                        }
                        catch (Exception ex)
                        {
                            LogMonitorError("Error saving results: " + ex.Message);
                        }
                    }

                    #endregion
                    // Log session completion using centralized logging method
                    LogSessionComplete();
                    // The session always closes after EOT, even when the save failed or nothing
                    // was mapped.
                    SetToIdleMode();
                    return;
                }
                else if (RequestType == RequestType.Order)
                {
                    try
                    {
                        LogMonitorInfo("Query forward message received (ignored per protocol)");
                        LogSessionComplete();
                        SetToIdleMode();
                        return;
                    }
                    catch (Exception oqe)
                    {
                        LogMonitorError("Error processing query: " + oqe.Message);
                        LogSystem("Unknown Error: " + oqe.Message, "ERROR");
                        SetToIdleMode();
                    }
                }
            }
            #endregion
            #region TIMER TICK CONTROL
            // Every non-ENQ chunk restarts the timeout, so a slow but steady transfer is never cut
            // off.
            Timer.Reset();
            #endregion
            PrepareMessage(message);
        }
    }

    protected override string GetHeaderRecord()
    {
        #region H - Header Record
        var record = "H";
        string fn = DateTime.Now.ToString("yyyyMMddHHmmss");
        return record + "|" + @"\^&" + new string('|', 3) +   // 1-4
               HostName + new string('|', 7) +    // 5-11
               "P" + "||" +   // 12,13
               fn + cr;   // 14

        #endregion
    }
    protected override string GetPatientRecord(Patient patient)
    {
        #region P - Patient Information
        var record = "P";
        // Names are trimmed and cut to 80 characters; a name of 95 characters is sent as its first
        // 80.
        var patientName = patient.Name.Trim().Length > 80 ? patient.Name.Trim()[..80] : patient.Name.Trim();
        return record + "|1" + new string('|', 2) +  // 1-3
            patient.ID + new string('|', 2) +  // 4-5
            new string('^', 3) + patientName + new string('|', 2) + // 6-8
            patient.DateOfBirth + "|" + patient.Sex + new string('|', 4) + //9-11, 12-13
            BarCode + new string('|', 23) + // 15-17
            cr + lf;
        #endregion
    }
    protected override string FormatTestsForPayload(OrderTestResolutionResult resolution, LisOrder order)
    {
        #region O - Order Test Payload
        var payload = "";
        foreach (var test in resolution.TestsToSend)
        {
            // Each test becomes "^^^code" joined with "\" as the repeat delimiter; two tests A and
            // B give "^^^A\^^^B" after the trailing "\" is removed.
            payload += new string('^', 3) + test.Code + @"\";
        }
        // With no tests the payload stays empty instead of indexing an empty string.
        if (payload != "") payload = payload[..^1];

        return payload;
        #endregion
    }
    protected override string BuildOrderRecord(
        OrderTestResolutionResult resolution,
        LisOrder order,
        string formattedTestPayload)
    {
        return "O|1|" +                                      // 1-2
               order.SampleNumber + new string('|', 2) +     // 3-4
               formattedTestPayload + "|" +                   // 5
               resolution.Priority + "|" +                    // 6
               order.TransactionDate + new string('|', 5) +   // 7-10
               "A" + new string('|', 14) +                    // 14
               'O' +                                          // 21
               cr + lf;
    }

    #endregion
    /// <summary>
    /// Records are split on CR only; empty entries from CR LF pairs or trailing CRs are dropped.
    /// </summary>
    private static readonly string[] separator = ["\r"];

    /// <summary>
    /// Removes the static event subscription and stops the ticker; the ticker is also disposed on
    /// disconnect, so it may be disposed twice.
    /// </summary>
    public void Dispose()
    {
        Setting.OnSettingsUpdated -= Setting_OnSettingsUpdated;
        _keepAlive.Dispose();
    }
}
