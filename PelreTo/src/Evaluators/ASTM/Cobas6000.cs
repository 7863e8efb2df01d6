/*
 * Parses ASTM query records for sample number, specimen and sample type, and result records for
 * test code and value, then builds and frames order messages. The specimen is components 3 to 8 of
 * the query's field 2. The sample type comes from component 7 of that same field, which is
 * component 4 of the specimen string, and is mapped to a one-digit code. BuildOrderRecord writes
 * InstrumentSpecimen and DeviceSampleType into the order record unchanged, along with the order's
 * transaction date. The patient name goes out in a comment record cut to 30 characters.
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
    public class Cobas6000 : ASTM
    {
        public Cobas6000(Analyzer analyzer) : base(analyzer)
        {
            DeviceName = "";
            LogVerbose(VerboseCategory.SessionLifecycle, 
                "Roche Cobas6000 evaluator initialized (ASTM protocol)");
        }

        protected override string GetOrderInstrumentSpecimen(string message)
        {
            LogVerbose(VerboseCategory.OrderRequest, 
                "Cobas6000 - Extracting instrument specimen from query record");
            
            var segs = message.Split('|');
            var comps = segs[2].Split('^');
            // Needs at least nine components; component 3 is trimmed and the rest are kept as
            // received. Example: "^^S123^A^B^C^D^S1^E" gives "A^B^C^D^S1^E".
            var specimen = comps[3].Trim() + "^" +
                          comps[4] + "^" + comps[5] + "^" + comps[6] + "^" + comps[7] + "^" + comps[8];
            
            LogVerboseParsing("Q", "Field2_Components3-8_Specimen", specimen);
            return specimen;
        }

        protected override string GetOrderSampleType(string message)
        {
            LogVerbose(VerboseCategory.OrderRequest, 
                "Cobas6000 - Extracting sample type from query record");
            
            var segs = message.Split('|');
            // Component 7 is compared as received, without trimming, so "S1 " falls through to
            // "5".
            var sampleType = segs[2].Split('^')[7];
            
            LogVerboseParsing("Q", "Field2_Component7_SampleType", sampleType);
            
            string deviceSampleType;
            // Codes S1 to S4 map to "1" to "4"; anything else, including lower case, maps to "5".
            switch (sampleType)
            {
                case "S1":
                    deviceSampleType = "1"; // Serum
                    break;
                case "S2":
                    deviceSampleType = "2"; // Urine
                    break;
                case "S3":
                    deviceSampleType = "3"; // CSF
                    break;
                case "S4":
                    deviceSampleType = "4"; // Suprnt
                    break;
                default:
                    deviceSampleType = "5"; // Other
                    break;
            }
            
            LogVerbose(VerboseCategory.TestMapping, 
                $"Sample type mapped: {sampleType} → {deviceSampleType}");
            return deviceSampleType;
        }

        protected override string GetQuerySampleNumber(string message)
        {
            LogVerbose(VerboseCategory.OrderRequest, 
                "Cobas6000 - Extracting sample number from query record");
            
            var segs = message.Split('|');
            var comps = segs[2].Split('^');
            // Same position as C311: "Q|1|^^S123" gives "S123".
            var sampleNumber = comps[2].Trim();
            
            LogVerboseParsing("Q", "Field2_Component2_SampleNumber", sampleNumber);
            return sampleNumber;
        }

        protected override Result GetResult(string record)
        {
            LogVerbose(VerboseCategory.ResultProcessing, 
                "Cobas6000 - Extracting result from ASTM result record");
            
            var segs = record.Split('|');
            var reportSegs = segs[2].Split('^');
            // Everything from the first '/' on is dropped, e.g. "GLU/1" gives "GLU", and a code
            // with no '/' is kept whole; the code is not trimmed.
            var code = reportSegs[3].Split("/")[0];
            var value = segs[3];
            
            LogVerboseParsing("R", "Field2_Component3_TestCode", code);
            LogVerboseParsing("R", "Field3_ResultValue", value);
            
            LogVerbose(VerboseCategory.DataParsing, 
                $"Test code extracted from '{reportSegs[3]}' (taking part before '/')");

            // ProcessDeviceResult maps the code and value for the current BarCode; its LisTestCode
            // and CanSave are logged before the result is returned.
            var result = ProcessDeviceResult(code, value, BarCode);
            
            LogVerbose(VerboseCategory.ResultProcessing, 
                $"Result processed: TestCode={result.LisTestCode}, CanSave={result.CanSave}");
            
            return result;
        }

        protected string GetPatientCommentRecord(Patient patient)
        {
            LogVerbose(VerboseCategory.DataSending, 
                "Cobas6000 - Building patient comment record (C record)");
            
            string recordType = "C";
            // Names longer than 30 characters are cut to their first 30 and then trimmed, so the
            // written name can be shorter than 30; a null Name throws here.
            string patientName = patient.Name.Length <= 30 ? patient.Name : patient.Name.Substring(0, 30);
            
            if (patient.Name.Length > 30)
            {
                LogVerbose(VerboseCategory.ValidationCheck, 
                    $"Patient name truncated: '{patient.Name}' → '{patientName}' (max 30 chars)");
            }
            
            // Layout: "C|1|L|NAME^^^^|G", the name followed by four empty components.
            return $"{recordType}" + "|1|L"+ "|" + patientName.Trim() + new string('^', 4) + "|G" + $"{cr}";
        }

        protected override Queue<string> PrepareOrderMessage(LisOrder lisOrder)
        {
            LogVerbose(VerboseCategory.DataSending, 
                $"Cobas6000 - Building complete order message for sample: {lisOrder.SampleNumber}");
            
            Queue<string> messageQueue = new Queue<string>();
            var record = GetHeaderRecord();
            record += GetPatientRecord(lisOrder.Patient);
            // Records follow the order header, patient, order, comment, termination;
            // GetHeaderRecord and GetTerminationRecord are inherited.
            record += GetOrderRecord(lisOrder, out var tests);
            record += GetPatientCommentRecord(lisOrder.Patient);
            record += GetTerminationRecord();
            LogDeviceMessage(record, LogDirection.Out);
            
            // Enhanced logging of tests sent to device
            LogTestsToSend(tests);
            // Framing follows C111 and C311; the one-digit frame number wraps modulo 8
            // (1 to 7, then 0).
            var message = Encoding.ASCII.GetBytes(record);
            const int maxFrameSize = 200;
            int frameCount;
            if (message.Length <= maxFrameSize)
            {
                frameCount = 1;
            }
            else
            {
                // Example: 650 bytes gives Ceiling(3.25) = 4 frames of 200, 200, 200 and 50 data
                // bytes; 200 bytes or fewer gives one.
                frameCount = (int)Math.Ceiling((double)message.Length / maxFrameSize);
            }
            
            LogVerbose(VerboseCategory.DataSending, 
                $"Message size: {message.Length} bytes, splitting into {frameCount} frame(s) (max {maxFrameSize} bytes/frame)");
            
            int frameSize;
            int messageIndex = 0;
            for (int i = 1; i <= frameCount; i++)
            {
                // A frame array is its data plus two bytes: one for the frame number at index 0
                // and one for the terminator at the end.
                if (message.Length - messageIndex >= maxFrameSize)
                    frameSize = maxFrameSize + 2;
                else
                    frameSize = message.Length - messageIndex + 2;

                var subMsg = new byte[frameSize];
                Array.Copy(message, messageIndex, subMsg, 1, frameSize - 2);

                subMsg[0] = Encoding.ASCII.GetBytes((i % 8).ToString())[0];
                if (i == frameCount)
                {
                    subMsg[frameSize - 1] = (byte)etxDec;
                }
                else
                {
                    subMsg[frameSize - 1] = (byte)etbDec;
                }
                string messageFrame = Encoding.ASCII.GetString(subMsg, 0, frameSize);
                // The checksum covers the frame number, data and terminator; STX goes before and
                // CR LF after.
                messageFrame = stx + messageFrame + CalculateCheckSum(subMsg) + cr + lf;
                messageQueue.Enqueue(messageFrame);
                
                // Only the last frame ends in ETX; all earlier ones end in ETB.
                string terminator = i == frameCount ? "ETX" : "ETB";
                LogVerbose(VerboseCategory.DataSending, 
                    $"Frame {i}/{frameCount} prepared: {frameSize} bytes, terminator={terminator}");

                // Moves past the data bytes just copied, so the frames cover the message without
                // gaps or overlap.
                messageIndex += frameSize - 2;
            }
            return messageQueue;
        }

        protected override string GetPatientRecord(Patient patient)
        {
            LogVerbose(VerboseCategory.DataSending, 
                "Cobas6000 - Building patient record (P record)");
            
            string recordType = "P";
            // Patient ID is field 3, date of birth 7, sex 8 and age^unit field 14, each in its
            // default string form.
            return $"{recordType}" + "|" + "1" + "|" + "" + "|" + patient.ID + "|" + "" + "|" + "" + "|" + "" + "|" + patient.DateOfBirth + "|" + $"{patient.Sex}"
                                   + "|" + "" + "|" + "" + "|" + "" + "|" + "" + "|" + "" + "|" + $"{patient.Age}"
                                   + "^" + $"{patient.AgeUnit}" + $"{cr}";
        }

        protected override string FormatTestsForPayload(OrderTestResolutionResult resolution, LisOrder order)
        {
            string payload = "";
            foreach (TestData test in resolution.TestsToSend)
            {
                // Each test becomes "^^^CODE^" and tests are separated by '\', e.g. GLU and UREA
                // give "^^^GLU^\^^^UREA^"; no tests yield an empty payload.
                payload += $"{new string('^', 3)}{test.Code}" + "^" + "\\";
            }
            if (payload != "")
            {
                payload = payload.Substring(0, payload.Length - 1);
            }
            return payload;
        }
        
        protected override string BuildOrderRecord(OrderTestResolutionResult resolution, LisOrder order, string formattedTestPayload)
        {
            // Counting "O" as field 0: specimen is field 3, tests 4, priority 5, the order's
            // TransactionDate 7, "A" 11, DeviceSampleType 15 and "O" 25.
            return "O" 
                + "|" + "1"
                + "|" + order.SampleNumber
                + "|" + InstrumentSpecimen + "|" + formattedTestPayload
                + "|" + resolution.Priority
                + "||" + order.TransactionDate + "|" + "" + "|" + "" + "|" + ""
                + "|" + "A"
                + "|" + "" + "|" + "" + "|" + ""
                + "|" + DeviceSampleType
                + "||||||||||"
                + "O" + cr;
        }

    }
}
