/*
 * Parses fixed-width HbA1c result frames from a Lifotronic H100. Each Eval call takes one whole
 * STX...ETX frame, checks the framing and the leading 'S', and reads a two-digit barcode length
 * and the barcode. It then walks a running position through 28 fixed-width fields. AddToResults
 * maps each field with GetResult, which calls ProcessDeviceResult with the field name and BarCode,
 * and appends savable values to Results. Results, BarCode and Now are reset at the start of every
 * Eval call, and the list is saved to the LIS in one call at the end.
 */
using PelreTo.Enums.Logging;
using PelreTo.Models;

using System;

namespace PelreTo.Evaluators.Lifotronic
{
    /// <summary>
    /// Lifotronic H100 HbA1c analyzer evaluator.
    /// Uses proprietary protocol with STX/ETX framing.
    /// </summary>
    public class H100 : Evaluator
    {
        /// <summary>
        /// Frame start and end markers, characters 2 and 3, held as one-character strings for the
        /// StartsWith/EndsWith checks.
        /// </summary>
        protected readonly string stx = char.ConvertFromUtf32(2);
        protected readonly string etx = char.ConvertFromUtf32(3);
        /// <summary>
        /// Set from the frame before any AddToResults call; GetResult and each LisResult use it as
        /// the sample number.
        /// </summary>
        protected string BarCode { get; set; } = "";
        protected System.Collections.Generic.List<PelreTo.LisLayer.Models.LisResult> Results = new System.Collections.Generic.List<PelreTo.LisLayer.Models.LisResult>();

        public H100(PelreTo.DatabaseLayer.Models.Analyzer analyzer)
            : base(analyzer, false)
        {
        }

        // ==================== H100 SPECIFIC METHODS ====================

        /// <summary>
        /// Returns the session timeout in seconds for H100.
        /// </summary>
        protected override int GetTimeoutSeconds()
        {
            LogVerbose(VerboseCategory.SessionLifecycle, "Lifotronic H100 evaluator initialized (Proprietary protocol, 60s timeout)");
            return 60;
        }

        protected System.DateTime Now { get; set; }

        /// <summary>
        /// Processes incoming H100 message with STX/ETX framing.
        /// </summary>
        protected override void Eval(string message)
        {
            LogVerboseDataReceived($"Lifotronic H100 - Message received ({message.Length} bytes)", message.Length);
            // Per-message state is reset before validation, so nothing from an earlier frame
            // survives, even when this frame is rejected.
            BarCode = "";
            Now = System.DateTime.Now;
            Results = new System.Collections.Generic.List<PelreTo.LisLayer.Models.LisResult>();

            // Validate STX/ETX framing
            if (!message.StartsWith(stx) || !message.EndsWith(etx))
            {
                // Nothing is buffered between calls, so a frame split across several calls fails
                // this check in each part.
                LogVerbose(VerboseCategory.ValidationCheck, "Message validation failed: STX/ETX markers missing");
                LogMonitorError("Invalid message format - missing STX/ETX markers");
                return;
            }
            LogVerbose(VerboseCategory.ValidationCheck, "STX/ETX markers validated successfully");

            // Remove STX/ETX markers
            string content = message[1..^1];
            // content drops the first and last character, so content index i is message index i +
            // 1; all positions below count in content.
            LogVerbose(VerboseCategory.DataParsing, $"Extracted content between STX/ETX ({content.Length} bytes)");

            // Validate data block specifier 'S'
            if (!content.StartsWith('S'))
            {
                LogVerbose(VerboseCategory.ValidationCheck, "Message validation failed: Data block specifier 'S' missing");
                LogMonitorError("Invalid message format - missing data block specifier");
                return;
            }
            LogVerbose(VerboseCategory.ValidationCheck, "Data block specifier 'S' validated successfully");

            // Extract barcode length at position 7-8
            string barCodeLength = content.Substring(7, 2);
            // Substring(7, 2) above needs at least 9 characters of content, otherwise it throws.
            LogVerboseParsing("Content", "BarcodeLength_Position7-8", barCodeLength);

            // int.TryParse also accepts surrounding whitespace and a sign, so " 5" reads as 5.
            if (!int.TryParse(barCodeLength, out int barcodeLen))
            {
                LogVerbose(VerboseCategory.ValidationCheck, $"Barcode length parsing failed: Invalid format '{barCodeLength}'");
                LogMonitorError("Invalid barcode length format");
                return;
            }
            LogVerbose(VerboseCategory.ValidationCheck, $"Barcode length parsed successfully: {barcodeLen} characters");

            // From here on the frame is treated as a result. The barcode is cut out next: for
            // length 5 it is content[9..14], trimmed of padding.
            LogSessionStart();

            // Extract barcode at position 9
            BarCode = content.Substring(9, barcodeLen).Trim();
            LogVerboseParsing("Content", "Barcode_Position9", BarCode);

            StartSession(BarCode);
            LogDeviceMessage($"RESULT process started for sample {BarCode} (SessionId: {SessionId})", PelreTo.Enums.Logging.LogDirection.In);
            LogSystem($"Session started: RESULT processing for sample {BarCode}", PelreTo.Enums.Logging.LogLevel.INFO);
            LogResultsReceived(BarCode);

            // Log the result message
            LogDeviceMessage(message, PelreTo.Enums.Logging.LogDirection.In);

            // Skips 23 characters after the barcode; with barcode length 5, parsing starts at
            // content index 37.
            int position = 9 + barcodeLen + 23;
            LogVerbose(VerboseCategory.DataParsing, $"Parsing HbA1c result data starting at position {position}");

            // Extract appearance times (positions 9+len+23 to 9+len+34)
            LogVerbose(VerboseCategory.DataParsing, "Extracting appearance times (6 fields, 2 bytes each)");
            // In content[position..(position += 2)] the start is read before the addition, so each
            // call takes the next field and moves position past it: 37..39, then 39..41.
            AddToResults("hba1aAppTime", content[position..(position += 2)]);
            AddToResults("hba1bAppTime", content[position..(position += 2)]);
            AddToResults("hbFAppTime", content[position..(position += 2)]);
            AddToResults("la1cAppTime", content[position..(position += 2)]);
            AddToResults("hba1cAppTime", content[position..(position += 2)]);
            AddToResults("hba0AppTime", content[position..(position += 2)]);

            // Extract absorbance values (positions 9+len+35 to 9+len+70)
            LogVerbose(VerboseCategory.DataParsing, "Extracting absorbance values (6 fields, 6 bytes each)");
            AddToResults("HbA1aAbsorbance", content[position..(position += 6)]);
            AddToResults("HbA1bAbsorbance", content[position..(position += 6)]);
            AddToResults("HbFAbsorbance", content[position..(position += 6)]);
            AddToResults("LA1cAbsorbance", content[position..(position += 6)]);
            AddToResults("HbA1cAbsorbance", content[position..(position += 6)]);
            AddToResults("HbA0Absorbance", content[position..(position += 6)]);

            // Extract peak areas (positions 9+len+71 to 9+len+106)
            LogVerbose(VerboseCategory.DataParsing, "Extracting peak areas (6 fields, 6 bytes each)");
            AddToResults("HbA1aPeakArea", content[position..(position += 6)]);
            AddToResults("HbA1bPeakArea", content[position..(position += 6)]);
            AddToResults("HbFPeakArea", content[position..(position += 6)]);
            AddToResults("LA1cPeakArea", content[position..(position += 6)]);
            AddToResults("HbA1cPeakArea", content[position..(position += 6)]);
            AddToResults("HbA0PeakArea", content[position..(position += 6)]);

            // Extract peak area ratios (positions 9+len+107 to 9+len+130)
            LogVerbose(VerboseCategory.DataParsing, "Extracting peak area ratios (6 fields, 4 bytes each)");
            AddToResults("HbA1aPeakRatio", content[position..(position += 4)]);
            AddToResults("HbA1bPeakRatio", content[position..(position += 4)]);
            AddToResults("HbFPeakRatio", content[position..(position += 4)]);
            AddToResults("LA1cPeakRatio", content[position..(position += 4)]);
            AddToResults("HbA1cPeakRatio", content[position..(position += 4)]);
            AddToResults("HbA0PeakRatio", content[position..(position += 4)]);

            // Extract final HbA1c results (positions 9+len+131 to end)
            LogVerbose(VerboseCategory.ResultProcessing, "Extracting final HbA1c results (IFCC, glucose mmol/mg, HbA1c%)");
            // These four fields are 5, 4, 5 and 3 characters wide. In all, the fields take 125
            // characters from the start position, so content needs at least barcode length + 157
            // characters (162 for length 5), or a range throws before anything is saved.
            AddToResults("ifcc", content[position..(position += 5)]);
            AddToResults("glucoseMmol", content[position..(position += 4)]);
            AddToResults("glucoseMg", content[position..(position += 5)]);
            AddToResults("HbA1cResult", content[position..(position += 3)]);

            LogVerbose(VerboseCategory.ResultProcessing, $"Data parsing complete: {Results.Count} results extracted");

            // Only the save is guarded: a LIS connection failure gets its own log line, and any
            // other exception is logged against the barcode.
            try
            {
                LogLISSaving(Results.Count);
                LogVerbose(VerboseCategory.DataSending, $"Saving {Results.Count} results to LIS for sample {BarCode}");
                SaveLisResults(Results);
            }
            catch (PelreTo.LisLayer.Exceptions.LISConnectionException)
            {
                LogLISError("saving results");
            }
            catch (System.Exception e)
            {
                LogProcessingError(BarCode, "result processing failed: " + e.Message);
            }
        }

        /// <summary>
        /// Virtual so a derived evaluator can change the mapping; this version passes the device
        /// field name as the code and BarCode as the sample number.
        /// </summary>
        protected virtual Result GetResult(string code, string value)
        {
            LogVerbose(VerboseCategory.TestMapping, $"Processing result: DeviceCode={code}, Value={value}");

            // Use common DeviceTest lookup logic
            var result = ProcessDeviceResult(code,
                                            value,
                                            BarCode);

            LogVerbose(VerboseCategory.TestMapping, $"Result mapping: DeviceCode={code} → LISTest={result.LisTestCode}, CanSave={result.CanSave}");

            return result;
        }

        protected void AddToResults(string code, string value)
        {
            try
            {
                var result = GetResult(code, value);
                // The value stored is result.ResultValue from the mapping, not the raw slice
                // passed in.
                if (!string.IsNullOrEmpty(result.ResultValue) && result.CanSave)
                {
                    LogVerbose(VerboseCategory.ValidationCheck, $"Result validation passed: {code}={result.ResultValue} (mapped to {result.LisTestCode})");
                    var lisResult = new PelreTo.LisLayer.Models.LisResult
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
                    // Reason order: an empty mapped value first, then any SkipReason from the
                    // mapping, otherwise "not mapped".
                    string reason = string.IsNullOrEmpty(result.ResultValue) ? "empty value" : 
                        (!string.IsNullOrEmpty(result.SkipReason) ? result.SkipReason : "not mapped");
                    LogVerbose(VerboseCategory.ValidationCheck, $"Result validation failed: {code} - {reason}");
                    LogTestIgnored(result.DeviceTestCode ?? code, result.TestName, reason, result.DeviceSubTestCode, value);
                }
            }
            catch (System.Exception e)
            {
                // Errors are caught per field, so one failing field still lets the rest of the
                // frame be collected.
                LogVerbose(VerboseCategory.ErrorRecovery, $"AddToResults error for {code}: {e.Message}");
                LogProcessingError(BarCode, $"error processing test {code}: {e.Message}");
            }
        }
    }
}
