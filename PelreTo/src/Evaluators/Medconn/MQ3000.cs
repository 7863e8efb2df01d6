/*
 * Buffers incoming chunks until "</SEND>" arrives, then reads sample info from the <I> section and
 * results from the <R> section. The sample ID comes from pipe field 3, or from field 2 when field
 * 3 is blank. Code/value pairs are extracted in one of two layouts, mapped through
 * ProcessDeviceResult, and saved to the LIS in one call. Once a session has started, the timer is
 * stopped and the session reset on every exit. The buffer is cleared after processing, on any
 * error, and on timeout.
 */
using PelreTo.Enums.Logging;
using PelreTo.LisLayer.Models;
using PelreTo.DatabaseLayer.Models;
using PelreTo.Models;
using PelreTo.Models.AppEventArgs;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace PelreTo.Evaluators.Medconn
{
    public class MQ3000 : Evaluator
    {
        // Proprietary XML-like protocol: sample info in <I>...</I>, results in <R>...</R>,
        // message terminated by </SEND>.

        private string _fullMessage = "";

        public MQ3000(Analyzer analyzer) : base(analyzer, false) {}

        /// <summary>
        /// The timeout is 30 seconds; the log line is written on every call, not once at
        /// construction.
        /// </summary>
        protected override int GetTimeoutSeconds()
        {
            LogVerbose(VerboseCategory.SessionLifecycle, "MQ-3000 evaluator initialized (Proprietary XML-like protocol, 30s timeout)");
            return 30;
        }

        protected override void Eval(string data)
        {
            try
            {
                LogVerboseDataReceived("Data received", length: data.Length);
                // _fullMessage is the only state kept between calls; chunks are appended here
                // until the terminator arrives.
                _fullMessage += data;

                // The whole buffer is searched, so a "</SEND>" split across two chunks is still
                // found.
                if (!_fullMessage.Contains("</SEND>"))
                {
                    LogVerbose(VerboseCategory.ProtocolState, $"Partial message, accumulating ({_fullMessage.Length} bytes)");
                    return;
                }

                LogVerbose(VerboseCategory.DataParsing, $"Complete message received");
                LogVerbose(VerboseCategory.DataParsing, $"Raw message ({_fullMessage.Length} bytes): {_fullMessage}");
                ProcessMessage(_fullMessage);
                _fullMessage = "";
            }
            catch (Exception ex)
            {
                // The buffer is cleared on any error, so the next chunk starts a new message
                // instead of appending to a broken one.
                LogSystem($"Error processing message: {ex.Message}", LogLevel.ERROR);
                LogMonitorError($"Processing failed: {ex.Message}");
                _fullMessage = "";
            }
        }

        private void ProcessMessage(string message)
        {
            // ExtractTag returns "" when either tag is missing, which is treated like an empty
            // section.
            string sampleInfo = ExtractTag(message, "<I>", "</I>");
            if (string.IsNullOrEmpty(sampleInfo))
            {
                LogMonitorError("Missing sample information");
                return;
            }

            // Example: "a|b|c|d|e" gives five fields and sample ID "d"; if field 3 is blank, "c"
            // is used instead.
            string[] infoFields = sampleInfo.Split('|');
            if (infoFields.Length < 5)
            {
                LogMonitorError("Invalid sample info format");
                return;
            }

            string sampleId = infoFields[3].Trim();
            if (string.IsNullOrEmpty(sampleId))
                sampleId = infoFields[2].Trim();

            LogVerbose(VerboseCategory.DataParsing, $"Sample ID: {sampleId}");

            // The two early returns above happen before this point, so they leave no session and
            // skip the idle reset in the finally block.
            StartSession(sampleId, SessionType.Result);

            LogSessionStart();
            LogResultsReceived(sampleId);

            try
            {
                string resultsSection = ExtractTag(message, "<R>", "</R>");
                if (string.IsNullOrEmpty(resultsSection))
                {
                    LogMonitorError("Missing results section");
                    return;
                }

                LogVerbose(VerboseCategory.DataParsing, $"Results section ({resultsSection.Length} bytes): {resultsSection}");

                var results = ParseResults(sampleId, resultsSection);

                if (results.Count > 0)
                {
                    LogLISSaving(results.Count);
                    try
                    {
                        SaveLisResults(results);
                        // The session is marked complete only when saving succeeds; on a LIS
                        // connection failure the method returns, but the finally block still runs.
                        LogSessionComplete();
                    }
                    catch (PelreTo.LisLayer.Exceptions.LISConnectionException ex)
                    {
                        LogLISError("saving results", ex);
                        return;
                    }
                }
                else
                {
                    GetMonitorTemplates().LogNoValidResults("");
                }
            }
            finally
            {
                // Runs on every exit once the session has started, including exceptions, which
                // then propagate to the catch in Eval.
                SetToIdleMode();
            }
        }

        private void SetToIdleMode()
        {
            // Stops the base class timer and clears the session, so the evaluator waits for the
            // next message.
            Timer.Stop();
            ResetSession();
        }

        private List<LisResult> ParseResults(string sampleId, string resultsSection)
        {
            LogVerbose(VerboseCategory.ResultProcessing, "Parsing results");
            var results = new List<LisResult>();

            // Extract (deviceCode, value) pairs, e.g. "HB|21.0  WBC|3.72  RBC|572" -> 3 pairs.
            var pairs = ExtractResultPairs(resultsSection);

            foreach (var (deviceCode, numericValue) in pairs)
            {
                LogVerbose(VerboseCategory.TestMapping, $"Processing: {deviceCode} = {numericValue}");

                var parsedResult = ProcessDeviceResult(deviceCode, numericValue, sampleId, "");
                // A result is kept only when it can be saved and maps to a non-empty LIS test
                // code.
                if (parsedResult.CanSave && !string.IsNullOrEmpty(parsedResult.LisTestCode))
                {
                    results.Add(new LisResult
                    {
                        SampleNumber = sampleId,
                        TestCode = parsedResult.LisTestCode,
                        SubTestCode = parsedResult.LisSubTestCode,
                        Result = parsedResult.ResultValue
                    });
                    // "%" is passed as the unit for every result.
                    LogTestResult(deviceCode, parsedResult.TestName, parsedResult.ResultValue, "%", "");
                }
                else
                {
                    LogTestIgnored(deviceCode, parsedResult.TestName, "not mapped or disabled", "", numericValue);
                }
            }

            LogVerbose(VerboseCategory.ResultProcessing, $"Parsed {results.Count} valid results");
            return results;
        }

        /// <summary>
        /// Extracts (deviceCode, value) pairs from the results section. The key-pair
        /// format ("HB|21.0  WBC|3.72") is matched pair by pair; the glued format, where
        /// a number carries its unit ("HGB|0.0S/L-  .|..."), is split token by token.
        /// Keys named "Status" or starting with "SN:" are skipped.
        /// </summary>
        internal static IReadOnlyList<(string DeviceCode, string NumericValue)> ExtractResultPairs(string resultsSection)
        {
            var pairs = new List<(string DeviceCode, string NumericValue)>();
            if (string.IsNullOrEmpty(resultsSection))
                return pairs;

            // Tags are removed here too, so both the inner text and a full "<R>...</R>" element
            // are accepted.
            if (resultsSection.StartsWith("<R>", StringComparison.OrdinalIgnoreCase))
                resultsSection = resultsSection.Substring(3);
            if (resultsSection.EndsWith("</R>", StringComparison.OrdinalIgnoreCase))
                resultsSection = resultsSection.Substring(0, resultsSection.Length - 4);

            resultsSection = resultsSection.Trim();

            // Example: "HGB|0.0S/L-" matches because "0.0" is followed by "S". "HB|21.0  WBC|3.72"
            // does not, because no number after a '|' is followed directly by a letter.
            bool isGlued = GluedFormatRegex.IsMatch(resultsSection);

            if (!isGlued)
            {
                // Key-pair format. Each match is a "<key>|<value>" pair.
                foreach (Match m in ResultPairRegex.Matches(resultsSection))
                {
                    string key = m.Groups[1].Value.Trim();
                    string val = m.Groups[2].Value.Trim();
                    if (val.Length == 0 || key.Length == 0) continue;
                    // Status and "SN:" keys are dropped in any letter case.
                    if (key.Equals("Status", StringComparison.OrdinalIgnoreCase)) continue;
                    if (key.StartsWith("SN:", StringComparison.OrdinalIgnoreCase)) continue;
                    pairs.Add((key, val));
                }
                return pairs;
            }

            // Glued format
            return ExtractGluedResultPairs(resultsSection);
        }

        private static IReadOnlyList<(string DeviceCode, string NumericValue)> ExtractGluedResultPairs(string resultsSection)
        {
            var pairs = new List<(string DeviceCode, string NumericValue)>();
            // Trace: "WBC|3.7RBC|4.5HGB|120" splits into "WBC", "3.7RBC", "4.5HGB" and "120", and
            // yields (WBC, 3.7), (RBC, 4.5) and (HGB, 120).
            string[] tokens = resultsSection.Split('|');
            if (tokens.Length < 2) return pairs;

            // Each token is split into its leading number and the remaining text; the
            // number is paired with the previous code, and the remaining text becomes
            // the code for the next token.
            string prevToken = tokens[0].Trim();
            for (int i = 1; i < tokens.Length; i++)
            {
                string curToken = tokens[i].Trim();
                // Empty tokens are skipped without touching prevToken, so "A||5" still pairs A
                // with 5.
                if (curToken.Length == 0) continue;

                var parts = GluedTokenRegex.Match(curToken);
                string curCodeOrEmpty;
                string curNumericOrEmpty;
                if (parts.Success)
                {
                    // Group 1 is the leading number and group 2 the trailing text. curCodeOrEmpty
                    // gets the number, which is paired with prevToken; curNumericOrEmpty gets the
                    // text, which becomes the next key.
                    curCodeOrEmpty = parts.Groups[1].Value.Trim();
                    curNumericOrEmpty = parts.Groups[2].Value.Trim();
                }
                else
                {
                    // A token with no leading number is used whole as the value, and prevToken
                    // becomes empty, so the number in the following token gets no key.
                    curCodeOrEmpty = curToken;
                    curNumericOrEmpty = "";
                }

                // The Status and "SN:" filter applies to the key, which is the text left over from
                // the previous token.
                if (!string.IsNullOrEmpty(prevToken) && !string.IsNullOrEmpty(curCodeOrEmpty)
                    && !prevToken.Equals("Status", StringComparison.OrdinalIgnoreCase)
                    && !prevToken.StartsWith("SN:", StringComparison.OrdinalIgnoreCase))
                {
                    pairs.Add((prevToken, curCodeOrEmpty));
                }

                prevToken = curNumericOrEmpty;
            }
            return pairs;
        }

        /// <summary>
        /// Finds the first start tag and the first end tag after it, and returns the trimmed text
        /// between them, or "" if either is missing.
        /// </summary>
        private static string ExtractTag(string text, string startTag, string endTag)
        {
            int start = text.IndexOf(startTag);
            if (start == -1) return "";
            start += startTag.Length;
            int end = text.IndexOf(endTag, start);
            if (end == -1) return "";
            return text.Substring(start, end - start).Trim();
        }

        protected override void HandleTimeout()
        {
            LogVerbose(VerboseCategory.SessionLifecycle, "Timeout - resetting session");
            // Dropping the partial buffer means chunks arriving after a timeout begin a new
            // message.
            _fullMessage = "";
            ResetSession();
        }



        /// <summary>
        /// Each match is one "&lt;key&gt;|&lt;value&gt;" pair, with optional spaces around the '|'.
        /// </summary>
        private static readonly Regex ResultPairRegex = new Regex(@"([^\s|]+)\s*\|\s*([^\s|]+)");
        // Detects the glued format: a '|' followed by a number with letters attached.
        private static readonly Regex GluedFormatRegex = new Regex(@"\|\s*[+-]?\d+(?:\.\d+)?[a-zA-Z]");
        // Glued token breaks into "<numericPart><rest>" e.g. "0S/L-" -> ("0", "S/L-"),
        // "7.25S/L-" -> ("7.25", "S/L-"), "-8.2Sd-" -> ("-8.2", "Sd-"), "109fl" -> ("109", "fl").
        private static readonly Regex GluedTokenRegex = new Regex(@"^([+-]?\d+(?:\.\d+)?)\s*(.*)$");
    }
}
