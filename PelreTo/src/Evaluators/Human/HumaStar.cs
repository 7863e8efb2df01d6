/*
 * Exchanges pipe-delimited H/P/C/O/R/L records between the LIS and a HumaStar analyzer. While the
 * device is connected, the class listens for LIS automatic-order events. For each order meant for
 * this device, it builds header, patient, comment, order and termination records, sends them,
 * marks the order processed in the LIS and then clears ProcessedTests. In the other direction,
 * Eval splits an incoming message on carriage returns and starts a new sample at each P record. It
 * maps R records through ProcessDeviceResult and saves each sample's batch to the LIS.
 * ProcessedTests is shared state: GetOrderRecord fills it, SetLisOrderProcessed reads it, and the
 * handler empties it after every order.
 */
using PelreTo.DatabaseLayer.Models;
using PelreTo.Enums.Logging;
using PelreTo.LisLayer.LisEventArgs;
using PelreTo.LisLayer.Exceptions;
using PelreTo.LisLayer.Models;
using PelreTo.Logging;
using PelreTo.Models;
using PelreTo.Models.AppEventArgs;
using PelreTo.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using Patient = PelreTo.LisLayer.Models.LIS.Patient;

namespace PelreTo.Evaluators.Human;

public class HumaStar : Evaluator
{
    protected const char pipe = '|';

    protected const char caret = '^';

    /// <summary>
    /// Records are split on CR alone, so a trailing LF or a frame prefix stays in the next record;
    /// GetRecordType copes with that by reading only the last character of the first field.
    /// </summary>
    private static readonly string[] separator = ["\r"];

    protected readonly string cr = char.ConvertFromUtf32(13);

    protected readonly string stx = char.ConvertFromUtf32(02);

    public HumaStar(Analyzer analyzer) : base(analyzer)
    {
        LogVerbose(VerboseCategory.SessionLifecycle, "Human HumaStar evaluator initialized (ASTM-like H/P/O/R/L records with automatic order sending)");
    }

    protected override int GetTimeoutSeconds() => 60;

    /// <summary>
    /// Test resolution for orders from this device runs without the test-list-ID filter.
    /// </summary>
    protected override OrderTestResolutionOptions GetResolutionOptions(LisOrder order) =>
        new()
        {
            IncludeTestListIdFilter = false
        };

    public override void OnDeviceConnected()
    {
        // Paired with the unsubscribe in OnDeviceDisconnected, so automatic orders are handled
        // only while the device is connected.
        LISDataService.OnLISAutomaticOrderMessage += LISDataService_OnLISAutomaticOrderMessage;
    }

    public override void OnDeviceDisconnected()
    {
        LISDataService.OnLISAutomaticOrderMessage -= LISDataService_OnLISAutomaticOrderMessage;
    }

    private void LISDataService_OnLISAutomaticOrderMessage(object? sender, LISAutomaticOrderMessageEventArgs e)
    {
        LogVerbose(VerboseCategory.OrderRequest, $"HumaStar - Automatic order event triggered (Device: {e.DeviceName})");

        // Ignore orders that don't belong to this device (multi-channel support)
        if (string.IsNullOrEmpty(e.DeviceName))
        {
            // No device name - check if this lab has tests matching
            var orderTests = e.Order.Tests;
            // With no device name, the order is accepted only if at least one of its LIS test
            // codes matches a test for this device ID and test list, e.g. order tests {GLU, CHOL}
            // against device tests {GLU} leaves one match.
            var matchingDevices = TestData.GetTestsDataByDeviceID(Analyzer.SupportedDeviceID)
                .Where(t => t.TestListID == Analyzer.TestListID)
                .ToList()
                .Where(test => orderTests.Contains(test.LISTestID))
                .ToList();

            if (matchingDevices.Count == 0)
            {
                LogVerbose(VerboseCategory.ValidationCheck, "HumaStar - No matching tests for this device, ignoring order");
                return;
            }
        }
        else if (e.DeviceName != Analyzer.Name)
        {
            LogVerbose(VerboseCategory.ValidationCheck, $"HumaStar - Device name mismatch (Expected: {Analyzer.Name}, Got: {e.DeviceName})");
            return;
        }

        LogVerbose(VerboseCategory.OrderRequest, "HumaStar - Processing automatic order");
        var BarCode = e.Order.SampleNumber;

        LogOrderRequest(BarCode);
        LogVerbose(VerboseCategory.OrderRequest, $"HumaStar - Sample number: {BarCode}");
        LogSystem($"Session started: ORDER processing for sample {BarCode}", LogLevel.INFO);

        LogVerbose(VerboseCategory.DataSending, "HumaStar - Building H/P/O/L message");
        // Message order is header, then P, C and O records from PrepareOrderMessage, then L; the
        // header built here reads H|\^&|||HS100^V1.0^1|||||Host||P|1 followed by CR.
        var Message = GetHeaderRecord();
        var lisOrder = e.Order;
        var data = PrepareOrderMessage(lisOrder, BarCode);
        Message += data;
        Message += GetTerminationRecord();
        // ProcessedTests is populated by GetOrderRecord inside PrepareOrderMessage, so this count
        // and the later SetLisOrderProcessed call depend on that call having run first.
        LogVerbose(VerboseCategory.DataSending, $"HumaStar - Order message constructed with {ProcessedTests.Count} test(s)");

        // Only the P/C/O body is logged, not the header or termination records.
        LogDeviceMessage(data, LogDirection.Out, Participant.Device);
        SendMessage(new EvaluatorMessageEventArgs(Message, BarCode));

        LogOrderSentToDevice();

        try
        {
            // LIS failures are logged, not rethrown; the finally block still empties
            // ProcessedTests, so a failed update does not carry tests into the next order.
            SetLisOrderProcessed(BarCode, ProcessedTests);
        }
        catch (LISConnectionException)
        {
            LogMonitorError("LIS connection failed");
        }
        catch (Exception)
        {
            LogMonitorError("Unknown error occurred");
        }
        finally
        {
            // CRITICAL: Clear ProcessedTests after sending order to allow next sample
            ClearProcessedTests();
        }
    }

    protected override void Eval(string message)
    {
        LogVerbose(VerboseCategory.DataReceived, $"HumaStar - Received result message (length: {message.Length})");

        try
        {
            // An empty barcode means no P record has been seen yet, so the first P record saves
            // nothing.
            var currentBarCode = "";
            var results = new List<LisResult>();

            LogVerbose(VerboseCategory.DataParsing, "HumaStar - Parsing H/P/O/R/L records");
            foreach (var record in message.Split(separator, StringSplitOptions.RemoveEmptyEntries))
            {
                var recordType = GetRecordType(record);
                LogVerbose(VerboseCategory.DataParsing, $"HumaStar - Processing record type: {recordType}");

                // END OF SAMPLE RESULTS
                if (recordType == "P")
                {
                    // Save data
                    if (currentBarCode != "")
                    {
                        LogVerbose(VerboseCategory.ResultProcessing, $"HumaStar - Saving previous sample results (Sample: {currentBarCode}, Count: {results.Count})");
                        SaveResults(results, currentBarCode);
                    }

                    // Set new sample data
                    currentBarCode = GetSampleNumber(record);
                    // Each sample gets a fresh list after the previous batch has been handed to
                    // SaveResults.
                    results = [];
                    LogVerboseParsing("P-Record", "SampleNumber", currentBarCode);
                    LogSystem($"Session started: RESULT processing for sample {currentBarCode}", LogLevel.INFO);
                    LogOrderRequest(currentBarCode);
                }

                // RESULT
                if (recordType == "R")
                {
                    // The inner try keeps one bad R record from stopping the rest. A failure
                    // outside it, such as in GetRecordType or GetSampleNumber, jumps to the outer
                    // catch and drops the unsaved results of the current sample.
                    try
                    {
                        var OneResult = GetResult(record, currentBarCode);

                        if (OneResult.ResultValue != null && OneResult.CanSave)
                        {
                            var labResult = new LisResult
                            {
                                SampleNumber = currentBarCode,
                                TestCode = OneResult.LisTestCode,
                                SubTestCode = OneResult.LisSubTestCode,
                                Result = OneResult.ResultValue
                            };

                            results.Add(labResult);
                            LogTestResult(OneResult.DeviceTestCode ?? "", OneResult.TestName, OneResult.ResultValue, "", OneResult.DeviceSubTestCode);
                        }
                        else
                        {
                            // Determine why result can't be saved
                            string reason;
                            // A result that is null or empty is reported as an empty value; any
                            // other value rejected because CanSave is false is reported as not
                            // mapped.
                            if (string.IsNullOrEmpty(OneResult.ResultValue))
                            {
                                reason = "empty value";
                            }
                            else
                            {
                                reason = "not mapped";
                            }

                            LogTestIgnored(OneResult.DeviceTestCode ?? "", OneResult.TestName, reason,
                                OneResult.DeviceSubTestCode, OneResult.ResultValue ?? "");
                        }
                    }
                    catch (Exception ResultEx)
                    {
                        LogMonitorError($"Result processing error: {ResultEx.Message}");
                        LogSystem($"Error processing individual result: {ResultEx.Message}", "ERROR");
                    }
                }
            }

            // Save remaining results
            if (results.Count != 0)
            {
                SaveResults(results, currentBarCode);
            }
        }
        catch (Exception ex)
        {
            LogMonitorError($"Error: {ex.Message}");
            LogSystem($"Error in Eval method: {ex.Message}", "ERROR");
        }
    }

    /// <summary>
    /// The index defaults to 1, so one order message carries a single patient and comment record
    /// numbered 1.
    /// </summary>
    protected virtual string PrepareOrderMessage(LisOrder lisOrder, string BarCode, int index = 1)
    {
        return GetPatientRecord(lisOrder.Patient, BarCode, index) + GetCommentRecord(index) + GetOrderRecord(lisOrder);
    }

    protected virtual string GetHeaderRecord()
    {
        return $"H|" +
               $"{"\\"}{caret}&" +
               $"{new string(pipe, 3)}" +
               $"HS100^V1.0^1" +
               $"{new string(pipe, 5)}" +
               $"Host" +
               $"|" +
               $"|P" +
               $"|1" + cr;
    }

    protected virtual string GetPatientRecord(Patient patient, string BarCode, int index)
    {
        // For index 1 and barcode 123 this yields P|1||123||name||dob|sex followed by 25 pipes and
        // CR; the barcode sits in field 3, the same field GetSampleNumber reads from incoming P
        // records.
        return $"P" +
               $"|{index}" + new string(pipe, 2) +
               $"{BarCode}" + new string(pipe, 2) +
               $"{patient.Name.Trim()}" + new string(pipe, 2) +
               $"{patient.DateOfBirth}" +
               $"|{patient.Sex}" + new string(pipe, 25) + cr;
    }

    protected virtual string GetOrderRecord(LisOrder order)
    {
        // Resolves the tests to send for this device and test list, emits one O record per test,
        // and appends the resolved LIS tests to ProcessedTests; calling it again before
        // ClearProcessedTests adds them a second time.
        var Message = "";

        // Use shared order resolution logic
        var resolution = ResolveOrderTests(order, Analyzer.SupportedDeviceID, Analyzer.TestListID);

        // Use resolved values
        var Urgent = resolution.Priority == "S" ? "True" : "False";
        var SampleType = resolution.SampleType;
        var Description = "O";
        var i = 1;

        // Build O records for each test
        // HumaStar-specific: O|index|||code|priority||||||||||sampletype|||||||||||||||
        foreach (var oneTest in resolution.TestsToSend)
        {
            // O records are numbered from 1, e.g. test GLU, not urgent: O|1|||GLU|False, then 10
            // pipes, the sample type, 15 pipes and CR.
            Message += Description + "|" + i + new string(pipe, 3) + oneTest.Code + "|" + Urgent + new string(pipe, 10) + SampleType + new string(pipe, 15) + cr;
            i += 1;
        }

        // Update ProcessedTests
        ProcessedTests.AddRange(resolution.ProcessedLisTests);

        return Message;
    }

    protected virtual string GetTerminationRecord()
    {
        // The termination record L||N closes the order message.
        return $"L||N" + cr;
    }

    protected virtual string GetCommentRecord(int index)
    {
        // For index 1 this yields C|1||| followed by CR.
        return $"C|{index}|||{cr}";
    }

    protected virtual string GetRecordType(string record)
    {
        var header = record.Split(pipe)[0];
        // Takes the last character of the first field, so 1H and H both give H; a record starting
        // with a pipe has an empty first field, and header[^1] then throws.
        return header[^1].ToString();
    }

    protected virtual string GetSampleNumber(string message)
    {
        // Returns field 3 trimmed; a record with fewer than four fields throws an index exception.
        return message.Split(pipe)[3].Trim();
    }

    protected virtual void SaveResults(List<LisResult> Results, string BarCode)
    {
        // From Eval, an empty list arrives when a P record follows a sample with no saveable
        // results, and it is reported as no valid results.
        if (Results.Count > 0)
        {
            try
            {
                LogLISSaving(Results.Count);
                SaveLisResults(Results);
            }
            catch (LISConnectionException)
            {
                LogMonitorError("LIS connection failed");
            }
            catch (Exception)
            {
                LogMonitorError("Unknown error occurred");
            }
        }
        else
        {
            GetMonitorTemplates().LogNoValidResults("");
        }
    }

    protected virtual Models.Result GetResult(string record, string BarCode)
    {
        LogVerbose(VerboseCategory.ResultProcessing, "HumaStar - Extracting result from R-record");
        // The test code is field 2, taken as is, and the value is field 8, trimmed, e.g.
        // R|1|GLU||||||5.4 gives GLU and 5.4.
        var message = record.Split(pipe);

        var testCode = message[2];
        var resultValue = message[8].Trim();

        LogVerboseParsing("R-Record_Field2", "TestCode", testCode);
        LogVerboseParsing("R-Record_Field8", "ResultValue", resultValue);

        // ProcessDeviceResult maps the device code to LIS codes and sets CanSave, which Eval
        // checks before keeping the result.
        var result = ProcessDeviceResult(testCode, resultValue, BarCode);
        LogVerbose(VerboseCategory.ResultProcessing, $"Result processed: TestCode={result.LisTestCode}, CanSave={result.CanSave}");
        return result;
    }
}
