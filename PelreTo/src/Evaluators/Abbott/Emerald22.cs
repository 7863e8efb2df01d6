/*
 * Handles a line-based, semicolon-separated instrument protocol by collecting incoming chunks in
 * FullMessage and reacting once a known keyword appears. CONNECT and RESULT_READY are acknowledged
 * at once. A calibration block is held until END_CALI arrives and is then acknowledged with its
 * lot name. A buffer containing END_RESULT is acknowledged, checked for NORMAL mode, and its
 * parameter segments are resolved to LIS results and saved under the sample barcode.
 * GetCurrentTest supplies the test configuration that gates that step, using the LIS order when
 * several configurations exist.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using PelreTo.DatabaseLayer.Models;
using PelreTo.Enums.Protocol;
using PelreTo.Enums.Logging;
using PelreTo.LisLayer.Exceptions;
using PelreTo.LisLayer.Models;
using PelreTo.LisLayer.Models.LIS;
using PelreTo.DatabaseLayer.Enums;
using PelreTo.Models;
using PelreTo.Models.AppEventArgs;

namespace PelreTo.Evaluators.Abbott
{
    public class Emerald22 : Evaluator, IGroupResultSupport
    {
        /// <summary>
        /// Cached test configuration for the current result; it is looked up only when null and
        /// reset to null after every save attempt.
        /// </summary>
        private TestData? CurrentTest;
        /// <summary>
        /// Sample number taken from segment 7 of a result block; GetCurrentTest reads it to query
        /// the LIS, so it must be set before that call.
        /// </summary>
        private string BarCode = "";

        protected DateTime Now { get; set; }
        /// <summary>
        /// Receive buffer. It starts null, which string concatenation treats as empty, and each
        /// branch that completes a phase resets it to "".
        /// </summary>
        protected string FullMessage { get; set; }
        private static readonly string[] separator = new string[] { "\r" };

        public Emerald22(Analyzer analyzer) : base(analyzer, false)
        {
            LogVerbose(VerboseCategory.SessionLifecycle,
                      "Abbott Emerald22 evaluator initialized (multi-phase protocol: CONNECT\u2192RESULT_READY\u2192CALIBRATION/RESULT with group result support)");
        }

        /// <summary>
        /// Supplies 60 seconds as the timeout value used by the base Evaluator.
        /// </summary>
        protected override int GetTimeoutSeconds() => 60;

        protected override void Eval(string message)
        {
            try
            {
                LogVerbose(VerboseCategory.DataReceived,
                          $"Abbott Emerald22 - Received message (length: {message.Length})");

                FullMessage += message;
                LogVerbose(VerboseCategory.DataParsing,
                          $"Abbott Emerald22 - Accumulated message length: {FullMessage?.Length ?? 0}");

                // PHASE 1: CONNECT
                if (FullMessage != null && FullMessage.Contains("CONNECT;"))
                {
                    LogVerbose(VerboseCategory.ProtocolState,
                              "Abbott Emerald22 - Processing CONNECT phase");

                    // Reads the serial from the latest chunk rather than the whole buffer, so that
                    // chunk must hold at least two CR-separated segments, with the serial as the
                    // third ';' field of the second segment.
                    string[] part = message.Split(separator, StringSplitOptions.RemoveEmptyEntries)[1].Split(";");
                    string serialNumber = part[2];

                    LogVerboseParsing("Segment1_Field2", "InstrumentSerialNumber", serialNumber);
                    LogVerbose(VerboseCategory.DataSending,
                              $"Abbott Emerald22 - Sending ACK_CONNECT with serial: {serialNumber}");

                    SendMessage(new EvaluatorMessageEventArgs("ACK_CONNECT;" + serialNumber));
                    FullMessage = "";
                }
                // PHASE 2: RESULT_READY
                else if (FullMessage != null && FullMessage.Contains("RESULT_READY;"))
                {
                    LogVerbose(VerboseCategory.ProtocolState,
                              "Abbott Emerald22 - Processing RESULT_READY phase");
                    LogVerbose(VerboseCategory.DataSending,
                              "Abbott Emerald22 - Sending ACK_RESULT_READY");

                    SendMessage(new EvaluatorMessageEventArgs("ACK_RESULT_READY"));
                    FullMessage = "";
                }
                // PHASE 3: CALIBRATION
                else if (FullMessage != null && FullMessage.Contains("CALIBRATION;"))
                {
                    LogVerbose(VerboseCategory.ProtocolState,
                              "Abbott Emerald22 - CALIBRATION message detected");

                    // Wait for END_CALI to maintain three-part transmission protocol
                    if (!FullMessage.Contains("END_CALI;"))
                    {
                        LogVerbose(VerboseCategory.ProtocolState,
                                  "Abbott Emerald22 - Waiting for END_CALI, message incomplete");
                        return;
                    }

                    LogVerbose(VerboseCategory.ProtocolState,
                              "Abbott Emerald22 - Processing CALIBRATION phase (END_CALI detected)");

                    // Extract lot name from first part (CALIBRATION segments)
                    string[] part = FullMessage.Split(separator, StringSplitOptions.RemoveEmptyEntries)[1].Split(";");
                    string calibrationLotName = part[4]; // Lot name is in field 4

                    LogVerboseParsing("Segment1_Field4", "LotName", calibrationLotName);
                    LogVerbose(VerboseCategory.DataSending,
                              $"Abbott Emerald22 - Sending ACK_CONNECT for calibration lot: {calibrationLotName}");

                    // Send ACK_CONNECT with lot name for calibration recognition
                    SendMessage(new EvaluatorMessageEventArgs("ACK_CONNECT;" + calibrationLotName + ";OK"));

                    FullMessage = "";
                }
                // PHASE 4: RESULT & CALIBRATION_RESULT
                else if (FullMessage != null && FullMessage.Contains("END_RESULT;"))
                {
                    LogVerbose(VerboseCategory.ProtocolState,
                              "Abbott Emerald22 - Processing END_RESULT phase");

                    // The buffer is split first and then cleared, so a block that fails to parse
                    // below is not parsed again on the next chunk.
                    string[] part = FullMessage.Split(separatorArray, StringSplitOptions.RemoveEmptyEntries);
                    FullMessage = "";

                    LogVerbose(VerboseCategory.DataSending,
                              "Abbott Emerald22 - Sending ACK_RESULT;OK");

                    // The acknowledgement goes out before any parsing, so the device gets
                    // ACK_RESULT;OK even for non-NORMAL or malformed blocks.
                    SendMessage(new EvaluatorMessageEventArgs("ACK_RESULT;OK"));

                    LogVerbose(VerboseCategory.DataParsing,
                              "Abbott Emerald22 - Extracting mode (Segment4_Field1)");

                    // The mode is the second ';' field of segment 4; anything other than the exact
                    // text "NORMAL" is logged and dropped without a session.
                    string mode = part[4].Split(";")[1];

                    LogVerboseParsing("Segment4_Field1", "Mode", mode);

                    if (mode != "NORMAL")
                    {
                        LogVerbose(VerboseCategory.ValidationCheck,
                                  $"Abbott Emerald22 - Ignoring non-NORMAL mode result ({mode})");

                        LogMonitorInfo($"Ignoring {mode} result message");
                        LogDeviceMessage(message + "\r\n", LogDirection.In, Participant.Device);
                        return;
                    }

                    LogVerbose(VerboseCategory.DataParsing,
                              "Abbott Emerald22 - Extracting sample ID (Segment7_Field1)");

                    string[] barcodeSegment = part[7].Split(";");
                    // The sample number is the second ';' field of segment 7.
                    BarCode = barcodeSegment[1];

                    LogVerboseParsing("Segment7_Field1", "SampleNumber", BarCode);

                    // Start session
                    StartSession(BarCode, SessionType.Result);
                    LogDeviceMessage($"RESULT process started for sample {BarCode} (SessionId: {SessionId})", LogDirection.In, Participant.Device);
                    LogSystem($"Session started: RESULT processing for sample {BarCode}", LogLevel.INFO);
                    LogOrderRequest(BarCode);
                    LogDeviceMessage(message + "\r\n", LogDirection.In, Participant.Device);

                    LogVerbose(VerboseCategory.TestMapping,
                              "Abbott Emerald22 - Resolving current test configuration");

                    // Get current test configuration (handles single or multiple tests)
                    if (CurrentTest == null)
                        CurrentTest = GetCurrentTest();

                    if (CurrentTest != null)
                    {
                        LogVerbose(VerboseCategory.TestMapping,
                                  $"Abbott Emerald22 - Test resolved: {CurrentTest.Name} (ID={CurrentTest.ID})");
                        LogVerbose(VerboseCategory.ResultProcessing,
                                  "Abbott Emerald22 - Processing 22 parameters (segments 13-34) with group result support");

                        List<LisResult> results = new List<LisResult>();

                        // Process all 22 parameters (segments 13-34)
                        for (int i = 13; i <= 34 && i < part.Length; i++)
                        {
                            // Each parameter segment must be "code;value"; a segment without ';'
                            // throws and is caught by the outer handler, which drops the whole
                            // block.
                            string[] itemRes = part[i].Split(";");
                            string deviceCode = itemRes[0];
                            string value = itemRes[1];

                            LogVerboseParsing($"Segment{i}_Field0", "DeviceCode", deviceCode);
                            LogVerboseParsing($"Segment{i}_Field1", "ResultValue", value);
                            LogVerbose(VerboseCategory.TestMapping,
                                      $"Abbott Emerald22 - Resolving test for device code '{deviceCode}' (group-capable)");

                            // Use group-capable device resolution that checks group context first
                            TestData? detectedTest = ResolveTestForGroupCapableDevice(deviceCode, BarCode);

                            if (detectedTest == null)
                            {
                                LogVerbose(VerboseCategory.TestMapping,
                                          $"Abbott Emerald22 - Device code '{deviceCode}' not configured, skipping");
                                continue;
                            }

                            // Check if device code is a subtest code (group result scenario)
                            bool isSubTest = SubTest.GetSubTestsByTestID(detectedTest.ID)
                                                   .Any(st => st.SubTestCode == deviceCode);

                            string processingMode = isSubTest ? "Group mode (subtest)" : "Individual mode";
                            LogVerbose(VerboseCategory.ResultProcessing,
                                      $"Abbott Emerald22 - Processing {deviceCode}: {processingMode}");

                            // Process device result with group result support
                            Result res = isSubTest
                                ? ProcessDeviceResult("", value, BarCode, deviceCode)  // Group mode
                                : ProcessDeviceResult(deviceCode, value, BarCode);     // Individual mode

                            // Only saveable results are collected; codes that resolve but cannot
                            // be saved are skipped silently.
                            if (res.CanSave)
                            {
                                LisResult lisResult = new LisResult
                                {
                                    SampleNumber = BarCode,
                                    TestCode = res.LisTestCode,
                                    SubTestCode = res.LisSubTestCode,
                                    Result = res.ResultValue
                                };
                                results.Add(lisResult);
                            }
                        }

                        LogVerbose(VerboseCategory.ResultProcessing,
                                  $"Abbott Emerald22 - Parsed {results.Count} valid result(s)");

                        LogVerbose(VerboseCategory.ResultProcessing,
                                  $"Abbott Emerald22 - Saving {results.Count} result(s) to LIS");

                        try
                        {
                            LogLISSaving(results.Count);
                            // All collected results for the sample are sent in one call, which may
                            // be empty when nothing mapped.
                            SaveLisResults(results);
                            LogSystem($"Session ended: RESULT completed successfully for sample {BarCode}", LogLevel.INFO);
                        }
                        catch (LISConnectionException)
                        {
                            LogLISError("saving results");
                        }
                        catch (Exception)
                        {
                            LogMonitorError("Unknown error occurred");
                        }
                        finally
                        {
                            LogVerbose(VerboseCategory.ProtocolState,
                                      "Abbott Emerald22 - Resetting state (CurrentTest, BarCode)");
                            // Runs whether or not the save succeeds, so the next result block
                            // starts with no cached test and no barcode.
                            CurrentTest = null;
                            BarCode = "";
                        }
                    }
                    else
                    {
                        LogVerbose(VerboseCategory.ValidationCheck,
                                  "Abbott Emerald22 - No test configuration found, skipping results");
                    }
                }
            }
            catch (Exception ex)
            {
                LogVerbose(VerboseCategory.ErrorRecovery,
                          $"Abbott Emerald22 - Error in Eval: {ex.Message}");

                LogMonitorError("Error: " + ex.Message);
                LogSystem($"Unknown Error: {ex.Message}", "ERROR");
            }
        }

        private static readonly string[] separatorArray = new string[] { "\r" };

        /// <summary>
        /// Chooses the test configuration for the current sample from those tied to this device and
        /// test list. With exactly one, it is used directly. With several, the LIS order for
        /// BarCode is read and the first ordered LIS test id that matches a configuration's
        /// LISTestID wins, in the order the LIS returns them. With none, or when the LIS lookup
        /// fails, the result is null and the caller skips the results.
        /// </summary>
        private TestData? GetCurrentTest()
        {
            LogVerbose(VerboseCategory.TestMapping,
                      "Abbott Emerald22 - GetCurrentTest: Resolving test configuration");

            var tests = TestData.GetTestsDataByDeviceID(Analyzer.SupportedDeviceID)
                               .Where(t => t.TestListID == Analyzer.TestListID)
                               .ToList();

            LogVerbose(VerboseCategory.TestMapping,
                      $"Abbott Emerald22 - Found {tests.Count} test configuration(s) for device");

            TestData? result = null;

            if (tests.Count == 1)
            {
                result = tests[0];
                LogVerbose(VerboseCategory.TestMapping,
                          $"Abbott Emerald22 - Single test config found: {result.Name} (ID={result.ID})");
            }
            else if (tests.Count > 1)
            {
                LogVerbose(VerboseCategory.TestMapping,
                          "Abbott Emerald22 - Multiple test configs found, querying LIS for order");

                try
                {
                    // Depends on BarCode already holding the sample number from segment 7.
                    var lisTests = GetLisOrder(BarCode, true).Tests;
                    LogVerbose(VerboseCategory.TestMapping,
                              $"Abbott Emerald22 - LIS returned {lisTests.Count} test(s) for sample {BarCode}");

                    foreach (var lisTest in lisTests)
                    {
                        result = tests.Find(tst => lisTest == tst.LISTestID);
                        if (result != null)
                        {
                            LogVerbose(VerboseCategory.TestMapping,
                                      $"Abbott Emerald22 - Matched LIS test '{lisTest}' to config: {result.Name} (ID={result.ID})");
                            break;
                        }
                    }

                    if (result == null)
                    {
                        LogVerbose(VerboseCategory.TestMapping,
                                  "Abbott Emerald22 - No matching test config found in LIS order");
                    }
                }
                catch (LISConnectionException ex)
                {
                    // Connection and other errors are logged and swallowed, leaving the result
                    // null so that no results are saved for this block.
                    LogLISError("connecting to LIS");
                    LogSystem(ex.ToMonitorMessage(), "ERROR");
                }
                catch (Exception ex)
                {
                    LogMonitorError("Unknown error occurred");
                    LogSystem($"Unknown Error: {ex.Message}", "ERROR");
                }
            }
            else
            {
                LogVerbose(VerboseCategory.TestMapping,
                          "Abbott Emerald22 - No test configuration found for device");
            }

            return result;
        }
    }
}
