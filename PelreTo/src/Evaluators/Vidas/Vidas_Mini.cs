/*
 * Handles the result traffic of a Vidas Mini analyzer. Each incoming message goes through Eval to
 * GettingMessage, which sends an ACK for ENQ, EOT and any other message except ETX, and passes
 * those other messages to AnalyzeMessage. AnalyzeMessage reads the sample number from a
 * pipe-separated field, starts a result session, saves the result and then clears BarCode.
 * GetResult takes the test code and value from fields tagged "rt" and "qn" and maps them through
 * ProcessDeviceResult. SaveResults turns a savable result into one LisResult and writes it,
 * logging failures instead of throwing them.
 */
using System;
using System.Collections.Generic;
using PelreTo.Data;
using PelreTo.DatabaseLayer.Models;
using PelreTo.Enums.Logging;
using PelreTo.Helpers;
using PelreTo.LisLayer.Exceptions;
using PelreTo.LisLayer.Models;
using PelreTo.Models;
using PelreTo.Models.AppEventArgs;

namespace PelreTo.Evaluators.Vidas
{
    // bioMérieux Vidas Mini
    // Protocol: Proprietary ENQ/EOT/ETX/ACK (NOT ASTM!)
    public class Vidas_Mini : Evaluator
    {
        #region Declarations
        /// <summary>
        /// Splits a message into fields. A field's two-letter id sits at positions 1 and 2, after
        /// one leading character, and its data starts at position 3.
        /// </summary>
        protected const char pipe = '|';
        protected readonly string eot = char.ConvertFromUtf32(4);      // Proprietary EOT (NOT ASTM)
        protected readonly string enq = char.ConvertFromUtf32(5);      // Proprietary ENQ (NOT ASTM)
        protected readonly string stx = char.ConvertFromUtf32(2);      // Proprietary STX (NOT ASTM)
        protected readonly string etx = char.ConvertFromUtf32(3);      // Proprietary ETX (NOT ASTM)
        protected readonly string ack = char.ConvertFromUtf32(6);      // Proprietary ACK (NOT ASTM)
        protected readonly string nack = char.ConvertFromUtf32(21);    // Proprietary NAK (NOT ASTM)
        protected readonly string rs = char.ConvertFromUtf32(30);      // Record Separator
        protected readonly string gs = char.ConvertFromUtf32(29);      // Group Separator
        protected readonly string cr = char.ConvertFromUtf32(13);      // Carriage return (\r)
        protected readonly int stxDec = 2;
        protected readonly int etxDec = 3;
        protected readonly int rsDec = 30;
        protected readonly int gsDec = 29;
        /// <summary>
        /// Sample number of the message being processed. AnalyzeMessage sets it, GetResult and
        /// SaveResults read it, and SetToIdleMode resets it to "".
        /// </summary>
        protected string BarCode { get; set; } = "";
        #endregion Declarations

        #region Constructor
        public Vidas_Mini(Analyzer analyzer) : base(analyzer, false)
        {
            LogVerbose(VerboseCategory.SessionLifecycle, "bioMérieux Vidas Mini evaluator initialized (proprietary ENQ/EOT/ETX/ACK protocol with panel-based results)");
        }

        /// <summary>
        /// Gives the base evaluator a 60-second timeout.
        /// </summary>
        protected override int GetTimeoutSeconds() => 60;
        /// <summary>
        /// Set to the local time whenever an ENQ arrives.
        /// </summary>
        protected DateTime Now { get; set; }
        protected override void Eval(string message)
        {
            GettingMessage(message);
        }

        protected virtual void AnalyzeMessage(string Message)
        {
            LogVerbose(VerboseCategory.ResultProcessing, "bioMérieux Vidas Mini - Parsing result message");

            // If no field has the "ci" id, BarCode is "" and the session still starts, with an
            // empty sample number.
            BarCode = GetSampleNumber(Message);
            LogVerboseParsing("Message", "SampleNumber", BarCode);
            // Started before the next log line because that line includes SessionId.
            StartSession(BarCode, SessionType.Result);

            LogDeviceMessage($"RESULT process started for sample {BarCode} (SessionId: {SessionId})", LogDirection.In, Participant.Device);
            LogSystem("Session started: RESULT processing for sample " + BarCode, LogLevel.INFO);

            LogDeviceMessage(Message + "\r\n", LogDirection.In, Participant.Device);
            LogVerbose(VerboseCategory.ResultProcessing, "bioMérieux Vidas Mini - Processing test results");

            // Must run before SetToIdleMode, because SaveResults and GetResult label the result
            // with BarCode.
            SaveResults(Message);

            // Device sends ONE message per RESULT session - reset to idle as it doesn't send additional queries
            LogVerbose(VerboseCategory.ProtocolState, "bioMérieux Vidas Mini - Resetting to idle mode");
            SetToIdleMode();
        }
        #endregion Constructor

        #region Events

        protected virtual void GettingMessage(string message)
        {
            LogVerbose(VerboseCategory.DataReceived, $"bioMérieux Vidas Mini - Received message (length: {message.Length})");
            
            // Compares the whole message, so a control character is matched only when it arrives
            // as a message of its own.
            if (message == enq)
            {
                LogVerbose(VerboseCategory.ProtocolState, "bioMérieux Vidas Mini - ENQ received, establishing session");
                Now = DateTime.Now;
                LogVerbose(VerboseCategory.DataSending, "bioMérieux Vidas Mini - Sending ACK");
                SendAck();
            }
            else if (message == eot)
            {
                LogVerbose(VerboseCategory.ProtocolState, "bioMérieux Vidas Mini - EOT received, ending transmission");
                LogVerbose(VerboseCategory.DataSending, "bioMérieux Vidas Mini - Sending ACK");
                SendAck();
            }
            else if (message == etx)
            {
                // A lone ETX is only logged: no ACK is sent and nothing is parsed.
                LogVerbose(VerboseCategory.ProtocolState, "bioMérieux Vidas Mini - ETX received, message complete");
            }
            else
            {
                LogVerbose(VerboseCategory.DataParsing, "bioMérieux Vidas Mini - Analyzing result message");
                LogVerbose(VerboseCategory.DataSending, "bioMérieux Vidas Mini - Sending ACK");
                // The ACK is sent before the message is parsed and saved, so it does not depend on
                // how saving turns out.
                SendAck();
                AnalyzeMessage(message);
            }
        }
        #endregion Events

        #region Commands

        /// <summary>
        /// Each sender sends one control character with an empty second argument.
        /// </summary>
        protected virtual void SendAck() => 
            SendMessage(new EvaluatorMessageEventArgs(ack, ""));

        protected virtual void SendNAck() =>
            SendMessage(new EvaluatorMessageEventArgs(nack, ""));

        protected virtual void SendEot() =>
            SendMessage(new EvaluatorMessageEventArgs(eot, ""));

        /// <summary>
        /// Only clears the sample number; no other state is reset.
        /// </summary>
        protected virtual void SetToIdleMode()
        {
            BarCode = "";
        }

        #endregion Commands

        #region Functions

        protected virtual string GetSampleNumber(string Segment)
        {
            // The first field whose id is "ci" wins. For example, "|aci 12345 |" yields the field
            // "aci 12345 ", whose id is "ci" and whose trimmed data is "12345".
            foreach (string Field in Segment.Split(pipe))
            {
                // The Length check keeps Substring(1, 2) in range. Equals does a case-sensitive
                // ordinal comparison.
                if (Field.Length >= 3 && Field.Substring(1, 2).Equals("ci"))
                {
                    string Data = Field.Substring(3, Field.Length - 3);
                    return Data.Trim();
                }
            }
            return "";
        }

        protected virtual Result GetResult(string message)
        {
            Result result = new Result();
            // After the last pipe the split often leaves a segment that holds only "\r".
            string[] Segments = message.Split(pipe);
            string strResultValue = "";

            foreach (string Segment in Segments)
            {
                // Skips the lone carriage return left after the last pipe, and any segment too
                // short to hold an id.
                if (Segment != "\r" && Segment.Length >= 3)
                {
                    string segId = Segment.Substring(1, 2);
                    // If several fields carry the same id, the later one overwrites the earlier
                    // one, for both "rt" and "qn".
                    if (segId == "rt")
                    {
                        // Removes embedded carriage returns before trimming, so a field at the end
                        // of a line keeps only its data.
                        result.DeviceTestCode = Segment.Substring(3, Segment.Length - 3).Replace("\r", "").Trim();
                    }
                    else if (segId == "qn")
                    {
                        strResultValue = Segment.Substring(3, Segment.Length - 3).Replace("\r", "").Trim();
                    }
                }
            }

            // Extract value including <, > prefixes (cutoff, index, concentration all valid)
            int spaceIndex = strResultValue.IndexOf(' ');
            // Keeps the text before the first space, including any < or > sign. For example,
            // "<0.10 IU" becomes "<0.10". A value without a space is kept whole, and a missing
            // "qn" field gives "".
            string value = spaceIndex >= 0 ? strResultValue.Substring(0, spaceIndex).Trim() : strResultValue.Trim();
            // When no "rt" field was found, DeviceTestCode is null and "" is passed instead.
            return ProcessDeviceResult(result.DeviceTestCode ?? "", value, BarCode, "");
        }

        protected virtual void SaveResults(string message)
        {
            List<LisResult> lisResults = new List<LisResult>();
            Result result = GetResult(message);

            try
            {
                // Only a non-null value on a result marked CanSave becomes a LisResult, so each
                // message produces at most one.
                if (result.ResultValue != null && result.CanSave)
                {
                    LisResult lisResult = new LisResult { SampleNumber = BarCode, TestCode = result.LisTestCode, SubTestCode = result.LisSubTestCode, Result = result.ResultValue };
                    lisResults.Add(lisResult);
                    LogTestResult(result.DeviceTestCode ?? "", result.TestName, result.ResultValue, "", result.DeviceSubTestCode);
                }
                else
                {
                    // A null or empty value is reported as "empty value". Any other value that
                    // reaches this branch, because CanSave is false, is reported as "not mapped".
                    string reason = string.IsNullOrEmpty(result.ResultValue) ? "empty value" : "not mapped";
                    LogTestIgnored(result.DeviceTestCode ?? "", result.TestName, reason, result.DeviceSubTestCode, result.ResultValue ?? "");
                }
            }
            catch (Exception ex)
            {
                // Errors here are logged and not rethrown, so the method goes on with an empty
                // list.
                LogMonitorError("Result processing error: " + ex.Message);
            }

            // Nothing is written to the LIS when the result was ignored or failed.
            if (lisResults.Count > 0)
            {
                try
                {
                    // Log LIS database saving
                    LogLISSaving(lisResults.Count);
                    SaveLisResults(lisResults);
                    LogSystem("Session ended: RESULT completed successfully for sample " + BarCode, LogLevel.INFO);
                }
                catch (LISConnectionException cex)
                {
                    // Database connection failed - connection lost or database unavailable
                    LogDeviceMessage("ERROR: Failed to save results - " + cex.Message, LogDirection.Out, Participant.LIS);
                    LogSystem($"LIS SaveResult Error: {cex.Message} (Device: {Analyzer.Name}, Sample: {BarCode})", "ERROR");
                    LogLISError("saving results");
                }
                catch (Exception ex)
                {
                    // Other errors - unexpected issues during save
                    LogDeviceMessage("ERROR: Failed to save results - " + ex.Message, LogDirection.Out, Participant.LIS);
                    LogSystem($"SaveResult Error: {ex.Message} (Device: {Analyzer.Name}, Sample: {BarCode})", "ERROR");
                    LogMonitorError($"Failed to save results for sample {BarCode}: {ex.Message}");
                }
            }
        }
        #endregion Functions
    }
}
