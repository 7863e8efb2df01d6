/*
 * Collects an analyzer transmission that arrives in fragments, ACKs every fragment, and parses the
 * assembled fixed-position record into LIS results. Eval drives the exchange: a fragment whose
 * first byte is STX restarts FullMessage, ordinary fragments are appended, and a fragment whose
 * last byte is 26 is appended and then triggers parsing and saving. AnalyzeMessage removes the
 * framing, reads the sample number, and cuts each value out at the offsets listed by
 * GetSubTestsList. Each value is scaled, matched to a configured test in group or individual mode,
 * and kept if it can be saved. FullMessage and BarCode carry state between calls, so a session
 * must begin with an STX fragment.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using PelreTo.Enums.Logging;
using PelreTo.LisLayer.Models;
using PelreTo.LisLayer.Exceptions;
using Newtonsoft.Json.Linq;
using PelreTo.DatabaseLayer.Models;
using PelreTo.Models;
using PelreTo.Models.AppEventArgs;

namespace PelreTo.Evaluators.Diagon
{
    /// <summary>
    /// Evaluator for a device that sends results at fixed character positions rather than in
    /// delimited fields.
    /// </summary>
    public class DiagonD_Cell60 : Evaluator, IGroupResultSupport
    {
        /// <summary>
        /// These are the ASCII control characters STX, ETX, ACK and NAK, built from their code
        /// points.
        /// </summary>
        protected readonly string stx = char.ConvertFromUtf32(2);
        protected readonly string etx = char.ConvertFromUtf32(3);
        protected readonly string ack = char.ConvertFromUtf32(6);
        protected readonly string nack = char.ConvertFromUtf32(21);

        /// <summary>
        /// Byte values compared against the first and last byte of each incoming fragment in Eval.
        /// </summary>
        protected readonly int stxDec = 2;
        protected readonly int eofDec = 26;
        /// <summary>
        /// This buffer persists across Eval calls. It is replaced when an STX fragment arrives and
        /// is not cleared after parsing.
        /// </summary>
        protected string FullMessage { get; set; } = "";
        /// <summary>
        /// Set by AnalyzeMessage and read back in Eval's log line after parsing.
        /// </summary>
        protected string BarCode { get; set; } = "";

        public DiagonD_Cell60(Analyzer analyzer) : base(analyzer)
        {
            LogVerbose(VerboseCategory.SessionLifecycle, "Diagon D-Cell 60 evaluator initialized (proprietary fixed-position protocol with group result support)");
        }

        protected override int GetTimeoutSeconds()
        {
            // Supplies 60 seconds as this device's timeout to the base Evaluator.
            return 60;
        }

        protected override void Eval(string message)
        {
            // Encoding.ASCII turns any non-ASCII character into '?'. An empty message gives an
            // empty array, which the check below handles before any index is read.
            var messageEncoding = System.Text.Encoding.ASCII.GetBytes(message);

            // An empty message is acknowledged without touching FullMessage.
            if (message == "")
            {
                LogVerbose(VerboseCategory.ProtocolState, "Diagon D-Cell 60 - Received empty message, sending ACK");
                SendAck();
                return;
            }
            // Assigning rather than appending makes STX the start of a new record and drops any
            // earlier partial content.
            if (messageEncoding[0] == stxDec)
            {
                LogVerbose(VerboseCategory.ProtocolState, "Diagon D-Cell 60 - STX received, establishing session");
                LogDeviceMessage("Session started - Incoming request established (SessionId: " + SessionId + ")",
                    LogDirection.In, Participant.Device);

                LogVerbose(VerboseCategory.DataSending, "Diagon D-Cell 60 - Sending ACK for STX");
                SendAck();
                FullMessage = message;
            }
            else if (messageEncoding[messageEncoding.Length - 1] == eofDec)
            {
                LogVerbose(VerboseCategory.ProtocolState, "Diagon D-Cell 60 - EOF received, message complete");

                LogVerbose(VerboseCategory.DataSending, "Diagon D-Cell 60 - Sending ACK for EOF");
                SendAck();
                // The ACK goes out before parsing, so the device is acknowledged even if parsing
                // or saving fails afterwards.
                FullMessage += message;

                LogVerbose(VerboseCategory.DataParsing, $"Diagon D-Cell 60 - Parsing complete message (length: {FullMessage.Length})");
                // This call also sets BarCode, which the log line below uses. It sits outside the
                // try, so a parsing exception here escapes Eval.
                var results = AnalyzeMessage(FullMessage);

                LogDeviceMessage(FullMessage, LogDirection.In, Participant.Device);
                LogVerbose(VerboseCategory.ResultProcessing, $"Diagon D-Cell 60 - Parsed {results.Count} result(s) for sample {BarCode}");

                // LIS failures are logged and not rethrown, so the session continues.
                try
                {
                    LogLISSaving(results.Count);
                    SaveLisResults(results);
                }
                catch (LISConnectionException)
                {
                    LogMonitorError("LIS connection failed");
                }
                catch (Exception ex)
                {
                    LogMonitorError("Result processing error: " + ex.Message);
                }
            }
            else
            {
                LogVerbose(VerboseCategory.DataReceived, $"Diagon D-Cell 60 - Received message fragment (length: {message.Length})");
                // A middle fragment is appended first and then acknowledged.
                FullMessage += message;

                LogVerbose(VerboseCategory.DataSending, "Diagon D-Cell 60 - Sending ACK for fragment");
                SendAck();
            }
        }

        protected virtual void SendAck()
        {
            SendMessage(new EvaluatorMessageEventArgs(ack, ""));
        }

        protected virtual void SendNAck()
        {
            SendMessage(new EvaluatorMessageEventArgs(nack, ""));
        }

        protected virtual List<LisResult> AnalyzeMessage(string message)
        {
            LogVerbose(VerboseCategory.DataParsing, "Diagon D-Cell 60 - Analyzing fixed-position message");

            var results = new List<LisResult>();

            // The STX is removed first, so every offset below counts from the character after it.
            if (message.StartsWith(stx))
            {
                message = message.Substring(1, message.Length - 1);
                LogVerbose(VerboseCategory.DataParsing, "Diagon D-Cell 60 - Stripped STX from message");
            }
            if (message.EndsWith(etx))
            {
                message = message.Substring(0, message.Length - 1);
                LogVerbose(VerboseCategory.DataParsing, "Diagon D-Cell 60 - Stripped ETX from message");
            }

            // Characters 11–20 hold the zero-padded sample number, e.g. "0000012345" becomes
            // "12345". A message shorter than 21 characters throws here, outside the per-subtest
            // try.
            this.BarCode = message.Substring(11, 10).TrimStart('0');
            LogVerbose(VerboseCategory.DataParsing, "Diagon D-Cell 60 - Extracted sample number: " + BarCode + " (position 11, length 10)");

            LogOrderRequest(BarCode);

            // GetSubTestsList is virtual, so a subclass can supply different positions for the
            // same parsing loop.
            var subTests = GetSubTestsList();
            LogVerbose(VerboseCategory.ResultProcessing, $"Diagon D-Cell 60 - Processing {subTests.Count} subtests from fixed positions");

            foreach (var st in subTests)
            {
                // A separate try for each field means one bad or missing field skips only that
                // field.
                try 
                { 
                    string subTestName = st.Name ?? "";
                    // The raw digits are scaled by MultiplyWith, e.g. "0452" with 0.1 gives 45.2;
                    // 15 significant digits drop the binary noise of the product (452 * 0.01).
                    // double.Parse and ToString use the invariant culture, so the decimal
                    // separator is '.' on every host.
                    string scaledValue = (double.Parse(message.Substring(st.Start, st.Size), CultureInfo.InvariantCulture) * st.MultiplyWith).ToString("G15", CultureInfo.InvariantCulture);
                    LogVerboseParsing($"Position{st.Start}", subTestName, scaledValue);

                    // Diagon uses DeviceCode for test lookup
                    string deviceCode = subTestName;

                    // Resolve test from DB (supports both group mode via SubTestCode and individual mode via DeviceCode)
                    LogVerbose(VerboseCategory.TestMapping, $"Resolving test configuration for device code '{deviceCode}' (group-capable device)");
                    // If the device code resolves to no configured test, the value is logged as
                    // ignored and the loop moves on.
                    TestData resolvedTest = ResolveTestForGroupCapableDevice(deviceCode, BarCode);
                    if (resolvedTest == null)
                    {
                        LogVerbose(VerboseCategory.TestMapping, $"Test resolution failed: Device code '{deviceCode}' not configured");
                        LogTestIgnored(deviceCode, "", "not configured", "", scaledValue);
                        continue;
                    }

                    LogVerbose(VerboseCategory.TestMapping, $"Test resolved: DeviceCode={deviceCode} → Test={resolvedTest.Name} (ID={resolvedTest.ID})");

                    // Group mode when a subtest of the resolved test carries this device code
                    bool isGroupMode = SubTest.GetSubTestsByTestID(resolvedTest.ID).Any(s => s.SubTestCode == deviceCode);
                    string modeDesc = isGroupMode ? "Group mode (subtest processing)" : "Individual mode (direct test)";
                    LogVerbose(VerboseCategory.ResultProcessing, $"Processing mode: {modeDesc} (HasSubTests={isGroupMode})");

                    // Group mode passes the device code as the subtest code with an empty test
                    // code. Individual mode passes it as the test code with an empty subtest code.
                    var result = isGroupMode
                        ? ProcessDeviceResult("", scaledValue, this.BarCode, deviceCode)
                        : ProcessDeviceResult(deviceCode, scaledValue, this.BarCode, "");
                    
                    // Only results that ProcessDeviceResult marks as savable are returned for the
                    // LIS.
                    if (result.CanSave)
                    {
                        var entry = new LisResult
                        {
                            SampleNumber = BarCode,
                            TestCode = result.LisTestCode,
                            SubTestCode = result.LisSubTestCode,
                            Result = result.ResultValue
                        };
                        results.Add(entry);
                        LogTestResult(result.DeviceTestCode ?? "", result.TestName, result.ResultValue, "", deviceCode);
                        LogVerbose(VerboseCategory.ResultProcessing, $"Result saved: {deviceCode}={entry.Result}");
                    }
                }
                catch (Exception ex) 
                {
                    // Typical causes include non-numeric digits and a message too short for the
                    // field. For example, RDW-SD needs at least 100 characters after STX removal.
                    LogVerbose(VerboseCategory.ErrorRecovery, $"Error processing subtest {st.Name}: {ex.Message}");
                    LogMonitorWarning($"Ignoring result for {st.Name}: parse error");
                }
            }
            LogVerbose(VerboseCategory.ResultProcessing, $"Diagon D-Cell 60 - Completed parsing: {results.Count} results collected");
            return results;
        }

        protected virtual List<DiagonSubTest> GetSubTestsList()
        {
            // SetCount makes Count 19 with null entries, and the span writes fill every slot. The
            // number of writes must match 19: one more would throw, and one fewer would leave a
            // null entry that throws when the loop reads its Name.
            var list = new List<DiagonSubTest>(19);
            System.Runtime.InteropServices.CollectionsMarshal.SetCount(list, 19);
            var span = System.Runtime.InteropServices.CollectionsMarshal.AsSpan(list);

            int count = 0;
            // The fields are contiguous, with each Start equal to the previous Start plus its
            // Size, covering characters 34 to 99.
            span[count++] = new DiagonSubTest { Name = "WBC", Start = 34, Size = 4, MultiplyWith = 0.1 };
            span[count++] = new DiagonSubTest { Name = "Lymph", Start = 38, Size = 4, MultiplyWith = 0.1 };
            span[count++] = new DiagonSubTest { Name = "Mid", Start = 42, Size = 4, MultiplyWith = 0.1 };
            span[count++] = new DiagonSubTest { Name = "Gran", Start = 46, Size = 4, MultiplyWith = 0.1 };
            span[count++] = new DiagonSubTest { Name = "Lymph%", Start = 50, Size = 3, MultiplyWith = 0.1 };
            span[count++] = new DiagonSubTest { Name = "Mid%", Start = 53, Size = 3, MultiplyWith = 0.1 };
            span[count++] = new DiagonSubTest { Name = "Gran%", Start = 56, Size = 3, MultiplyWith = 0.1 };
            // RBC has two implied decimals: "452" times 0.01 gives 4.52.
            span[count++] = new DiagonSubTest { Name = "RBC", Start = 59, Size = 3, MultiplyWith = 0.01 };
            span[count++] = new DiagonSubTest { Name = "HGB", Start = 62, Size = 3, MultiplyWith = 0.1 };
            span[count++] = new DiagonSubTest { Name = "MCHC", Start = 65, Size = 4, MultiplyWith = 0.1 };
            span[count++] = new DiagonSubTest { Name = "MCV", Start = 69, Size = 4, MultiplyWith = 0.1 };
            span[count++] = new DiagonSubTest { Name = "MCH", Start = 73, Size = 4, MultiplyWith = 0.1 };
            span[count++] = new DiagonSubTest { Name = "RDW-CV", Start = 77, Size = 3, MultiplyWith = 0.1 };
            span[count++] = new DiagonSubTest { Name = "HCT", Start = 80, Size = 3, MultiplyWith = 0.1 };
            // PLT is used as sent, since its factor is 1.
            span[count++] = new DiagonSubTest { Name = "PLT", Start = 83, Size = 4, MultiplyWith = 1 };
            span[count++] = new DiagonSubTest { Name = "MPV", Start = 87, Size = 3, MultiplyWith = 0.1 };
            span[count++] = new DiagonSubTest { Name = "PDW", Start = 90, Size = 3, MultiplyWith = 0.1 };
            // PCT has three implied decimals: "215" times 0.001 gives 0.215.
            span[count++] = new DiagonSubTest { Name = "PCT", Start = 93, Size = 3, MultiplyWith = 0.001 };
            span[count++] = new DiagonSubTest { Name = "RDW-SD", Start = 96, Size = 4, MultiplyWith = 0.1 };
            return list;
        }
    }

    /// <summary>
    /// One fixed-position field: Start is a zero-based index into the STX-stripped message, Size is
    /// its character count, and MultiplyWith scales the parsed number.
    /// </summary>
    public class DiagonSubTest
    {
        public string Name { get; set; }
        public int Start { get; set; }
        public int Size { get; set; }
        public double MultiplyWith { get; set; }
    }
}
