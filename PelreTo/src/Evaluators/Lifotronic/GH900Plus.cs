/*
 * Reads one fixed-width result message: bytes before the first 'S' are dropped, a two-digit sample
 * ID length is read at position 7, and the sample ID starts at position 9. Nine numeric fields
 * begin 107 characters after the ID. Header parsing runs in its own try block and returns with a
 * logged error before anything is saved. The session starts only once a sample ID has been read.
 * Each field is parsed as an invariant-culture number and mapped through ProcessDeviceResult, and
 * the saveable ones go to the LIS in one call.
 */
using PelreTo.LisLayer.Models;
using PelreTo.DatabaseLayer.Models;
using PelreTo.Models;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace PelreTo.Evaluators.Lifotronic
{
    using PelreTo.Enums.Logging;
    using System;

    internal class GH900Plus : Evaluator
    {
        /// <summary>
        /// Characters after the sample ID that are skipped before the first result field; HbA1a
        /// starts at resultStr index 107.
        /// </summary>
        private const int ResultsOffset = 107;

        /// <summary>
        /// The names are passed as device codes, and the order and widths define the layout: seven
        /// 4-character and two 5-character fields, 38 in all, so resultStr needs at least 107 + 38
        /// = 145 characters.
        /// </summary>
        private static readonly (string Name, int Length)[] ResultFields =
        {
            ("HbA1a",         4),
            ("HbA1b",         4),
            ("HbF",           4),
            ("LA1c",          4),
            ("HbA1c",         4),
            ("HbA0",          4),
            ("HbA1c_IFCC",    5),
            ("eAG_mmol",      4),
            ("eAG_mgdl",      5)
        };

        public GH900Plus(Analyzer analyzer) : base(analyzer, false) { }

        protected override int GetTimeoutSeconds() => 60;

        protected override void Eval(string message)
        {
            LogVerbose(VerboseCategory.DataReceived, $"Lifotronic GH900Plus - Received result message (length: {message.Length})");

            // Drop any bytes that precede the 'S' marker opening the result message.
            if (message.Length > 0 && message[0] != 'S')
            {
                // message[0] is not 'S' here, so sIndex is either -1 or positive. When no 'S'
                // exists the message is kept whole and the header checks below decide.
                int sIndex = message.IndexOf('S');
                if (sIndex > 0)
                {
                    LogVerbose(VerboseCategory.DataParsing, $"Lifotronic GH900Plus - Stripping {sIndex} byte(s) prefix before 'S' marker");
                    message = message.Substring(sIndex);
                }
            }

            LogSessionStart();

            string SID;
            string resultStr;
            try
            {
                // Positions 7 and 8 carry the ID length, so 9 characters is the smallest usable
                // header.
                if (message.Length < 9)
                {
                    LogProcessingError("message too short for header extraction");
                    return;
                }

                LogVerbose(VerboseCategory.DataParsing, "Lifotronic GH900Plus - Extracting code length (position 7, length 2)");
                // For example "12" means a 12-character sample ID at positions 9 to 20;
                // non-numeric characters throw FormatException, which is caught below.
                int codeLength = int.Parse(message.Substring(7, 2));
                LogVerboseParsing("Position7", "CodeLength", codeLength.ToString());

                if (message.Length < 9 + codeLength)
                {
                    LogProcessingError($"message too short for sample ID (need {9 + codeLength} chars, got {message.Length})");
                    return;
                }

                // Trim removes padding, so the saved sample number can be shorter than codeLength.
                SID = message.Substring(9, codeLength).Trim();
                LogVerboseParsing($"Position9_Length{codeLength}", "SampleNumber", SID);

                // Failures before this point return without a session; later failures are logged
                // against SID.
                StartSession(SID, SessionType.Result);
                LogDeviceMessage($"RESULT process started for sample {SID} (SessionId: {SessionId})", LogDirection.In, Participant.Device);
                LogSystem($"Session started: RESULT processing for sample {SID}", LogLevel.INFO);
                LogResultsReceived(SID);
                LogDeviceMessage(message, LogDirection.In, Participant.Device);

                // Every field offset below is relative to the character right after the ID.
                resultStr = message.Substring(9 + codeLength);

                int expectedLength = ResultsOffset;
                foreach (var field in ResultFields)
                    expectedLength += field.Length;

                if (resultStr.Length < expectedLength)
                {
                    // Example: with codeLength 10 the message needs 9 + 10 + 145 = 164 characters.
                    LogProcessingError(SID, $"message too short for results (need {9 + codeLength + expectedLength} chars, got {message.Length})");
                    LogSessionFailed(SID, "parse error - message too short");
                    return;
                }
            }
            catch (FormatException ex)
            {
                LogProcessingError($"invalid data format during parsing: {ex.Message}");
                return;
            }
            catch (ArgumentOutOfRangeException ex)
            {
                LogProcessingError($"message structure error during parsing: {ex.Message}");
                return;
            }
            catch (Exception ex)
            {
                LogProcessingError($"unexpected parse error: {ex.Message}");
                return;
            }

            try
            {
                var results = new List<LisResult>();
                int pos = ResultsOffset;
                foreach (var field in ResultFields)
                {
                    string fieldName = field.Name;
                    int fieldLength = field.Length;
                    // pos walks the fixed widths: HbA1a at 107, HbA1b 111, HbF 115, LA1c 119,
                    // HbA1c 123, HbA0 127, HbA1c_IFCC 131, eAG_mmol 136 and eAG_mgdl 140.
                    string rawToken = resultStr.Substring(pos, fieldLength);
                    pos += fieldLength;
                    // double.Parse uses the invariant culture, so a '.' decimal is read the same
                    // on every host. Any failure aborts all remaining fields for
                    // this sample, and nothing is saved.
                    double numericValue = double.Parse(rawToken, CultureInfo.InvariantCulture);
                    // The value passed on is the reformatted number, not the raw token, so padding
                    // and leading zeros go, e.g. "05.6" becomes "5.6".
                    string result = numericValue.ToString(CultureInfo.InvariantCulture);
                    LogVerboseParsing($"ResultsPos_{pos - fieldLength}", fieldName, result);
                    // An empty sub-test code is passed, so each field is looked up by its name
                    // alone.
                    var parsedResult = ProcessDeviceResult(fieldName, result, SID, "");
                    if (parsedResult.CanSave)
                    {
                        LogTestResult(fieldName, parsedResult.TestName, parsedResult.ResultValue);
                        results.Add(new LisResult
                        {
                            SampleNumber = SID,
                            TestCode = parsedResult.LisTestCode,
                            SubTestCode = parsedResult.LisSubTestCode,
                            Result = parsedResult.ResultValue
                        });
                    }
                    else
                    {
                        // Falls back to "not mapped" when the mapping gives no skip reason.
                        string reason = !string.IsNullOrEmpty(parsedResult.SkipReason) ? parsedResult.SkipReason : "not mapped";
                        LogTestIgnored(fieldName, parsedResult.TestName, reason, "", result);
                    }
                }

                if (results.Count > 0)
                {
                    try
                    {
                        LogLISSaving(results.Count);
                        // Only LIS connection failures are handled here; any other exception from
                        // saving reaches the outer catch.
                        SaveLisResults(results);
                    }
                    catch (PelreTo.LisLayer.Exceptions.LISConnectionException ex)
                    {
                        LogDeviceMessage($"ERROR: Failed to save results - {ex.Message}", LogDirection.Out, Participant.LIS);
                        LogSystem($"LIS SaveResult Error: {ex.Message} (Device: {Analyzer.Name}, Sample: {SID})", "ERROR");
                        LogLISError("saving results", ex);
                    }
                }
            }
            catch (Exception ex)
            {
                // Also catches a parse failure on any field, which ends the loop, so results
                // collected before it are not saved.
                LogProcessingError(SID, $"result processing failed: {ex.Message}");
                LogSystem($"GH900Plus processing error: {ex.Message} (Device: {Analyzer.Name}, Sample: {SID})", "ERROR");
            }
        }
    }
}
