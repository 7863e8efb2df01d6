/*
 * Handles ASTM query, result and order records for one instrument. It reads sample numbers from
 * component 2 of the query's field 2 and test codes from result records. Outgoing orders take a
 * priority chosen from InstrumentSpecimen. When DeviceSampleType is "5", they also take a sample
 * type derived from the order, which is written back into the specimen field. PrepareOrderMessage
 * assembles header, patient, order, comment and termination records and frames them exactly as
 * C111 does.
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
    public class C311 : ASTM
    {
        public C311(Analyzer analyzer) : base(analyzer)
        {
            DeviceName = "cobas c 311";
            LogVerbose(VerboseCategory.SessionLifecycle, 
                "C311 evaluator initialized (ASTM protocol)");
        }

        protected override string GetQuerySampleNumber(string message)
        {
            LogVerbose(VerboseCategory.OrderRequest, 
                "C311 - Parsing query sample number from ASTM query record");
            
            var segs = message.Split('|');
            var comps = segs[2].Split('^');
            // Example: "Q|1|^^S123" splits field 2 into "", "", "S123", giving "S123"; fewer than
            // three components throws.
            var sampleNumber = comps[2].Trim();
            
            LogVerboseParsing("Q", "Field2_Component2_SampleNumber", sampleNumber);
            return sampleNumber;
        }

        protected override Result GetResult(string record)
        {
            LogVerbose(VerboseCategory.ResultProcessing, 
                "C311 - Extracting result from ASTM result record");
            
            var segs = record.Split('|');
            var reportSegs = segs[2].Split('^');
            string testCode;
            // Remove trailing '/' from test code
            if (!reportSegs[3].EndsWith('/'))
            {
                // The code is trimmed after a single trailing '/' is removed, so "GLU /" gives
                // "GLU".
                testCode = reportSegs[3].Trim();
            }
            else
            {
                testCode = reportSegs[3].Substring(0, reportSegs[3].Length - 1).Trim();
            }
            string result;
            result = segs[3];
            
            LogVerboseParsing("R", "Field2_Component3_TestCode", reportSegs[3]);
            LogVerboseParsing("R", "Field3_ResultValue", result);
            
            if (reportSegs[3].EndsWith('/'))
            {
                LogVerbose(VerboseCategory.DataParsing, 
                    $"Removed trailing '/' from test code: {reportSegs[3]} -> {testCode}");
            }
            
            LogVerbose(VerboseCategory.TestMapping, 
                $"Processing test: DeviceCode={testCode}, Value={result}");

            return ProcessDeviceResult(testCode, result, BarCode);
        }
        protected override OrderTestResolutionOptions GetResolutionOptions(LisOrder order)
        {
            // Component 1 of InstrumentSpecimen decides priority: a value starting with "40"
            // yields "S", anything else "R". A specimen with no '^' throws, as does a null one.
            string priorityOverride = InstrumentSpecimen.Split('^')[1].StartsWith("40") ? "S" : "R";
            return new OrderTestResolutionOptions
            {
                PriorityOverride = priorityOverride
            };
        }
        protected override string FormatTestsForPayload(OrderTestResolutionResult resolution, LisOrder order)
        {
            string payload = "";
            foreach (TestData test in resolution.TestsToSend)
            {
                // Each code gets an extra trailing '^', an empty component 4: GLU and UREA give
                // "^^^GLU^\^^^UREA^" once the last '\' is removed.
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
            string sampleType;
            string transSpecimen = InstrumentSpecimen;
            // A type is derived from the order only when the device sample type is "5". Otherwise
            // DeviceSampleType is written as is and the specimen is left unchanged.
            if (DeviceSampleType == "5")
            {
                // The order's own SampleType wins; the resolution's SampleType is used when the
                // order's is null or empty.
                string type = string.IsNullOrEmpty(order.SampleType) ? resolution.SampleType : order.SampleType;
                var typeStr = "S5";
                // Matching is exact and case-sensitive. Serum and Plasma share "1"/"S1", Suprnt
                // and EDTA share "4"/"S4", and any other value, null included, keeps "5"/"S5".
                switch (type)
                {
                    case "Serum": sampleType = "1"; typeStr = "S1"; break;
                    case "Plasma": sampleType = "1"; typeStr = "S1"; break; 
                    case "Urine": sampleType = "2"; typeStr = "S2"; break;
                    case "CSF": sampleType = "3"; typeStr = "S3"; break;
                    case "Suprnt": sampleType = "4"; typeStr = "S4"; break; 
                    case "EDTA": sampleType = "4"; typeStr = "S4"; break; 
                    default: sampleType = "5"; break;
                }
        
                // InstrumentSpecimen needs at least seven '^' components. Component 4 is replaced
                // by the type code and anything after component 6 is dropped. Example:
                // "A^B^C^D^S5^E^F" with Urine becomes "A^B^C^D^S2^E^F".
                var specComps = InstrumentSpecimen.Split('^');
                transSpecimen = specComps[0].Trim() + "^" + 
                               specComps[1] + "^" + 
                               specComps[2] + "^" + 
                               specComps[3] + "^" + 
                               typeStr + "^" + 
                               specComps[5] + "^" + 
                               specComps[6];
            }
            else
            {
                sampleType = DeviceSampleType;
            }
            // Counting "O" as field 0: specimen is field 3, tests 4, priority 5, "A" 11, sample
            // type 15 and "O" 25; each '|' fixes a position.
            return "O" + "|" + "1"
                       + "|" + order.SampleNumber
                       + "|" + transSpecimen + "|" + formattedTestPayload
                       + "|" + resolution.Priority
                       + "||" + "" + "|" + "" + "|" + "" + "|" + ""
                       + "|" + "A"
                       + "|" + "" + "|" + "" + "|" + ""
                       + "|" + sampleType
                       + "||||||||||"
                       + "O" + $"{cr}";
        }

        protected override string GetPatientRecord(Patient patient)
        {
            LogVerbose(VerboseCategory.DataSending, 
                $"C311 - Constructing patient record (P) for patient: {patient.ID}");
            
            string recordType = "P";
            // Fields: patient ID 3, date of birth 7, sex 8, and age and unit joined by '^' in
            // field 14, each in its default string form. A null patient already throws on the log
            // line above.
            string patientRecord = $"{recordType}" + "|" + "1" + "|" + "" + "|" + patient.ID + "|" + "" + "|" + "" + "|" + "" + "|" + patient.DateOfBirth + "|" + $"{patient.Sex}"
                                   + "|" + "" + "|" + "" + "|" + "" + "|" + "" + "|" + "" + "|" + $"{patient.Age}"
                                   + "^" + $"{patient.AgeUnit}" + $"{cr}";

            LogVerbose(VerboseCategory.DataSending, 
                $"Patient demographics: Age={patient.Age}{patient.AgeUnit}, Sex={patient.Sex}");

            return patientRecord;
        }

        protected string GetPatientCommentRecord(Patient patient)
        {
            string recordType = "C";
            string patientName = patient.Name.Trim();
            // Same layout as C111's comment record: the trimmed name plus four empty components,
            // e.g. "C|1|L|NAME^^^^|G".
            return $"{recordType}" + "|1|L"+ "|" + patientName + new string('^', 4) + "|G" + $"{cr}";
        }

        protected override Queue<string> PrepareOrderMessage(LisOrder lisOrder)
        {
            Queue<string> messageQueue = new Queue<string>();
            // GetHeaderRecord and GetTerminationRecord are not overridden here, so their inherited
            // form is used.
            var record = GetHeaderRecord();
            record += GetPatientRecord(lisOrder.Patient);
            record += GetOrderRecord(lisOrder, out var tests);
            record += GetPatientCommentRecord(lisOrder.Patient);
            record += GetTerminationRecord();
            LogDeviceMessage(record, LogDirection.Out);
            
            // Enhanced logging of tests sent to device
            LogTestsToSend(tests);
            // Bytes are ASCII, so non-ASCII characters become '?'. The frame math below matches
            // C111, e.g. 450 bytes makes frames of 200, 200 and 50.
            var message = Encoding.ASCII.GetBytes(record);
            const int maxFrameSize = 200;
            int frameCount;
            if (message.Length <= maxFrameSize)
            {
                frameCount = 1;
            }
            else
            {
                frameCount = (int)Math.Ceiling((double)message.Length / maxFrameSize);
            }
            int frameSize;
            int messageIndex = 0;
            for (int i = 1; i <= frameCount; i++)
            {
                if (message.Length - messageIndex >= maxFrameSize)
                    frameSize = maxFrameSize + 2;
                else
                    frameSize = message.Length - messageIndex + 2;

                var subMsg = new byte[frameSize];
                // Index 0 is kept for the frame number and the last index for the terminator; data
                // fills the bytes between.
                Array.Copy(message, messageIndex, subMsg, 1, frameSize - 2);

                // Frame numbers run 1 to 7, then 0, 1 and so on, written as one ASCII digit.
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
                // STX, the frame text, its checksum and CR LF form each queued frame; the queue
                // keeps frames in the order built.
                messageFrame = stx + messageFrame + CalculateCheckSum(subMsg) + cr + lf;
                messageQueue.Enqueue(messageFrame);
                messageIndex += frameSize - 2;
            }
            return messageQueue;
        }
    }
}
