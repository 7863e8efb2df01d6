/*
 * Evaluates iCare iPOCT results in one of two wire formats, chosen per analyzer. The first is HL7
 * text, handled by the inherited HL7 pipeline with iCare-specific sample-ID and OBX parsing; the
 * second is a binary "Simple" framing that carries JSON. ProtocolMode, StrictCrc and
 * SampleIdSource are read from a JSON setting named after the analyzer ID and reloaded whenever
 * that setting is updated, so a running evaluator changes behaviour without being rebuilt. Eval
 * routes each received chunk by ProtocolMode; in Simple mode bytes accumulate in _simpleBuffer
 * across calls until a full frame is present. Both modes pass test codes through ProcessResult,
 * and neither sends a reply to the device.
 */
using PelreTo.Enums;
using PelreTo.Enums.Protocol;
using PelreTo.DatabaseLayer.Models;
using PelreTo.DatabaseLayer.Models.DatabaseEventArgs;
using PelreTo.Evaluators;
using PelreTo.Models;

using Newtonsoft.Json.Linq;

using System;
using System.Collections.Generic;
using System.Text;
using VerboseCategory = PelreTo.Enums.Logging.VerboseCategory;

namespace PelreTo.Evaluators.HL7.Sinocare
{
    public class ICare : HL7, IHasExtraOptions
    {
        #region FIELDS
        /// <summary>
        /// Compared case-insensitively by Eval: "Simple" selects the framed JSON path, and any
        /// other value, including unknown ones, falls through to HL7.
        /// </summary>
        protected string ProtocolMode { get; set; } = "HL7";
        /// <summary>
        /// Only consulted in Simple mode: when true a frame whose CRC does not match is dropped,
        /// when false it is still processed after a warning.
        /// </summary>
        protected bool StrictCrc { get; set; } = true;
        /// <summary>
        /// Chooses the sample-number source in both modes: "PatientId" and "PatientName" select
        /// PID-3/PID-5 or medicalRecordNo/name, and anything else selects MSH-13 or number.
        /// </summary>
        protected string SampleIdSource { get; set; } = "TestId";
        /// <summary>
        /// Holds raw bytes left over between Eval calls in Simple mode so a frame split across
        /// several reads can be reassembled; only EvalSimple trims it, and it is cleared on timeout
        /// or disconnect.
        /// </summary>
        protected readonly List<byte> _simpleBuffer = new();

        /// <summary>
        /// Last setting record loaded for this analyzer; the update handler replaces it before
        /// LoadSettings re-reads it.
        /// </summary>
        protected Setting SettingData;
        protected readonly string SettingName;
        #endregion

        #region PROPERTIES
        public static string SettingKeyPrefix => "ICareExtraOptions";

        /// <summary>
        /// Describes the three options as editable fields; the keys match the JSON property names
        /// LoadSettings reads, and the default values here match its fallbacks.
        /// </summary>
        public static List<ExtraOptionField> GetSchema() =>
        [
            new ExtraOptionField { Key = "ProtocolMode", Label = "Protocol Mode", Type = "select", Value = "HL7", Options = ["HL7", "Simple"] },
            new ExtraOptionField { Key = "StrictCrc", Label = "Strict CRC Check (Simple mode)", Type = "checkbox", Value = true },
            new ExtraOptionField { Key = "SampleIdSource", Label = "Sample ID Source", Type = "select", Value = "TestId", Options = ["TestId", "PatientId", "PatientName"] }
        ];
        #endregion

        #region CONSTRUCTOR
        public ICare(Analyzer analyzer)
            : base(analyzer)
        {
            VersionID = "2.3.1";
            DeviceName = "iCare iPOCT";
            HasResponse = false;
            
            // Load settings from DB
            SettingName = SettingKeyPrefix + "_" + Analyzer.ID.ToString();
            SettingData = Setting.GetSettingsByName(SettingName);
            LoadSettings();
            // Subscribing to the static event lets later edits to this setting take effect at
            // runtime; the handler filters by name, so updates for other analyzers are ignored.
            Setting.OnSettingsUpdated += Setting_OnSettingsUpdated;

            LogVerbose(VerboseCategory.SessionLifecycle, $"iCare iPOCT evaluator initialized (ProtocolMode={ProtocolMode}, StrictCrc={StrictCrc}, SampleIdSource={SampleIdSource})");
        }

        /// <summary>
        /// A missing or blank setting becomes an empty JSON object, so every option takes its
        /// default; otherwise each absent key falls back on its own.
        /// </summary>
        protected void LoadSettings()
        {
            try
            {
                var settingsObj = string.IsNullOrWhiteSpace(SettingData?.Value) ? new JObject() : JObject.Parse(SettingData.Value);
                ProtocolMode = settingsObj["ProtocolMode"]?.ToString() ?? "HL7";
                // StrictCrc stays true unless the key is present; Convert.ToBoolean accepts
                // "true"/"false" text in any letter case, and any other text throws into the catch
                // below.
                StrictCrc = settingsObj["StrictCrc"] == null || Convert.ToBoolean(settingsObj["StrictCrc"].ToString());
                SampleIdSource = settingsObj["SampleIdSource"]?.ToString() ?? "TestId";
            }
            catch (Exception ex)
            {
                // Any failure, such as invalid JSON or a non-boolean StrictCrc, resets all three
                // options to their defaults, not just the faulty one.
                LogSystem($"Error loading iCare settings: {ex.Message}", "ERROR");
                ProtocolMode = "HL7";
                StrictCrc = true;
                SampleIdSource = "TestId";
            }
        }

        /// <summary>
        /// Runs for every setting update; only a setting with this evaluator's exact name replaces
        /// SettingData and triggers a reload.
        /// </summary>
        protected void Setting_OnSettingsUpdated(object sender, SettingsUpdatedEventArgs e)
        {
            if (e.NewSetting.Name == SettingName)
            {
                SettingData = e.NewSetting;
                LoadSettings();
            }
        }
        #endregion

        #region METHODS

        public override Encoding MessageEncoding => Encoding.Latin1;

        protected override int GetTimeoutSeconds() => 30;

        /// <summary>
        /// Replaces the inherited ACK with a log line only, so neither protocol mode writes a reply
        /// to the device.
        /// </summary>
        protected override void SendAck(bool isOk = true)
        {
            LogVerbose(VerboseCategory.DataSending, "iCare - No ACK sent (unidirectional, device ignores replies)");
        }

        /// <summary>
        /// SampleIdSource is compared case-insensitively here; the result is the first ^ component,
        /// trimmed, or "" when no suitable segment exists or parsing throws. Splitting on '|' puts
        /// the segment name in fields[0], so for PID fields[n] is PID-n, while for MSH the first
        /// '|' is MSH-1 itself, making fields[12] MSH-13.
        /// </summary>
        protected override string GetOrderSampleNumber(string Message)
        {
            try
            {
                // Determine configure source for sample ID (Test ID / PID-3 / PID-5)
                if (SampleIdSource.Equals("PatientId", StringComparison.OrdinalIgnoreCase))
                {
                    LogVerbose(VerboseCategory.OrderRequest, "iCare - Extracting sample number from PID-3");
                    String[] lines = Message.Split(new String[] { EndOfLine }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (String line in lines)
                    {
                        // Only the first PID line with more than three fields is used; a shorter
                        // PID line is skipped and later lines are still tried.
                        if (GetRecordType(line) == PatientIdentificationRecordType)
                        {
                            String[] fields = line.Split('|');
                            if (fields.Length > 3)
                            {
                                // Example: "PID|1||ABC123^^^HOSP" gives fields[3] =
                                // "ABC123^^^HOSP" and a sample number of "ABC123".
                                String sampleNumber = fields[3].Split('^')[0].Trim();
                                LogVerboseParsing(PatientIdentificationRecordType, "Field3_PID3_SampleNumber", sampleNumber);
                                return sampleNumber;
                            }
                        }
                    }
                    return "";
                }
                else if (SampleIdSource.Equals("PatientName", StringComparison.OrdinalIgnoreCase))
                {
                    LogVerbose(VerboseCategory.OrderRequest, "iCare - Extracting sample number from PID-5");
                    String[] lines = Message.Split(new String[] { EndOfLine }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (String line in lines)
                    {
                        if (GetRecordType(line) == PatientIdentificationRecordType)
                        {
                            String[] fields = line.Split('|');
                            if (fields.Length > 5)
                            {
                                // Only the text before the first ^ is kept, e.g. "SMITH" from
                                // "SMITH^JOHN".
                                String sampleNumber = fields[5].Split('^')[0].Trim();
                                LogVerboseParsing(PatientIdentificationRecordType, "Field5_PID5_SampleNumber", sampleNumber);
                                return sampleNumber;
                            }
                        }
                    }
                    return "";
                }
                
                // Default: Extract from MSH-13
                LogVerbose(VerboseCategory.OrderRequest, "iCare - Extracting sample number from MSH-13");
                String[] messageLines = Message.Split(new String[] { EndOfLine }, StringSplitOptions.RemoveEmptyEntries);
                foreach (String line in messageLines)
                {
                    if (GetRecordType(line) == HeaderRecordType)
                    {
                        String[] fields = line.Split('|');
                        if (fields.Length > 12)
                        {
                            // Usually MSH-13 follows {ID^TYPE}. first component is the ID
                            String sampleNumber = fields[12].Split('^')[0].Trim();
                            LogVerboseParsing(HeaderRecordType, "Field12_MSH13_SampleNumber", sampleNumber);
                            return sampleNumber;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogVerbose(VerboseCategory.ErrorRecovery, $"Error extracting sample number: {ex.Message}");
                return "";
            }

            // Reached when no MSH line has at least 13 fields.
            return "";
        }

        /// <summary>
        /// Only sample results are checked: QC results and non-result messages go to the base
        /// handler unchanged, while a sample result whose configured source yields a blank number
        /// is dropped without calling the base.
        /// </summary>
        protected override void AnalyzeMessage(string Message)
        {
            // Reject any result message where the configured Sample ID source is empty
            if (GetMessageType(Message) == RequestType.Result && GetResultType(Message) == ResultType.Sample)
            {
                string sampleNumber = GetOrderSampleNumber(Message);
                if (string.IsNullOrWhiteSpace(sampleNumber))
                {
                    // Maps the setting to the HL7 field name shown in the rejection message.
                    string sourceLabel = SampleIdSource switch
                    {
                        "PatientId" => "PID-3",
                        "PatientName" => "PID-5",
                        _ => "MSH-13"
                    };
                    string reason = $"iCare HL7 message rejected: missing sample number in {sourceLabel}";
                    LogMonitorError(reason);
                    LogSystem(reason, "ERROR");
                    // Puts the evaluator back to idle because processing of this message stops
                    // here.
                    SetToIdleMode();
                    return;
                }
            }
            
            base.AnalyzeMessage(Message);
        }

        /// <summary>
        /// A segment needs at least six fields so that OBX-5 exists; short segments and blank
        /// values return a non-saveable Result, and otherwise OBX-3's first component and trimmed
        /// OBX-5 go to ProcessResult with the current BarCode as the sample ID.
        /// </summary>
        protected override Result GetResult(string segment)
        {
            LogVerbose(VerboseCategory.ResultProcessing, "iCare - Extracting result from OBX segment");
            
            String[] fields = segment.Split('|');
            
            if (fields.Length <= 5)
            {
                LogVerbose(VerboseCategory.ValidationCheck, $"OBX segment has insufficient fields ({fields.Length})");
                return new Result { CanSave = false };
            }

            // OBX-3 = Observation Identifier: 776^Glu^99MINDRAY → testCode = 776 (first component)
            String testCode = fields[3].Split('^')[0].Trim();
            // OBX-5 = Observation Result: Unit-Less → resultValue = "Unit-Less"
            String resultValue = fields[5].Trim();
            
            if (string.IsNullOrEmpty(resultValue))
            {
                LogVerbose(VerboseCategory.ValidationCheck, $"Result skipped: empty value for test '{testCode}'");
                return new Result { CanSave = false, DeviceTestCode = testCode, ResultValue = resultValue, SkipReason = "empty value" };
            }

            LogVerboseParsing(ObservationResultRecordType, "Field3_DeviceTestCode", testCode);
            LogVerboseParsing(ObservationResultRecordType, "Field5_DisplayValue", resultValue);

            // ProcessResult override encapsulates device mapping DB lookups + results building.
            // super classes can override ProcessResult to derive whether it's group-based or single test.
            return ProcessResult(testCode, resultValue, BarCode);
        }

        /// <summary>
        /// GetResult (HL7) and EvalSimple (Simple) both call this, so a subclass override changes
        /// mapping for both modes; here the device code becomes the parent test code and the
        /// sub-test code is empty.
        /// </summary>
        protected virtual Result ProcessResult(string testCode, string value, string sampleId)
        {
            // Individual tests with LIS mapping:
            //   DeviceTestCode: "776" (Glu/Mindray)
            //   DisplayValue: "Unit-Less" (or numeric result)
            
            return ProcessDeviceResult(
                testCode,
                value,
                sampleId,
                ""
            );
        }

        protected override void Eval(string message)
        {
            // A case-insensitive match, so "simple" or "SIMPLE" also selects the framed path.
            if (ProtocolMode.Equals("Simple", StringComparison.OrdinalIgnoreCase))
            {
                EvalSimple(message);
                return;
            }
            
            // Default HL7 mode
            base.Eval(message);
        }

        /// <summary>
        /// Appends the chunk to _simpleBuffer and extracts every complete frame in arrival order. A
        /// frame is 'S' 'N', a big-endian 2-byte length, then length bytes made of a 2-byte type,
        /// the JSON body and a 2-byte CRC. Incomplete data stays buffered for the next call.
        /// </summary>
        private void EvalSimple(string message)
        {
            try
            {
                // Latin1 maps each char U+0000 to U+00FF to the single byte of the same value, so
                // text decoded with the Latin1 MessageEncoding turns back into the original bytes
                // here.
                byte[] receivedBytes = Encoding.Latin1.GetBytes(message);
                _simpleBuffer.AddRange(receivedBytes);

                while (true)
                {
                    if (_simpleBuffer.Count < 2) break;

                    // Find SN marker (0x53, 0x4E)
                    int snIndex = -1;
                    for (int i = 0; i < _simpleBuffer.Count - 1; i++)
                    {
                        if (_simpleBuffer[i] == 0x53 && _simpleBuffer[i + 1] == 0x4E)
                        {
                            snIndex = i;
                            break;
                        }
                    }

                    // With no marker the buffer is discarded, except a trailing 'S' whose 'N' may
                    // not have arrived yet; keeping that one byte lets a marker split across two
                    // reads still be found.
                    if (snIndex == -1)
                    {
                        // If last char is 'S', keep it for next chunk, else clear
                        if (_simpleBuffer[^1] == 0x53)
                        {
                            _simpleBuffer.RemoveRange(0, _simpleBuffer.Count - 1);
                        }
                        else
                        {
                            _simpleBuffer.Clear();
                        }
                        break;
                    }

                    // Drops bytes before the marker so the frame always starts at index 0 for the
                    // offsets used below.
                    if (snIndex > 0)
                    {
                        _simpleBuffer.RemoveRange(0, snIndex);
                    }

                    // The marker is present but the two length bytes have not arrived yet; the
                    // timer is reset while waiting.
                    if (_simpleBuffer.Count < 4)
                    {
                        Timer.Reset();
                        break;
                    }

                    // Parse 2-byte length (Big-Endian) at offset 2-3
                    int length = (_simpleBuffer[2] << 8) | _simpleBuffer[3];
                    // A length below 4 cannot hold the type and CRC; dropping only the two marker
                    // bytes and rescanning lets a real marker later in the buffer be found.
                    if (length < 4 || length > 65535)
                    {
                        LogMonitorError($"Invalid Simple frame length: {length}");
                        _simpleBuffer.RemoveRange(0, 2);
                        continue;
                    }

                    // Example: length bytes 0x00 0x2A give length 42, so the whole frame is 46
                    // bytes.
                    int totalFrameSize = 4 + length;
                    if (_simpleBuffer.Count < totalFrameSize)
                    {
                        Timer.Reset();
                        break; // wait for more bytes
                    }

                    // We have the complete frame!
                    byte[] frameBytes = _simpleBuffer.GetRange(0, totalFrameSize).ToArray();
                    // The frame leaves the buffer before it is processed, so an exception while
                    // processing it does not make it parse again; the catch ends the loop and any
                    // later bytes wait for the next call.
                    _simpleBuffer.RemoveRange(0, totalFrameSize);

                    ProcessSimpleFrame(frameBytes, length);
                }
            }
            catch (Exception ex)
            {
                LogSystem($"Error in iCare Simple frame evaluation: {ex.Message}", "ERROR");
                LogMonitorError("Simple frame processing error: " + ex.Message);
            }
        }

        /// <summary>
        /// frameBytes holds 4 header bytes plus length bytes. Example with length 10: the frame is
        /// 14 bytes, the CRC is computed over indices 4–11, the received CRC is read from 12 (high)
        /// and 13 (low), and the 6-byte body sits at indices 6–11.
        /// </summary>
        private void ProcessSimpleFrame(byte[] frameBytes, int length)
        {
            // CRC16 (MODBUS) computing over [Type] + [Body]
            ushort calculatedCrc = ComputeCrc16(frameBytes, 4, length - 2);
            // The received CRC is read high byte first.
            ushort receivedCrc = (ushort)((frameBytes[4 + length - 2] << 8) | frameBytes[4 + length - 1]);

            if (calculatedCrc != receivedCrc)
            {
                if (StrictCrc)
                {
                    LogMonitorError($"Simple frame CRC mismatch: expected 0x{calculatedCrc:X4}, got 0x{receivedCrc:X4}");
                    LogSystem($"Simple frame CRC mismatch: expected 0x{calculatedCrc:X4}, got 0x{receivedCrc:X4}", "ERROR");
                    return;
                }
                else
                {
                    // Permissive mode: log a warning but don't drop the frame entirely
                    LogMonitorWarning($"Simple frame CRC mismatch (permissive mode): expected 0x{calculatedCrc:X4}, got 0x{receivedCrc:X4}");
                    LogVerbose(VerboseCategory.ValidationCheck, $"CRC mismatch tolerated (StrictCrc=false)");
                }
            }

            // Extract Message Type (big-endian 2 bytes at offset 4)
            ushort messageType = (ushort)((frameBytes[4] << 8) | frameBytes[5]);

            // Heartbeats are discarded only after the CRC check, so in strict mode a corrupted
            // heartbeat is still reported as a CRC mismatch.
            if (messageType == 0x0008)
            {
                LogVerbose(VerboseCategory.ProtocolState, "Simple mode heartbeat (0x0008) received - ignoring");
                return;
            }

            // Body JSON
            int bodyLength = length - 4;
            // The body is decoded as UTF-8, unlike the Latin1 used for transport, so multi-byte
            // characters in fields such as names are kept.
            string bodyJson = Encoding.UTF8.GetString(frameBytes, 6, bodyLength);
            JObject rootObj;
            try
            {
                rootObj = JObject.Parse(bodyJson);
            }
            catch (Exception ex)
            {
                LogMonitorError("Invalid JSON in Simple frame: " + ex.Message);
                LogSystem("Invalid JSON in Simple frame: " + ex.Message, "ERROR");
                return;
            }

            // Check url
            string url = rootObj["url"]?.ToString() ?? "";
            // Any URL containing "/qc/" marks a QC upload, which is logged and dropped before a
            // session starts.
            if (url.Contains("/qc/", StringComparison.OrdinalIgnoreCase))
            {
                // Log to event log only (rate-limited)
                GetMonitorTemplates().LogQcIgnored("QC (Simple mode)");
                LogVerbose(VerboseCategory.DataParsing, $"Simple mode QC URL detected: {url} - ignoring");
                return;
            }

            // Extract fhir object or standard fallback
            var fhirObj = rootObj["fhir"] as JObject ?? rootObj;

            // Sample ID resolution based on SampleIdSource setting
            string rawSrc = SampleIdSource switch
            {
                "PatientId"   => fhirObj["medicalRecordNo"]?.ToString(),
                "PatientName" => fhirObj["name"]?.ToString(),
                _             => fhirObj["number"]?.ToString()
            };
            string sampleNumber = rawSrc?.Trim() ?? "";

            // A blank ID rejects the whole frame before any session is started, so none of its
            // results are saved.
            if (string.IsNullOrWhiteSpace(sampleNumber))
            {
                string configuredSource = SampleIdSource switch
                {
                    "PatientId"   => "medicalRecordNo",
                    "PatientName" => "name",
                    _             => "number"
                };
                string reason = $"iCare Simple message rejected: missing '{configuredSource}' (sample ID) in fhir object";
                LogMonitorError(reason);
                LogSystem($"iCare Simple message rejected: missing '{configuredSource}' (sample ID)", "ERROR");
                return;
            }

            // The session is opened with the sample number before any result is mapped; every path
            // after this point ends at SetToIdleMode.
            StartSession(sampleNumber, SessionType.Result);
            LogSessionStart();
            LogResultsReceived(sampleNumber);
            
            // If valueQuantity is missing or not an array, no results are processed and the
            // no-valid-results branch runs.
            var valueQuantities = fhirObj["valueQuantity"] as JArray;
            
            var lisResults = new List<PelreTo.LisLayer.Models.LisResult>();
            
            if (valueQuantities != null)
            {
                foreach (var vq in valueQuantities)
                {
                    string code = vq["code"]?.ToString()?.Trim() ?? "";
                    string rawValue = vq["valueString"]?.ToString()?.Trim() ?? "";
                    
                    // valueString takes priority; the "value" property is used only when
                    // valueString is absent or blank.
                    if (string.IsNullOrEmpty(rawValue))
                    {
                        rawValue = vq["value"]?.ToString()?.Trim() ?? "";
                    }
                    
                    // Entries missing a code or a value are skipped without being logged.
                    if (string.IsNullOrEmpty(code) || string.IsNullOrEmpty(rawValue))
                        continue;
                    
                    // The unit only appears in the log line; the saved LIS result carries no unit.
                    string unit = vq["unit"]?.ToString()?.Trim() ?? "";
                    
                    var processedResult = ProcessResult(code, rawValue, sampleNumber);
                    // An entry is saved only when mapping allows saving and yields a non-empty LIS
                    // test code.
                    if (processedResult.CanSave && !string.IsNullOrEmpty(processedResult.LisTestCode))
                    {
                        lisResults.Add(new PelreTo.LisLayer.Models.LisResult
                        {
                            SampleNumber = sampleNumber,
                            TestCode = processedResult.LisTestCode,
                            SubTestCode = processedResult.LisSubTestCode,
                            Result = processedResult.ResultValue
                        });
                        LogTestResult(code, processedResult.TestName, processedResult.ResultValue, unit, processedResult.DeviceSubTestCode);
                    }
                    else
                    {
                        string reason = string.IsNullOrEmpty(rawValue) ? "empty value" : "not mapped or disabled";
                        LogTestIgnored(code, processedResult.TestName, reason, processedResult.DeviceSubTestCode, processedResult.ResultValue ?? rawValue);
                    }
                }
            }
            
            if (lisResults.Count > 0)
            {
                LogLISSaving(lisResults.Count);
                try
                {
                    // A connection failure is reported as an LIS error and any other exception
                    // marks the session failed; in both cases the evaluator still returns to idle
                    // below.
                    SaveLisResults(lisResults);
                    LogSessionComplete();
                }
                catch (PelreTo.LisLayer.Exceptions.LISConnectionException ex)
                {
                    LogLISError("saving results", ex);
                }
                catch (Exception ex)
                {
                    LogSessionFailed(sampleNumber, ex.Message);
                }
            }
            else
            {
                GetMonitorTemplates().LogNoValidResults(sampleNumber);
            }
            
            SetToIdleMode();
        }

        /// <summary>
        /// Calculate CRC16 (MODBUS polynomial 0xA001) over the given buffer segment.
        /// </summary>
        public static ushort ComputeCrc16(byte[] data, int offset, int length)
        {
            const ushort polynomial = 0xA001;
            ushort crc = 0xFFFF;
            for (int i = offset; i < offset + length; i++)
            {
                crc ^= data[i];
                for (int j = 0; j < 8; j++)
                {
                    if ((crc & 1) != 0)
                        crc = (ushort)((crc >> 1) ^ polynomial);
                    else
                        crc >>= 1;
                }
            }
            return crc;
        }
        #endregion
        #region OVERRIDE METHODS
        protected override void HandleTimeout()
        {
            // Running the base timeout handling first and then clearing the buffer drops any
            // partial frame, so stale bytes cannot join later data.
            base.HandleTimeout();
            _simpleBuffer.Clear(); // Clear partial frames if timed out
        }

        public override void OnDeviceDisconnected()
        {
            base.OnDeviceDisconnected();
            // A partial frame from the dropped connection is discarded, so a reconnect starts
            // scanning for a marker from empty.
            _simpleBuffer.Clear(); // Clear partial frames if connection dropped
        }
        #endregion
    }
}
