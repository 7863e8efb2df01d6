/*
 * Runs a LabPro serial-line session for one analyzer. It handles the ENQ/ACK/NACK/EOT handshake
 * and collects checksum-checked frames into records until EOT, then parses them as one message. A
 * header record reprograms the delimiters, checksum type and timeout. A request record makes the
 * code look up the order and queue H, P, B, R and L frames, sending one frame per device ACK.
 * Patient records become one hierarchical JSON result per specimen, which is saved. Phase,
 * barcode, buffers and queues are shared across calls until SetToIdleMode clears them, and
 * keep-alive ticks send ENQ only while the line is idle.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using PelreTo.DatabaseLayer.Models;
using PelreTo.Evaluators.Behaviors;
using PelreTo.Helpers.Protocol;
using PelreTo.LisLayer.Models;
using PelreTo.LisLayer.Models.LIS;

namespace PelreTo.Evaluators.Beckman.LabPro;

/// <summary>
/// LabPro 5.x LIS interface. Handles ENQ/ACK/NACK/EOT framing,
/// record assembly, H-record reprogramming, and translates to/from PelreTo
/// LisOrder/LisResult types.
/// </summary>
public class LabPro : Evaluator, IHasExtraOptions, ITestExtraOptionsSchema, IDisposable
{
    #region Extra Options Configuration

    /// <summary>
    /// Prefix of the per-analyzer setting name; ResolveOutputOptions reads
    /// "LabProExtraOptions_{Analyzer.ID}", and the keep-alive behavior is constructed with the same
    /// string.
    /// </summary>
    public static string SettingKeyPrefix => "LabProExtraOptions";

    /// <summary>
    /// Device-level options. The three default texts become step 2 of ResolveInterpretationText's
    /// fallback chain once ResolveOutputOptions reads them back from the stored setting.
    /// </summary>
    public static List<ExtraOptionField> GetSchema()
    {
        return
        [
            new ExtraOptionField
            {
                Key = "KeepAliveTime",
                Label = "Keep Alive Time (minutes)",
                Type = "number",
                Value = 10,
                Min = 1,
                Max = 60
            },
            new ExtraOptionField
            {
                Key = "DefaultSusceptibleText",
                Label = "Default Susceptible Text (S)",
                Type = "text",
                Value = "S"
            },
            new ExtraOptionField
            {
                Key = "DefaultIntermediateText",
                Label = "Default Intermediate Text (I)",
                Type = "text",
                Value = "I"
            },
            new ExtraOptionField
            {
                Key = "DefaultResistantText",
                Label = "Default Resistant Text (R)",
                Type = "text",
                Value = "R"
            }
        ];
    }

    /// <summary>
    /// Per-test options. InterpretationChannel picks which CLSI interpretation column
    /// BuildHierarchicalResultJson reads for each MIC. The three texts are step 1 of
    /// ResolveInterpretationText, reached through ResolveChannelFromOrder and
    /// LabProTestOptionsExtractor.
    /// </summary>
    public static List<ExtraOptionField> GetTestOptionsSchema()
    {
        return
        [
            new ExtraOptionField
            {
                Key = "InterpretationChannel",
                Label = "Interpretation Channel",
                Type = "select",
                Value = "Systemic",
                Options = ["Systemic", "Urine"]
            },
            new ExtraOptionField
            {
                Key = "SusceptibleText",
                Label = "Susceptible Text (S)",
                Type = "text",
                Value = "Susceptible",
                LegacyKey = "InterpretationTexts.S"
            },
            new ExtraOptionField
            {
                Key = "IntermediateText",
                Label = "Intermediate Text (I)",
                Type = "text",
                Value = "Intermediate",
                LegacyKey = "InterpretationTexts.I"
            },
            new ExtraOptionField
            {
                Key = "ResistantText",
                Label = "Resistant Text (R)",
                Type = "text",
                Value = "Resistant",
                LegacyKey = "InterpretationTexts.R"
            }
        ];
    }

    /// <summary>
    /// Device-wide interpretation text overrides; a null or empty member means no override, so that
    /// code falls through to the built-in text.
    /// </summary>
    internal record OutputConfig(
        string? DefaultSusceptibleText,
        string? DefaultIntermediateText,
        string? DefaultResistantText)
    {
        /// <summary>
        /// Used when the setting is missing or cannot be read, so every code falls through to
        /// per-test or built-in texts.
        /// </summary>
        public static readonly OutputConfig Default = new(null, null, null);
    }

    /// <summary>
    /// Result holds the resolved display text and ResultCode the raw S/I/R code it came from.
    /// </summary>
    internal sealed record HierarchicalSusceptibility(
        string DrugCode,
        string DrugName,
        string Mic,
        string Result,
        string ResultCode);

    internal sealed record HierarchicalOrganism(
        string OrganismCode,
        string OrganismName);

    internal sealed record HierarchicalIsolate(
        string IsolateNumber,
        HierarchicalOrganism Organism,
        List<HierarchicalSusceptibility> Susceptibility);

    /// <summary>
    /// Top-level shape of the JSON stored in LisResult.Result, one per specimen.
    /// </summary>
    internal sealed record HierarchicalResult(
        string SampleNumber,
        string SampleType,
        string Growth,
        string Status,
        List<HierarchicalIsolate> Isolates);

    /// <summary>
    /// Property names are serialized in camelCase, e.g. SampleNumber becomes "sampleNumber" and
    /// IsolateNumber becomes "isolateNumber".
    /// </summary>
    private static readonly JsonSerializerOptions HierarchicalJsonOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    #endregion

    public override bool RequiresMessageAccumulation => true;

    // LabPro control characters
    private const string stx = "\x02";
    private const string etx = "\x03";
    private const string eot = "\x04";
    private const string enq = "\x05";
    private const string ack = "\x06";
    private const string nack = "\x15";
    private const string cr = "\x0D";
    private const string lf = "\x0A";

    // Default header values (will be overridden by H-record reprogramming)
    private string _fieldDelimiter = ",";
    private string _stringDelimiter = "\"";
    private string _delimitCharFlag = "N";
    /// <summary>
    /// Holds the enum's default value until a header record sets it; both frame parsing and frame
    /// creation use it.
    /// </summary>
    private ChecksumType _checksumType;
    private int _protocolType = 1;
    /// <summary>
    /// Returned by GetTimeoutSeconds; a header can change it only to a value from 15 to 999.
    /// </summary>
    private int _timeoutSeconds = 15;

    // Communication mode enum
    private enum LabProSessionPhase
    {
        /// <summary>
        /// No exchange in progress; device ENQs are accepted and keep-alive ticks may fire.
        /// </summary>
        Idle,
        /// <summary>
        /// A keep-alive ENQ has been sent; a device ENQ is still accepted and an EOT returns to
        /// Idle.
        /// </summary>
        KeepAlive,
        /// <summary>
        /// Receiving a device message; frames are collected until EOT.
        /// </summary>
        Transfer,
        /// <summary>
        /// Sending our order frames; device ACK and NACK drive the next step.
        /// </summary>
        SendingOrder
    }

    // Fields
    private LabProSessionPhase _phase = LabProSessionPhase.Idle;
    /// <summary>
    /// Sample number of the current session; empty means none is open, which HandleResultUpload
    /// uses to start a session only for the first specimen.
    /// </summary>
    private string _barcode = "";
    private readonly KeepAliveBehavior _keepAlive;
    private readonly List<LisResult> _results = new();
    /// <summary>
    /// Filled by BuildOrderFrames and drained one frame per device ACK.
    /// </summary>
    private readonly Queue<byte[]> _outgoingFrames = new();
    /// <summary>
    /// Last frame sent, resent on NACK; null before the first frame, so a NACK then repeats the ENQ
    /// instead.
    /// </summary>
    private byte[]? _pendingFrame;
    /// <summary>
    /// Counts NACKs while sending an order; HandleOrderNack gives up at three.
    /// </summary>
    private int _retryCount = 0;
    /// <summary>
    /// Raw bytes not yet consumed as complete frames; a partial frame stays here across Eval calls.
    /// </summary>
    private readonly List<byte> _receiveBuffer = new();
    /// <summary>
    /// Record contents of accepted frames in arrival order, parsed together at EOT.
    /// </summary>
    private readonly List<string> _accumulatedRecords = new();

    public LabPro(Analyzer analyzer) : base(analyzer, false)
    {
        _keepAlive = new KeepAliveBehavior(
            $"LabProExtraOptions_{Analyzer.ID}",
            10,
            60000);

        // Ticks only act while Idle or KeepAlive, so a tick never injects an ENQ into a transfer
        // or an order send.
        _keepAlive.OnKeepAliveTick += (_, _) =>
        {
            if (_phase == LabProSessionPhase.Idle || _phase == LabProSessionPhase.KeepAlive)
            {
                _phase = LabProSessionPhase.KeepAlive;
                SendEnq();
            }
        };
    }

    protected override int GetTimeoutSeconds() => _timeoutSeconds;

    /// <summary>
    /// Control characters are matched only when a message equals one of them alone. ENQ is handled
    /// in every phase. ACK, NACK and EOT arriving in a phase not listed below fall through to the
    /// data path and are appended to the receive buffer.
    /// </summary>
    protected override void Eval(string message)
    {
        // Frames are joined in _receiveBuffer, so the transport's accumulated text is released on
        // every call, control characters included.
        NotifyMessageComplete();

        // ENQ: Device asking to send data, or response to our keepalive/order
        if (message == enq)
        {
            // Pausing the keep-alive stops tick ENQs during the transfer. Clearing the records
            // drops anything left from a transfer that never reached EOT.
            if (_phase == LabProSessionPhase.Idle || _phase == LabProSessionPhase.KeepAlive)
            {
                _keepAlive.Pause();
                SendAck();
                _phase = LabProSessionPhase.Transfer;
                _accumulatedRecords.Clear();
            }
            else
            {
                // In Transfer or SendingOrder a new device ENQ is refused.
                SendNack();
            }
            return;
        }

        // EOT: End of transfer
        if (message == eot && _phase == LabProSessionPhase.Transfer)
        {
            HandleTransferComplete();
            return;
        }

        // ACK during order sending
        if (message == ack && _phase == LabProSessionPhase.SendingOrder)
        {
            HandleOrderAcknowledged();
            return;
        }

        // NACK during order sending
        if (message == nack && _phase == LabProSessionPhase.SendingOrder)
        {
            HandleOrderNack();
            return;
        }

        // EOT during keepalive or order sending
        if (message == eot && (_phase == LabProSessionPhase.KeepAlive || _phase == LabProSessionPhase.SendingOrder))
        {
            // Abandons any order being sent; queued and pending frames are dropped by
            // SetToIdleMode.
            SetToIdleMode();
            return;
        }

        // Data: append to buffer, process complete frames
        var messageBytes = MessageEncoding.GetBytes(message);
        _receiveBuffer.AddRange(messageBytes);
        ProcessReceivedData();
    }

    /// <summary>
    /// Walks the buffer from its start, taking one complete frame at a time. Each frame with a
    /// valid checksum is ACKed and its record content queued before the next is parsed. Consumed
    /// bytes are removed only at the end.
    /// </summary>
    private void ProcessReceivedData()
    {
        int offset = 0;
        while (offset < _receiveBuffer.Count)
        {
            if (!LabProFraming.HasCompleteFrame(_receiveBuffer.ToArray(), offset))
                break;

            int savedOffset = offset;
            // TryParseFrame advances offset past the frame it reads, through the ref parameter.
            var frame = LabProFraming.TryParseFrame(_receiveBuffer.ToArray(), ref offset, _checksumType);

            if (frame == null)
            {
                // Restoring offset keeps this frame's bytes in the buffer for the next call.
                offset = savedOffset; // Reset, wait for more data
                break;
            }

            // A bad checksum is NACKed and the frame is dropped, but the offset has already moved
            // past it, so the device is expected to resend that frame. With ChecksumType.Null
            // every parsed frame is accepted whatever its checksum flag.
            if (!frame.ChecksumValid && _checksumType != ChecksumType.Null)
            {
                SendNack();
                continue;
            }

            _retryCount = 0;
            SendAck();
            _accumulatedRecords.Add(frame.RecordContent);
        }

        if (offset > 0)
            _receiveBuffer.RemoveRange(0, offset);

        NotifyMessageComplete();
    }

    /// <summary>
    /// The records are split with the delimiters in effect before this message's header is applied.
    /// The header's values then hold for later messages and for any order frames built below.
    /// </summary>
    private void HandleTransferComplete()
    {
        var records = _accumulatedRecords.ToArray();
        _accumulatedRecords.Clear();

        var parser = new LabProMessageParser();
        var message = parser.Parse(records, _fieldDelimiter, _stringDelimiter);

        // Apply H-record reprogramming from the device's initiating message
        if (message.Header != null)
            ApplyHRecordReprogramming(message.Header);

        // A request record takes precedence over patient records. A message with neither returns
        // to Idle without sending anything.
        if (message.Request != null)
        {
            HandleOrderRequest(message);
        }
        else if (message.Patients.Count > 0)
        {
            HandleResultUpload(message);
        }
        else
        {
            SetToIdleMode();
        }
    }

    /// <summary>
    /// The request's RangeTypeDefinition is used as the barcode to look up. A blank value returns
    /// to Idle and sends EOT. A failed order lookup still answers the device, with an empty order.
    /// </summary>
    private void HandleOrderRequest(LabProMessage message)
    {
        var rangeTypeDefinition = message.Request!.RangeTypeDefinition;
        if (string.IsNullOrWhiteSpace(rangeTypeDefinition))
        {
            SetToIdleMode();
            SendEot();
            return;
        }

        _barcode = rangeTypeDefinition;
        StartSession(_barcode, SessionType.Order);
        _results.Clear();

        LisOrder order;
        try
        {
            order = GetLisOrder(_barcode, false);
        }
        catch
        {
            SendEmptyOrder();
            return;
        }

        // Frames are queued before the ENQ, so the device's ACK to that ENQ pulls the first frame.
        BuildOrderFrames(order);

        _phase = LabProSessionPhase.Idle;
        _retryCount = 0;
        BeginSendingOrder();
    }

    /// <summary>
    /// Builds one LisResult per specimen, replacing earlier entries under the same key when a final
    /// one arrives. It saves them all in one call, then closes with EOT and returns to Idle.
    /// </summary>
    private void HandleResultUpload(LabProMessage message)
    {
        var deviceConfig = ResolveOutputOptions();
        // Limited to this analyzer's test list; used both for the panel test code and for per-test
        // options.
        var candidateTests = TestData.GetTestsDataByDeviceID(Analyzer.SupportedDeviceID)
            .Where(t => t.TestListID == Analyzer.TestListID)
            .ToList();
        // Maps each sample|test key to its index in _results for AddOrReplaceResult.
        var replacementKeys = new Dictionary<string, int>();

        foreach (var patient in message.Patients)
        {
            foreach (var specimen in patient.Specimens)
            {
                // Falls back to the patient ID when the specimen has no number.
                var sampleNumber = !string.IsNullOrWhiteSpace(specimen.SpecimenNumber)
                    ? specimen.SpecimenNumber
                    : patient.PatientId;

                // Only the first specimen opens a session; later specimens in the same upload are
                // saved under it.
                if (string.IsNullOrWhiteSpace(_barcode))
                {
                    _barcode = sampleNumber;
                    StartSession(_barcode, SessionType.Result);
                }

                // One hierarchical result per specimen (one LisResult), with all
                // isolates nested, keyed on (SampleNumber, TestCode).
                LisOrder order;
                try
                {
                    order = GetLisOrder(sampleNumber, false);
                }
                catch
                {
                    // A failed lookup still yields a result, with an empty test code and sample
                    // type unless the empty order supplies them.
                    order = new LisOrder();
                }

                var result = new LisResult
                {
                    SampleNumber = sampleNumber,
                    TestCode = ResolvePanelLisTestCode(specimen, order, candidateTests),
                    SubTestCode = "",
                    Result = BuildHierarchicalResultJson(specimen, sampleNumber, order, deviceConfig, candidateTests)
                };

                // Final when the specimen, or any one of its isolates, has status "F".
                var hasFinal = specimen.SpecimenStatus == "F" ||
                    specimen.Isolates.Any(i => i.IsolateStatus == "F");
                var key = BuildReplacementKey(sampleNumber, result.TestCode);
                // Example: sample "123" with test "ABC" sent as preliminary then final in one
                // message leaves a single entry, the final one, at index 0.
                AddOrReplaceResult(_results, replacementKeys, key, result, hasFinal);
            }
        }

        if (_results.Count > 0)
            SaveLisResults(_results.ToList());

        _results.Clear();
        SendEot();
        SetToIdleMode();
    }

    /// <summary>
    /// Takes the first non-empty TestGroupCode among the isolates. It returns the LISTestID of a
    /// candidate test whose Code equals it and whose LISTestID is in the order. Example: order
    /// tests ["X","MIC01"] with a candidate Code matching the group and LISTestID "MIC01" gives
    /// "MIC01"; with no such candidate it gives "X". With no order tests it gives "".
    /// </summary>
    internal static string ResolvePanelLisTestCode(
        LabProBRecord specimen,
        LisOrder order,
        IReadOnlyList<TestData> candidateTests)
    {
        // Prefer the panel-level code from the R-records; confirm it's in the order.
        var panelCode = specimen.Isolates
            .Select(i => i.TestGroupCode)
            .FirstOrDefault(c => !string.IsNullOrEmpty(c));

        if (!string.IsNullOrEmpty(panelCode) && order?.Tests is { Count: > 0 })
        {
            var match = candidateTests.FirstOrDefault(t =>
                t.Code == panelCode && order.Tests.Contains(t.LISTestID));
            if (match is not null)
                return match.LISTestID;
        }

        // Fallback: first order test.
        if (order?.Tests is { Count: > 0 })
            return order.Tests[0];

        return "";
    }

    /// <summary>
    /// Example: "123" and "ABC" give "123|ABC".
    /// </summary>
    internal static string BuildReplacementKey(string sampleNumber, string testCode)
        => sampleNumber + "|" + testCode;

    /// <summary>
    /// A final result replaces the entry recorded for its key. Anything else is appended and the
    /// map is pointed at the new entry, so a later final result replaces the newest one for that
    /// key.
    /// </summary>
    internal static void AddOrReplaceResult(
        List<LisResult> results,
        Dictionary<string, int> keyToIndex,
        string key,
        LisResult result,
        bool isFinal)
    {
        if (isFinal && keyToIndex.TryGetValue(key, out var idx))
        {
            results[idx] = result;
        }
        else
        {
            results.Add(result);
            keyToIndex[key] = results.Count - 1;
        }
    }

    /// <summary>
    /// Resolves the per-test options (interpretation channel and texts) via a
    /// direct Code/LISTestID lookup using the order and candidate tests.
    /// Falls back to the systemic channel without text overrides.
    /// </summary>
    internal static LabProParsedOptions ResolveChannelFromOrder(
        string testGroupCode,
        LisOrder order,
        IReadOnlyList<TestData> candidateTests)
    {
        // Null texts here let ResolveInterpretationText fall through to the device defaults.
        var defaults = new LabProParsedOptions("Systemic", null, null, null);

        if (string.IsNullOrEmpty(testGroupCode) || order?.Tests == null || order.Tests.Count == 0)
            return defaults;

        // A match needs both the code and its presence in the order; the first such candidate
        // wins.
        var match = candidateTests.FirstOrDefault(t =>
            t.Code == testGroupCode && order.Tests.Contains(t.LISTestID));

        if (match != null)
            return LabProTestOptionsExtractor.Extract(match);

        return defaults;
    }

    /// <summary>
    /// Reads the per-analyzer setting as a JSON object, and each missing property becomes null. Any
    /// parse failure, or a property that is not a string or null, makes GetString or TryGetProperty
    /// throw. Default is then returned, dropping all three values.
    /// </summary>
    private OutputConfig ResolveOutputOptions()
    {
        var setting = Setting.GetSettingsByName($"{SettingKeyPrefix}_{Analyzer.ID}");
        if (setting.Value == null)
            return OutputConfig.Default;

        try
        {
            using var doc = JsonDocument.Parse(setting.Value);
            var root = doc.RootElement;

            var defaultS = root.TryGetProperty("DefaultSusceptibleText", out var s) ? s.GetString() : null;
            var defaultI = root.TryGetProperty("DefaultIntermediateText", out var i) ? i.GetString() : null;
            var defaultR = root.TryGetProperty("DefaultResistantText", out var r) ? r.GetString() : null;

            return new OutputConfig(defaultS, defaultI, defaultR);
        }
        catch
        {
            return OutputConfig.Default;
        }
    }

    /// <summary>
    /// Resolves an interpretation text via the fallback chain:
    /// per-test override → device default → built-in text (raw code if unknown).
    /// </summary>
    internal static string ResolveInterpretationText(
        string rawCode,
        OutputConfig deviceConfig,
        LabProParsedOptions perTestOptions)
    {
        // Empty or null codes are returned as they are, skipping every step.
        if (string.IsNullOrEmpty(rawCode))
            return rawCode;

        // Step 1: per-test text override
        var perTestText = rawCode switch
        {
            "S" => perTestOptions.SusceptibleText,
            "I" => perTestOptions.IntermediateText,
            "R" => perTestOptions.ResistantText,
            _ => null
        };
        // Example: raw "R" with per-test ResistantText "" and device default "Res" gives "Res";
        // with neither set it gives "Resistant".
        if (!string.IsNullOrEmpty(perTestText))
            return perTestText;

        // Step 2: device default from ExtraOptions
        var deviceDefault = rawCode switch
        {
            "S" => deviceConfig.DefaultSusceptibleText,
            "I" => deviceConfig.DefaultIntermediateText,
            "R" => deviceConfig.DefaultResistantText,
            _ => null
        };
        // If the device setting was saved with its schema values, this step returns the single
        // letters "S", "I" or "R".
        if (!string.IsNullOrEmpty(deviceDefault))
            return deviceDefault;

        // Step 3: built-in text, or the raw code if unknown
        return rawCode switch
        {
            "S" => "Susceptible",
            "I" => "Intermediate",
            "R" => "Resistant",
            _ => rawCode
        };
    }

    /// <summary>
    /// Builds a hierarchical JSON for one specimen: SampleNumber, SampleType,
    /// Growth, Status, Isolates (with nested Organism+Susceptibility).
    /// </summary>
    internal static string BuildHierarchicalResultJson(
        LabProBRecord specimen,
        string sampleNumber,
        LisOrder? order,
        OutputConfig deviceConfig,
        IReadOnlyList<TestData> candidateTests)
    {
        var sampleType = order?.SampleType ?? "";
        // POSITIVE whenever at least one isolate is present, whatever its results.
        var growth = specimen.Isolates.Count > 0 ? "POSITIVE" : "NEGATIVE";
        // Same final rule as hasFinal in HandleResultUpload.
        var status = (specimen.SpecimenStatus == "F" ||
            specimen.Isolates.Any(i => i.IsolateStatus == "F"))
            ? "F" : "P";

        var isolates = new List<HierarchicalIsolate>();
        foreach (var isolate in specimen.Isolates)
        {
            // Options come from each isolate's own TestGroupCode, so isolates in one specimen may
            // use different channels and texts.
            var perTestOptions = ResolveChannelFromOrder(isolate.TestGroupCode, order, candidateTests);

            var isolateSus = new List<HierarchicalSusceptibility>();
            foreach (var mic in isolate.MicTests)
            {
                // Suppressed MICs are left out of the JSON entirely.
                if (mic.ResultSuppressed) continue;

                // Only the exact value "Urine" selects the urine column; anything else reads the
                // systemic one.
                var rawCode = perTestOptions.InterpretationChannel == "Urine"
                    ? mic.ClsiUrineInterpretation
                    : mic.ClsiSystemicInterpretation;
                var resolvedText = ResolveInterpretationText(rawCode, deviceConfig, perTestOptions);

                isolateSus.Add(new HierarchicalSusceptibility(
                    mic.DrugTestCode,
                    mic.DrugTestDescription,
                    mic.MicValue,
                    resolvedText,
                    rawCode));
            }

            isolates.Add(new HierarchicalIsolate(
                isolate.IsolateNumber,
                new HierarchicalOrganism(isolate.OrganismCode, isolate.OrganismName),
                isolateSus));
        }

        var result = new HierarchicalResult(sampleNumber, sampleType, growth, status, isolates);
        return JsonSerializer.Serialize(result, HierarchicalJsonOptions);
    }

    /// <summary>
    /// Sends a placeholder order with an empty test list. The barcode serves as both sample number
    /// and patient ID, with today's date of birth and sex 'U'. The device thus gets a full exchange
    /// instead of no reply.
    /// </summary>
    private void SendEmptyOrder()
    {
        var order = new LisOrder
        {
            SampleNumber = _barcode,
            Tests = [],
            Patient = new Patient
            {
                ID = _barcode,
                Name = "",
                DateOfBirth = DateTime.Now.ToString("yyyyMMdd"),
                Sex = 'U'
            },
            TransactionDate = DateTime.Now.ToString("yyyyMMddHHmmss"),
            Priority = "R"
        };
        BuildOrderFrames(order);
        _phase = LabProSessionPhase.Idle;
        _retryCount = 0;
        BeginSendingOrder();
    }

    /// <summary>
    /// Bids for the line; the device's ACK reaches Eval in SendingOrder and goes to
    /// HandleOrderAcknowledged, which sends the first frame.
    /// </summary>
    private void BeginSendingOrder()
    {
        _phase = LabProSessionPhase.SendingOrder;
        _retryCount = 0;
        SendEnq();
    }

    /// <summary>
    /// Each ACK sends the next queued frame. The ACK after the last frame marks the order
    /// processed, sends EOT and returns to Idle. Example: H, P, B, two R and L make six frames, so
    /// the seventh ACK, counting the one for the ENQ, ends the exchange.
    /// </summary>
    private void HandleOrderAcknowledged()
    {
        if (_outgoingFrames.Count > 0)
        {
            var frame = _outgoingFrames.Dequeue();
            _pendingFrame = frame;
            // The frame bytes are turned back into text with the same encoding used on receive.
            SendMessage(new Models.AppEventArgs.EvaluatorMessageEventArgs(MessageEncoding.GetString(frame), ""));
        }
        else
        {
            SetLisOrderProcessed(_barcode, []);
            SendEot();
            SetToIdleMode();
        }
    }

    private void HandleOrderNack()
    {
        _retryCount++;
        // The third consecutive NACK abandons the order with EOT. Earlier NACKs resend the frame
        // in flight, or the ENQ when no frame has been sent yet.
        if (_retryCount >= 3)
        {
            SendEot();
            SetToIdleMode();
        }
        else if (_pendingFrame != null)
        {
            SendMessage(new Models.AppEventArgs.EvaluatorMessageEventArgs(MessageEncoding.GetString(_pendingFrame), ""));
        }
        else
        {
            SendEnq();
        }
    }

    /// <summary>
    /// Empty delimiter fields keep the current values, while the checksum type is always taken from
    /// the header. Protocol type and timeout are kept unless in range: a timeout of 10 is ignored,
    /// while 30 is applied.
    /// </summary>
    private void ApplyHRecordReprogramming(LabProHRecord header)
    {
        if (!string.IsNullOrEmpty(header.FieldDelimiter))
            _fieldDelimiter = header.FieldDelimiter;
        if (!string.IsNullOrEmpty(header.StringDelimiter))
            _stringDelimiter = header.StringDelimiter;
        if (!string.IsNullOrEmpty(header.DelimitCharFlag))
            _delimitCharFlag = header.DelimitCharFlag;
        _checksumType = header.ChecksumType;
        if (header.ProtocolType >= 1 && header.ProtocolType <= 31)
            _protocolType = header.ProtocolType;
        if (header.TimeoutSeconds >= 15 && header.TimeoutSeconds <= 999)
            _timeoutSeconds = header.TimeoutSeconds;
    }

    /// <summary>
    /// Queues frames in the order H, P, B, one R per test to send, then L, each framed with the
    /// current checksum type. Any frames from an earlier order are cleared first. order.Patient
    /// must be set.
    /// </summary>
    private void BuildOrderFrames(LisOrder order)
    {
        _outgoingFrames.Clear();

        // H-record
        var hRecord = GetHeaderRecord();
        _outgoingFrames.Enqueue(LabProFraming.CreateFrame(hRecord, _checksumType));

        // P-record
        var pRecord = GetPatientRecord(order.Patient!);
        _outgoingFrames.Enqueue(LabProFraming.CreateFrame(pRecord, _checksumType));

        // B-record
        var bRecord = GetSpecimenRecord(order);
        _outgoingFrames.Enqueue(LabProFraming.CreateFrame(bRecord, _checksumType));

        // One R-record per test
        var deviceTests = ResolveOrderTests(order, Analyzer.SupportedDeviceID, Analyzer.TestListID);
        foreach (var test in deviceTests.TestsToSend)
        {
            var rRecord = GetIsolateRecord(test, order);
            _outgoingFrames.Enqueue(LabProFraming.CreateFrame(rRecord, _checksumType));
        }

        // L-record
        var lRecord = GetTerminationRecord();
        _outgoingFrames.Enqueue(LabProFraming.CreateFrame(lRecord, _checksumType));
    }

    private string GetHeaderRecord()
    {
        // Echoes the current delimiter, checksum (as its enum number), protocol type and timeout
        // settings back to the device.
        return $"H,PelreTo,,LabProInterface,5.0,{_fieldDelimiter},{_stringDelimiter},{_delimitCharFlag},{(int)_checksumType},{_protocolType},{_timeoutSeconds},N";
    }

    private static string GetPatientRecord(Patient patient)
    {
        // Example: ID "123", null name, birth date "20000101", sex 'U' gives
        // "P,1,123,,,,20000101,U".
        var name = patient.Name ?? "";
        return $"P,1,{patient.ID},{name},,,{patient.DateOfBirth},{patient.Sex}";
    }

    // B-record fields 7 and 9 carry the specimen source and the collection type
    // flag. For URINE we send exactly "URINE" in field 7 and flag field 9 with "Y";
    // otherwise field 7 stays empty and field 9 is "N".
    internal static string GetSpecimenRecord(LisOrder order)
    {
        var (specimenSource, collectionType) = ResolveSpecimenSourceFields(order.SampleType);
        // Example: SampleNumber "123", no patient and SampleType "urine " gives
        // "B,1,123,123,,,URINE,,Y".
        return $"B,1,{order.SampleNumber},{order.Patient?.ID ?? order.SampleNumber},,,{specimenSource},,{collectionType}";
    }

    internal static (string SpecimenSource, string CollectionType) ResolveSpecimenSourceFields(string? sampleType)
    {
        // Trimmed and case-insensitive, so " Urine" counts; null does not.
        var isUrine = string.Equals(sampleType?.Trim(), "URINE", StringComparison.OrdinalIgnoreCase);
        return isUrine ? ("URINE", "Y") : ("", "N");
    }

    internal static string GetIsolateRecord(TestData test, LisOrder order)
    {
        // field[2]="1" = isolate number; field[3]="1" = test group result sequence number.
        return "R,1,1," + order.SampleNumber + "," + test.Code;
    }

    private static string GetTerminationRecord()
    {
        return "L,1,N";
    }

    /// <summary>
    /// Clears every piece of per-exchange state, stops the base timer, resets the session and
    /// resumes keep-alive ticks. Every abort and completion path in this class ends here.
    /// </summary>
    private void SetToIdleMode()
    {
        _phase = LabProSessionPhase.Idle;
        _barcode = "";
        _results.Clear();
        _outgoingFrames.Clear();
        _pendingFrame = null;
        _retryCount = 0;
        _receiveBuffer.Clear();
        _accumulatedRecords.Clear();

        Timer.Stop();
        ResetSession();
        _keepAlive.Resume();
    }

    /// <summary>
    /// A timeout closes the line with EOT before resetting.
    /// </summary>
    protected override void HandleTimeout()
    {
        SendEot();
        SetToIdleMode();
    }

    private void SendAck(int delay = 0)
    {
        // A positive delay blocks the calling thread; the calls shown here pass none.
        if (delay > 0) Task.Delay(delay).Wait();
        SendMessage(new Models.AppEventArgs.EvaluatorMessageEventArgs(ack, ""));
    }

    private void SendNack()
    {
        SendMessage(new Models.AppEventArgs.EvaluatorMessageEventArgs(nack, ""));
    }

    private void SendEnq()
    {
        SendMessage(new Models.AppEventArgs.EvaluatorMessageEventArgs(enq, ""));
    }

    private void SendEot()
    {
        SendMessage(new Models.AppEventArgs.EvaluatorMessageEventArgs(eot, ""));
    }

    /// <summary>
    /// Keep-alive ticks begin only once the device is connected.
    /// </summary>
    public override void OnDeviceConnected()
    {
        _keepAlive.Start();
    }

    public override void OnDeviceDisconnected()
    {
        _keepAlive.Dispose();
    }

    public void Dispose()
    {
        _keepAlive.Dispose();
    }
}
