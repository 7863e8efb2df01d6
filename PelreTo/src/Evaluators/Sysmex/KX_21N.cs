namespace PelreTo.Evaluators.Sysmex;

using PelreTo.LisLayer.Exceptions;
using PelreTo.Models.AppEventArgs;
using System;
using System.Linq;
using System.Collections.Generic;
using PelreTo.DatabaseLayer.Models;
using PelreTo.Enums.Logging;
using PelreTo.LisLayer.Models;

internal class KX_21N : Evaluator, IGroupResultSupport
{
    // Constructor
    public KX_21N(Analyzer analyzer) : base(analyzer, isMultiClient: false) 
    {
        LogVerbose(VerboseCategory.SessionLifecycle, 
            "Sysmex KX-21N evaluator initialized (proprietary fixed-position protocol with group result support, 19 parameters)");
    }

    /// <summary>
    /// Specifies the default timeout in seconds for the component.
    /// </summary>
    /// <returns>The timeout value in seconds (60 by default).</returns>
    protected override int GetTimeoutSeconds() => 60;
    
    /// <summary>
    /// Evaluates and processes a provided result message, performing validation, extraction, parsing, and storage of analysis results.
    /// </summary>
    protected override void Eval(string message)
    {
        LogVerbose(VerboseCategory.DataReceived, 
            $"Sysmex KX-21N - Received result message (length: {message.Length})");
        
        // Check the control Flag
        // If 'U ' - Then it is a sample result (RESULTS PACKET ALLWAYS U )
        // If 'QC' - Then the result is a quality control (CONTROL PACKET)
        LogVerbose(VerboseCategory.DataParsing, "Sysmex KX-21N - Checking result type (position 3)");
        // Position 3 holds a single flag character; "QC" runs fail the "U" test after Trim, so
        // only sample packets go on. A message shorter than 130 characters makes one of the
        // Substring calls here or below throw.
        var ResultType = message.Substring(3, 1).Trim();
        LogVerboseParsing("Position3", "ResultType", ResultType);

        // Any value other than "U", including a blank flag that trims to empty, is logged as
        // ignored QC and nothing is forwarded.
        if (ResultType != "U")
        {
            LogVerbose(VerboseCategory.ValidationCheck, 
                $"Sysmex KX-21N - Ignoring non-sample result (ResultType={ResultType})");
            GetMonitorTemplates().LogQcIgnored("Quality control");
            return;
        }

        LogVerbose(VerboseCategory.DataParsing, "Sysmex KX-21N - Extracting sample number (position 13, length 15)");
        // The sample number is the fixed 15-character field at offset 13, trimmed of its padding.
        var sampleNumber = message.Substring(13, 15).Trim();
        LogVerboseParsing("Position13", "SampleNumber", sampleNumber);

        // Start result session
        StartSession(sampleNumber, SessionType.Result);
        LogDeviceMessage($"RESULT process started for sample {sampleNumber} (SessionId: {SessionId})", 
            LogDirection.In, Participant.Device);
            LogSystem($"Session started: RESULT processing for sample {sampleNumber}", PelreTo.Enums.Logging.LogLevel.INFO);
        LogOrderRequest(sampleNumber);

        // Log received message
        LogDeviceMessage(message, LogDirection.In, Participant.Device);

        // List created for results
        var results = new List<LisResult>();

        // Extract Results variable (95 chars)
        LogVerbose(VerboseCategory.DataParsing, "Sysmex KX-21N - Extracting results string (position 35, length 95)");
        // The 95 characters hold 19 values of 5 characters each. The block is kept untrimmed so
        // every slot stays at its fixed offset, even when the first or last slot is space-padded.
        var Results  = message.Substring(35, 95);

        // Results LIST
        var DeviceTestCode = new[]{
            "WBC",  
            "RBC",  
            "HGB", 
            "HCT", 
            "MCV", 
            "MCH", 
            "MCHC", 
            "PLT", 
            "LYM%", 
            "MXD%", 
            "NEUT%", 
            "LYM#", 
            "MXD#", 
            "NEUT#", 
            "RDW-SD", 
            "RDW-CV", 
            "PDW", 
            "MPV", 
            "P-LCR", 
        };

        // Array for decimal points
        var ResultDecimalPointPosition = new[]{
            3, 
            2, 
            3, 
            3, 
            3, 
            3, 
            3, 
            0, 
            3, 
            3, 
            3, 
            3, 
            3, 
            3, 
            3, 
            3, 
            3, 
            3, 
            3,
        };

        LogVerbose(VerboseCategory.ResultProcessing, 
            "Sysmex KX-21N - Processing 19 parameters from fixed positions (5 chars each)");
            
        // The loop bound of 19 has to match both arrays above; the code name and the decimal
        // position are read by the same index.
        for (int i = 0; i < 19; i++)
        {
            // Slot i starts at i * 5 in the block, so in the raw message it sits at 35 + i * 5.
            // For example, RBC at i = 1 starts at position 40.
            int Position = i * 5;
            int DecimalPointPosition = ResultDecimalPointPosition[i];
            var deviceCode = DeviceTestCode[i];
            
            string ResultValue;
            if (DecimalPointPosition > 0)
            {
                // The point goes in after DecimalPointPosition digits, and leading zeros are
                // stripped after that. With 3, "00750" becomes "007.50" and then "7.50". With 2,
                // "04520" becomes "45.20". An all-zero field such as "00000" becomes ".000", so
                // the leading zero is lost.
                ResultValue = Results.Substring(Position, 5).Insert(DecimalPointPosition, ".").TrimStart('0');
            }
            else
            {
                // A position of 0 means the value has no decimal point (PLT here). All leading
                // zeros are stripped, so "00000" becomes an empty string.
                ResultValue = Results.Substring(Position, 5).TrimStart('0');
            }

            LogVerboseParsing($"Position{35 + Position}", deviceCode, ResultValue);

            // Resolve analyzer test configuration
            LogVerbose(VerboseCategory.TestMapping, 
                $"Resolving test configuration for device code '{deviceCode}' (group-capable device)");
            // Codes with no configured test are skipped without being forwarded. The loop still
            // goes through all 19 slots.
            var resolvedTest = ResolveTestForGroupCapableDevice(deviceCode, sampleNumber);
            if (resolvedTest == null)
            {
                LogVerbose(VerboseCategory.TestMapping, 
                    $"Test resolution failed: Device code '{deviceCode}' not configured");
                continue;
            }

            LogVerbose(VerboseCategory.TestMapping, 
                $"Test resolved: DeviceCode={deviceCode} ? Test={resolvedTest.Name} (ID={resolvedTest.ID})");

            // Check if test has subtests (group mode vs individual mode)
            var hasSubTests = SubTest.GetSubTestsByTestID(resolvedTest.ID)
                .Any(st => st.SubTestCode == deviceCode);

            string mode = hasSubTests ? "Group mode (subtest processing)" : "Individual mode (direct test)";
            LogVerbose(VerboseCategory.ResultProcessing, 
                $"Processing mode: {mode} (HasSubTests={hasSubTests})");

            // Process result: group mode uses empty dispatcher code, individual mode uses device code as dispatcher
            Models.Result processed = hasSubTests
                ? ProcessDeviceResult("", ResultValue, sampleNumber, deviceCode)
                : ProcessDeviceResult(deviceCode, ResultValue, sampleNumber, "");
            // Only results the processor marks as savable are collected, so the list can end up
            // empty and still be passed to SaveLisResults.
            if (processed.CanSave)
            {
                var lisResult = new LisResult
                {
                    SampleNumber = sampleNumber,
                    TestCode = processed.LisTestCode,
                    SubTestCode = processed.LisSubTestCode,
                    Result = processed.ResultValue
                };

                results.Add(lisResult);

                LogVerbose(VerboseCategory.ResultProcessing, 
                    $"Result saved: {deviceCode}={lisResult.Result}");
            }
        }

        LogVerbose(VerboseCategory.ResultProcessing, 
            $"Sysmex KX-21N - Completed parsing: {results.Count} results collected");

        // Save results once for all tests
        try
        {
            // All parameters are sent to the LIS in one call per packet, not one call per value.
            LogLISSaving(results.Count);
            SaveLisResults(results);
        }
        catch (LISConnectionException ex)
        {
            // Save failures are logged and reported to the monitor but not thrown again, so the
            // received packet is not processed a second time.
            LogDeviceMessage("ERROR: Failed to save results - " + ex.Message, LogDirection.Out, Participant.LIS);
            LogSystem($"LIS SaveResult Error: {ex.Message} (Device: {Analyzer.Name}, Sample: {sampleNumber})", "ERROR");
            
            LogMonitorError("LIS connection failed");
        }
        catch (Exception ex)
        {
            LogDeviceMessage("ERROR: Failed to save results - " + ex.Message, LogDirection.Out, Participant.LIS);
            LogSystem($"SaveResult Error: {ex.Message} (Device: {Analyzer.Name}, Sample: {sampleNumber})", "ERROR");

            LogMonitorError("Unknown error occurred");
        }
    }
}
