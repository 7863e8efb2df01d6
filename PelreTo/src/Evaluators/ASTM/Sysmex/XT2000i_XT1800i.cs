/*
 * Handles XT-2000i/XT-1800i messages. Each R record is resolved to a configured test and saved
 * either as that test or as one of its subtests, and Q and O records yield sample numbers without
 * bounds checks. For outgoing orders it builds H, P, O and termination records, listing each
 * test's configured subtest codes after its code. PrepareOrderMessage frames the result itself:
 * records are cut into frames of at most 200 data bytes, numbered by a message-wide counter modulo
 * 8, and ended with ETB or ETX plus a checksum.
 */
using PelreTo.DatabaseLayer.Models;
using PelreTo.Enums.Logging;
using PelreTo.Helpers;
using PelreTo.Models;
using PelreTo.LisLayer.Models;
using PelreTo.LisLayer.Models.LIS;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace PelreTo.Evaluators.ASTM.Sysmex
{
    public class XT2000i_XT1800i : ASTM, IGroupResultSupport
    {
        /// <summary>
        /// Splits the assembled message back into records before framing.
        /// </summary>
        internal static readonly string[] separator = new string[] { "\r" };

        public XT2000i_XT1800i(Analyzer analyzer) : base(analyzer)
        {
            LogVerbose(VerboseCategory.SessionLifecycle,
                "XT-2000i/XT-1800i evaluator initialized (ASTM protocol with group result support and subtest transmission)");
        }

        protected override Result GetResult(string record)
        {
            LogVerbose(VerboseCategory.ResultProcessing,
                "XT-2000i - Extracting result from ASTM result record");

            // Takes the device code from component 4 of field 2 and the value from field 3,
            // untrimmed. "R|1|^^^^X1|12.5" gives code X1 and value "12.5". Fewer fields or
            // components make the indexing throw.
            string[] recordElements = record.Split('|');
            string[] deviceCodeParts = recordElements[2].Split('^');
            string deviceCode = deviceCodeParts[4]; // Position 4 in ASTM protocol
            string resultValue = recordElements[3]; // Position 3 is result value

            LogVerboseParsing("R", "Field2_Component4_DeviceCode", deviceCode);
            LogVerboseParsing("R", "Field3_ResultValue", resultValue);

            // XT-2000i / XT-1800i: Device with configurable test/subtest architecture
            // Tests can be individual OR group (containing subtests) per device configuration
            LogVerbose(VerboseCategory.TestMapping,
                $"Resolving test configuration for device code '{deviceCode}' (group-capable device)");

            // Resolution uses the session's current BarCode. A null result means the code is not
            // configured: it is logged as ignored and returned unsaved, with no code or value set.
            var tdata = ResolveTestForGroupCapableDevice(deviceCode, this.BarCode);

            if (tdata == null)
            {
                LogVerbose(VerboseCategory.TestMapping,
                    $"Test resolution failed: Device code '{deviceCode}' not configured");
                LogTestIgnored(deviceCode, "", "not configured", "", resultValue);
                return new Result { CanSave = false };
            }

            LogVerbose(VerboseCategory.TestMapping,
                $"Test resolved: DeviceCode={deviceCode} → Test={tdata.Name} (ID={tdata.ID})");

            // Determine processing mode: Group (has subtests per configuration) or Individual
            bool isGroupMode = SubTest.GetSubTestsByTestID(tdata.ID).Any(st => st.SubTestCode == deviceCode);

            string processingMode = isGroupMode ? "Group mode (subtest processing)" : "Individual mode (direct test)";
            LogVerbose(VerboseCategory.ResultProcessing,
                $"Processing mode: {processingMode} (HasSubTests={isGroupMode})");

            Result tempResult = isGroupMode
                ? ProcessDeviceResult("", resultValue, this.BarCode, deviceCode)
                : ProcessDeviceResult(deviceCode, resultValue, this.BarCode, "");

            LogVerbose(VerboseCategory.ResultProcessing,
                $"Result processed: TestCode={tempResult.LisTestCode}, SubTestCode={tempResult.LisSubTestCode}, CanSave={tempResult.CanSave}");

            return tempResult;
        }

        protected override string GetQuerySampleNumber(string message)
        {
            LogVerbose(VerboseCategory.OrderRequest,
                "XT-2000i - Extracting sample number from query record");

            // Reads component 2 of field 2, trimmed. A query with fewer than three fields or
            // components throws.
            string sampleNo = message.Split('|')[2].Split('^')[2].Trim();
            LogVerboseParsing("Q", "Field2_Component2_SampleNumber", sampleNo);
            return sampleNo;
        }

        protected override string GetOrderSampleNumber(string message)
        {
            LogVerbose(VerboseCategory.OrderRequest,
                "XT-2000i - Extracting sample number from order record");

            // Uses the same shape as the query parser, one field later, and throws when that part
            // is absent.
            string sampleNo = message.Split('|')[3].Split('^')[2].Trim(); // field 3 component 2
            LogVerboseParsing("O", "Field3_Component2_SampleNumber", sampleNo);
            return sampleNo;
        }

        protected override string GetHeaderRecord()
        {
            LogVerbose(VerboseCategory.DataSending,
                "XT-2000i - Building header record (H record with E1394-97 protocol)");

            // A constant header with the delimiter definition and version "E1394-97"; no timestamp
            // is added.
            return "H|\\^&|||||||||||E1394-97" + this.cr;
        }

        protected override string GetPatientRecord(Patient patient)
        {
            LogVerbose(VerboseCategory.DataSending,
                $"XT-2000i - Building patient record for: {patient.Name} (ID: {patient.ID})");

            string record = "P";
            // Name must not be null, since Trim is called on it directly.
            string formattedName = NameFormat(patient.Name.Trim());

            LogVerbose(VerboseCategory.DataSending,
                "Patient name formatted: '" + formattedName + "' (^Part1^Part2 format, 20 chars max per part)");

            // Field 4 holds the patient ID, 5 the name, 7 the birth date and 8 the sex's ToString
            // text, followed by empty fields 9 through 35.
            string message = record + "|1" + new string('|', 3) + patient.ID + "|" + formattedName + new string('|', 2) + patient.DateOfBirth + "|" + patient.Sex.ToString() + new string('|', 27) + this.cr;

            LogVerbose(VerboseCategory.DataSending,
                $"Patient record constructed: ID={patient.ID}, Name='{formattedName}', DOB={patient.DateOfBirth}, Sex={patient.Sex}");

            return message;
        }

        protected override string FormatTestsForPayload(OrderTestResolutionResult resolution, LisOrder order)
        {
            string allTests = "";
            foreach (var tdata in resolution.TestsToSend)
            {
                // XT-2000i / XT-1800i: Send both test code AND subtests
                allTests = allTests + tdata.Code + @"\";
                // Each test's code is sent bare, followed by one "^^^^code" entry per configured
                // subtest, all joined by '\'. Test T1 with subtests S1 and S2 plus test T2 without
                // subtests gives "T1\^^^^S1\^^^^S2\T2".
                foreach (var subtest in SubTest.GetSubTestsByTestID(tdata.ID))
                {
                    allTests = allTests + "^^^^" + subtest.SubTestCode + @"\";
                }
            }

            if (allTests != "")
                allTests = allTests[..^1];

            return allTests;
        }

        protected override string BuildOrderRecord(OrderTestResolutionResult resolution, LisOrder order, string formattedTestPayload)
        {
            // Field 2 wraps the sample number as "^^number^C", field 4 holds the tests and field 5
            // stays empty, so resolution's priority is not sent. Field 6 holds the transaction
            // date, 11 "N" and 25 "Q".
            return "O" + "|1" + "|^^" + order.SampleNumber + "^C" + "||" + formattedTestPayload + "|" + "" + "|" + order.TransactionDate + new string('|', 5) + "N" + new string('|', 14) + "Q" + this.cr;
        }

        protected override Queue<string> PrepareOrderMessage(LisOrder lisOrder)
        {
            LogVerbose(VerboseCategory.DataSending,
                "XT-2000i - Building complete order message for sample: " + lisOrder.SampleNumber);

            // Use message-level splitting with per-frame record-level splitting
            Queue<string> completeMessage = new Queue<string>();
            // The limit counts a record's data bytes including its trailing CR. The frame digit,
            // terminator, STX, checksum and CR LF are excluded.
            const int maxFrameSize = 200;
            // The value 4 is only a starting point; a record that splits replaces it with its
            // frame count.
            int endTransmissionDecVal = 4;
            // The counter runs across the whole message, starting at 1 for the header frame. Its
            // value modulo 8 gives the frame digit, so the eighth frame carries '0'.
            int frameNumberDecVal = 1;

            // Build complete ASTM message with records separated by <CR>
            string fullMessage = GetHeaderRecord();
            fullMessage += GetPatientRecord(lisOrder.Patient);
            List<TestData>? testDataList;
            fullMessage += GetOrderRecord(lisOrder, out testDataList);
            fullMessage += GetTerminationRecord();

            LogDeviceMessage(fullMessage, LogDirection.Out, Participant.Device);
            LogTestsToSend(testDataList);

            // Split message into individual ASTM records
            string[] recordsArray = fullMessage.Split(separator, System.StringSplitOptions.RemoveEmptyEntries);
            LogVerbose(VerboseCategory.DataSending,
                $"Message contains {recordsArray.Length} record(s), processing with frame splitting (max 200 bytes/frame)");

            foreach (string record in recordsArray)
            {
                // Calculate if record exceeds max frame size
                int recordBytePayloadSize = maxFrameSize;
                byte[] recordBytes = Encoding.ASCII.GetBytes(record + '\r');

                if (recordBytes.Length > recordBytePayloadSize)
                {
                    // Record exceeds max frame size - split into multiple frames using ETB/ETX
                    endTransmissionDecVal = (int)Math.Ceiling((double)recordBytes.Length / recordBytePayloadSize);
                    LogVerbose(VerboseCategory.DataSending,
                        $"Record size {recordBytes.Length} bytes exceeds max {recordBytePayloadSize} - splitting into {endTransmissionDecVal} frame(s)");

                    int currentInputByteCount;
                    int totalInputByteCount = 0;
                    for (int inputByteCounter = 1; inputByteCounter <= endTransmissionDecVal; inputByteCounter++)
                    {
                        if ((recordBytes.Length - totalInputByteCount) >= recordBytePayloadSize)
                        {
                            // The two extra bytes hold the frame digit at index 0 and the
                            // terminator at the end, with the data slice in between.
                            currentInputByteCount = recordBytePayloadSize + 2;
                        }
                        else
                        {
                            currentInputByteCount = (recordBytes.Length - totalInputByteCount) + 2;
                        }

                        byte[] frameBytes = new byte[currentInputByteCount];
                        Array.Copy(recordBytes, totalInputByteCount, frameBytes, 1, currentInputByteCount - 2);
                        // The frame digit continues the message-wide frame count, modulo 8.
                        frameBytes[0] = Encoding.ASCII.GetBytes((frameNumberDecVal % 8).ToString())[0];

                        if (inputByteCounter == endTransmissionDecVal)
                        {
                            // Only a record's final frame ends with ETX; earlier frames end with
                            // ETB to show the record continues.
                            frameBytes[currentInputByteCount - 1] = (byte)this.etxDec;
                        }
                        else
                        {
                            frameBytes[currentInputByteCount - 1] = (byte)this.etbDec;
                        }

                        string terminatorType = inputByteCounter == endTransmissionDecVal ? "ETX" : "ETB";
                        LogVerbose(VerboseCategory.DataSending,
                            $"Frame {inputByteCounter}/{endTransmissionDecVal} prepared: {currentInputByteCount} bytes, terminator={terminatorType}");

                        string singlePart = Encoding.ASCII.GetString(frameBytes, 0, currentInputByteCount);
                        // The checksum covers the frame digit, data and terminator, not STX. Each
                        // wrapped frame becomes one queue entry.
                        singlePart = this.stx + singlePart + this.CalculateCheckSum(frameBytes) + this.cr + this.lf;

                        completeMessage.Enqueue(singlePart);
                        totalInputByteCount = totalInputByteCount + (currentInputByteCount - 2);
                        // Continuing the 450-byte example from frame 3: its frames are numbered 3,
                        // 4 and 5. The increment after the record then starts the next record at
                        // 6.
                        if (inputByteCounter < endTransmissionDecVal)
                        {
                            frameNumberDecVal = frameNumberDecVal + 1;
                        }
                    }
                }
                else
                {
                    // Record fits in single frame
                    int frameSize = recordBytes.Length + 2;
                    LogVerbose(VerboseCategory.DataSending,
                        $"Record size {recordBytes.Length} bytes fits in single frame (max {recordBytePayloadSize})");

                    byte[] recordBytesWithIndicators = new byte[frameSize];
                    Array.Copy(recordBytes, 0, recordBytesWithIndicators, 1, recordBytes.Length);
                    // Uses the same layout as a split frame: digit first, then the record with its
                    // CR, then the terminator.
                    recordBytesWithIndicators[0] = Encoding.ASCII.GetBytes((frameNumberDecVal % 8).ToString())[0];

                    // A record that fits in one frame is complete, so its frame ends with ETX.
                    recordBytesWithIndicators[frameSize - 1] = (byte)this.etxDec;

                    LogVerbose(VerboseCategory.DataSending,
                        $"Frame {frameNumberDecVal} prepared: {frameSize} bytes, terminator=ETX");

                    string singlePart = Encoding.ASCII.GetString(recordBytesWithIndicators, 0, frameSize);
                    singlePart = this.stx + singlePart + this.CalculateCheckSum(recordBytesWithIndicators) + this.cr + this.lf;

                    completeMessage.Enqueue(singlePart);
                }
                // This counter advances once per frame; the split loop advances it for all but
                // the last frame of a record.
                frameNumberDecVal = frameNumberDecVal + 1;
            }

            LogVerbose(VerboseCategory.DataSending,
                $"Order message preparation complete: {completeMessage.Count} frame(s) ready to send");

            return completeMessage;
        }

        private static string NameFormat(string name)
        {
            // Only the first two space-separated tokens are kept, each cut to 20 characters and
            // joined by '^'. "Ana Maria Lopez" gives "Ana^Maria" and "Ana" gives "Ana^". Empty
            // tokens are not removed, so "Ana  Lopez" also gives "Ana^".
            string[] parts = name.Split(' ');
            string[] nameElements = new string[2];

            for (int i = 0; i < 2; i++)
            {
                if (i < parts.Length)
                {
                    nameElements[i] = parts[i].Length > 20 ? parts[i][..20] : parts[i];
                }
                else
                {
                    nameElements[i] = string.Empty;
                }
            }

            return string.Join("^", nameElements);
        }
    }
}
