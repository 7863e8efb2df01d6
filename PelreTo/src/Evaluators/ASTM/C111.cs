/*
 * Translates between the LIS and one ASTM instrument: it reads sample numbers and test results
 * from incoming query, order and result records, and builds outgoing order messages. Each parser
 * splits a record on '|' into fields and on '^' into components, and throws an index exception
 * when the record has fewer fields or components than it reads. PrepareOrderMessage joins header,
 * patient, order, comment and termination records into one string. It then cuts the ASCII bytes
 * into numbered frames of at most 200 data bytes, each wrapped with STX, a checksum and CR LF.
 */
using PelreTo.DatabaseLayer.Models;
using PelreTo.Enums.Logging;
using PelreTo.LisLayer.Models;
using PelreTo.LisLayer.Models.LIS;
using PelreTo.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
namespace PelreTo.Evaluators.ASTM
{
    public class C111 : ASTM
    {
        public C111(Analyzer analyzer) : base(analyzer)
        {
            DeviceName = "c111";
            LogVerbose(VerboseCategory.SessionLifecycle, 
                "C111 evaluator initialized (ASTM protocol)");
        }

        /// <summary>
        /// No specimen or sample type is read from the query; both overrides return an empty
        /// string.
        /// </summary>
        protected override string GetOrderInstrumentSpecimen(string message) => "";
        protected override string GetOrderSampleType(string message) => "";

        protected override string GetQuerySampleNumber(string message)
        {
            LogVerbose(VerboseCategory.OrderRequest, 
                "C111 - Parsing query sample number from ASTM query record");
            
            var segs = message.Split('|');
            // Example: field 2 of "Q|1|^S123^" is "^S123^", so component 1 gives "S123", with
            // surrounding spaces trimmed.
            var comps = segs[2].Split('^');
            var sampleNumber = comps[1].Trim();
            
            LogVerboseParsing("Q", "Field2_Component1_SampleNumber", sampleNumber);
            // Besides the parsing log, the sample number is written to the device message log as
            // incoming traffic.
            LogDeviceMessage(sampleNumber, LogDirection.In);
            
            return sampleNumber;
        }

        protected override string GetOrderSampleNumber(string message)
        {
            LogVerbose(VerboseCategory.ResultProcessing, 
                "C111 - Parsing order sample number from ASTM order record");
            
            var segs = message.Split('|');
            string orderSampleNo;
            var comps = segs[3].Split('^');
            // With exactly three components the first is the sample number, e.g. "S123^1^2" gives
            // "S123"; any other count uses the whole field, carets and all.
            if (comps.Length == 3)
            {
                orderSampleNo = comps[0].Trim();
                LogVerboseParsing("O", "Field3_Component0_SampleNumber", orderSampleNo);
            }
            else
            {
                orderSampleNo = segs[3].Trim();
                LogVerboseParsing("O", "Field3_SampleNumber", orderSampleNo);
            }
            return orderSampleNo;
        }

        protected override Result GetResult(string record)
        {
            LogVerbose(VerboseCategory.ResultProcessing, 
                "C111 - Extracting result from ASTM result record");
            
            var segs = record.Split('|');
            // Component 3 of field 2 is the device test code, e.g. "^^^GLU/" gives "GLU/" and then
            // "GLU".
            var reportSegs = segs[2].Split('^');
            string testCode;
            // Remove trailing '/' from test code
            if (!reportSegs[3].EndsWith("/"))
            {
                testCode = reportSegs[3];
            }
            else
            {
                // Only one trailing '/' is dropped and the code is not trimmed, so "GLU//" becomes
                // "GLU/".
                testCode = reportSegs[3].Substring(0, reportSegs[3].Length - 1);
            }
            string result;
            // The result value is field 3 exactly as received, with no trimming or conversion.
            result = segs[3];
            
            LogVerboseParsing("R", "Field2_Component3_TestCode", reportSegs[3]);
            LogVerboseParsing("R", "Field3_ResultValue", result);
            
            if (reportSegs[3].EndsWith("/"))
            {
                LogVerbose(VerboseCategory.DataParsing, 
                    $"Removed trailing '/' from test code: {reportSegs[3]} -> {testCode}");
            }
            
            LogVerbose(VerboseCategory.TestMapping, 
                $"Processing test: DeviceCode={testCode}, Value={result}");

            // ProcessDeviceResult, called with the inherited BarCode, maps the device code and
            // value to the returned Result.
            return ProcessDeviceResult(testCode, result, BarCode);
        }
        protected override string FormatTestsForPayload(OrderTestResolutionResult resolution, LisOrder order)
        {
            string payload = "";
            foreach (TestData test in resolution.TestsToSend)
            {
                // Each test becomes three empty components and then its code, and '\' (the repeat
                // delimiter declared in the header) separates tests: GLU and UREA give
                // "^^^GLU\^^^UREA".
                payload += $"{new string('^', 3)}{test.Code}" + "\\";
            }
            if (payload != "")
            {
                // Drops the trailing '\' left by the loop; with no tests the payload stays empty.
                payload = payload.Substring(0, payload.Length - 1);
            }
            return payload;
        }
        protected override string BuildOrderRecord(OrderTestResolutionResult resolution, LisOrder order, string formattedTestPayload)
        {
            // Positions are fixed by the count of '|': counting "O" as field 0, the sample number
            // is field 2, field 3 is empty, tests are field 4, priority field 5, "N" field 11 and
            // "O\Q" field 25. Adding or removing one '|' shifts every later field.
            return "O" 
                + "|" + "1"
                + "|" + order.SampleNumber
                + "|" + "" + "|" + formattedTestPayload
                + "|" + resolution.Priority
                + "||" + "" + "|" + "" + "|" + "" + "|" + ""
                + "|" + "N" + "||||||||||||||" + "O" + "\\" + "Q" + cr;
        }

        protected override string GetPatientRecord(Patient patient)
        {
            // No patient data is written in this record; the name goes out in the comment record
            // instead.
            return "P" + "|1" + $"{cr}";
        }
        
        protected string GetPatientCommentRecord(Patient patient)
        {
            string recordType = "C";
            // The trimmed name fills component 0, followed by four empty components, e.g.
            // "C|1|L|NAME^^^^|G"; a null Name throws.
            return $"{recordType}" + "|1|L"+ "|" + patient.Name.Trim() + new string('^', 4) + "|G" + $"{cr}";
        }
        
        protected override string GetHeaderRecord()
        {
            LogVerbose(VerboseCategory.DataSending, "C111 - Constructing header record (H)");
            
            string header;
            string recordType = "H";
            string runDate = DateTime.Now.ToString("yyyyMMddHHmmss");
            // "\^&" after H declares the repeat, component and escape delimiters that later
            // records use; the run date is local time to the second, in yyyyMMddHHmmss form.
            header = $"{recordType}" + "|\\^&" + "|||" + "host^1" + "|||||" + $"{DeviceName}" + "|TSDWN^REPLY|P|1|" + $"{runDate}" + $"{cr}";
            
            LogVerbose(VerboseCategory.DataSending, 
                $"Header record constructed with device name: {DeviceName}");
            return header;
        }

        protected override Queue<string> PrepareOrderMessage(LisOrder lisOrder)
        {
            LogVerbose(VerboseCategory.DataSending, 
                $"C111 - Preparing order message for sample: {lisOrder.SampleNumber}");
            
            Queue<string> messageQueue = new Queue<string>();
            // Records are joined in the order header, patient, order, comment, termination;
            // GetOrderRecord also hands back the tests it placed, which are logged below.
            var record = GetHeaderRecord();
            record += GetPatientRecord(lisOrder.Patient);
            record += GetOrderRecord(lisOrder, out var tests);
            record += GetPatientCommentRecord(lisOrder.Patient);
            record += GetTerminationRecord();
            LogDeviceMessage(record, LogDirection.Out);
            
            // Enhanced logging of tests sent to device
            LogTestsToSend(tests);
            // Encoding.ASCII turns any non-ASCII character, such as an accented letter in a name,
            // into '?' before framing.
            var message = Encoding.ASCII.GetBytes(record);
            const int maxFrameSize = 200;
            int frameCount;
            if (message.Length <= maxFrameSize)
            {
                frameCount = 1;
            }
            else
            {
                // Example: 450 bytes gives Ceiling(2.25) = 3 frames carrying 200, 200 and 50
                // bytes; exactly 400 gives 2.
                frameCount = (int)Math.Ceiling((double)message.Length / maxFrameSize);
            }
            
            LogVerbose(VerboseCategory.DataSending, 
                $"Message size: {message.Length} bytes, frames: {frameCount} (max frame size: {maxFrameSize})");
            
            int frameSize;
            int messageIndex = 0;
            for (int i = 1; i <= frameCount; i++)
            {
                if (message.Length - messageIndex >= maxFrameSize)
                    frameSize = maxFrameSize + 2;
                else
                    frameSize = message.Length - messageIndex + 2;

                var subMsg = new byte[frameSize];
                // Data goes in from index 1. This leaves index 0 for the frame number and the last
                // index for ETX or ETB, hence the +2 in frameSize.
                Array.Copy(message, messageIndex, subMsg, 1, frameSize - 2);

                // The one-digit frame number is i modulo 8 (1 to 7, then 0).
                subMsg[0] = Encoding.ASCII.GetBytes((i % 8).ToString())[0];
                if (i == frameCount)
                {
                    // Only the final frame ends with ETX; earlier ones end with ETB, marking that
                    // more frames follow.
                    subMsg[frameSize - 1] = (byte)etxDec;
                    LogVerbose(VerboseCategory.DataSending, 
                        $"Frame {i}/{frameCount} prepared (size={frameSize} bytes, terminator=ETX)");
                }
                else
                {
                    subMsg[frameSize - 1] = (byte)etbDec;
                    LogVerbose(VerboseCategory.DataSending, 
                        $"Frame {i}/{frameCount} prepared (size={frameSize} bytes, terminator=ETB)");
                }

                string messageFrame = Encoding.ASCII.GetString(subMsg, 0, frameSize);
                // The checksum is computed over the whole array, frame number and terminator
                // included; STX, checksum, CR and LF then wrap the frame text.
                messageFrame = stx + messageFrame + CalculateCheckSum(subMsg) + cr + lf;

                messageQueue.Enqueue(messageFrame);
                messageIndex += frameSize - 2;
            }
            LogVerbose(VerboseCategory.DataSending, 
                $"Order message preparation complete: {messageQueue.Count} frame(s) queued");
            return messageQueue;
        }
    }
}
