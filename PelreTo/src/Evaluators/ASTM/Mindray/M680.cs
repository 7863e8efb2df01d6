using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Text;
using PelreTo.DatabaseLayer.Models;
using PelreTo.DatabaseLayer.Services;
using PelreTo.Enums.Logging;
using PelreTo.LisLayer.Models;
using PelreTo.LisLayer.Models.LIS;
using PelreTo.Models;
using PelreTo.StaticData.Constants;

namespace PelreTo.Evaluators.ASTM.Mindray
{
    /// <summary>
    /// Mindray M680 Analyzer - ASTM Protocol Evaluator
    /// </summary>
    public class M680 : ASTM
    {
        /// <summary>
        /// The device name feeds both header builders in this class, and the flags configure
        /// framing in the ASTM base.
        /// </summary>
        public M680(Analyzer analyzer) : base(analyzer)
        {
            DeviceName = "M680";
            UseRecordLevelSplitting = true;
            UseEtxOnlyForAllFrames = false;
            LogVerbose(VerboseCategory.SessionLifecycle, 
                "M680 evaluator initialized (ASTM protocol)");
        }

        protected override Queue<string> PrepareOrderMessage(LisOrder lisOrder)
        {
            // Resolution uses the analyzer's SupportedDeviceID and TestListID. Its result only
            // chooses the branch, because the base call receives nothing but lisOrder.
            var resolution = ResolveOrderTests(lisOrder, Analyzer.SupportedDeviceID, Analyzer.TestListID);
            if (resolution.TestsToSend.Count == 0)
            {
                LogVerbose(VerboseCategory.OrderRequest,
                    $"No tests resolved for order - sending no-information response per Mindray protocol (H+L|1|I)");
                // An empty test list is answered with a header and a terminator record carrying
                // code I, instead of an order with an empty test field.
                return BuildNoInformationFrames();
            }
            return base.PrepareOrderMessage(lisOrder);
        }

        /// <summary>
        /// Builds each outgoing record as its own frame: STX, frame-number digit, record text with
        /// CR, ETB or ETX, checksum, then CR LF. The frames are queued in send order.
        /// </summary>
        private Queue<string> BuildNoInformationFrames()
        {
            var sendQueue = new Queue<string>();
            // The reply always holds two records, H then L, so frame 2 is last and ends with ETX,
            // while frame 1 ends with ETB.
            int lastFrameNo = 2;
            int currentFrameNo = 1;

            // This matches GetHeaderRecord except that field 11 carries QA instead of SA.
            string hMessage = "H|" + SpecialCharacters.BackSlashSym + "^&" + new string(SpecialCharacters.PipeSym, 3) +
                              DeviceName + new string(SpecialCharacters.CaretSym, 2) +
                              new string(SpecialCharacters.PipeSym, 7) +
                              "QA" + "|1394-97" + "|" + System.DateTime.Now.ToString("yyyyMMddHHmmss") +
                              SpecialCharacters.cr;
            string lMessage = "L|1|I" + SpecialCharacters.cr;
            var astmMessage = hMessage + lMessage;
            // The whole unframed message is logged once, before it is cut into frames.
            LogDeviceMessage(astmMessage, LogDirection.Out, Participant.Device);

            // RemoveEmptyEntries drops the empty piece after the final CR, leaving exactly the H
            // and L records. Each record loses its CR, which is re-added below.
            var records = astmMessage.Split(new[] { SpecialCharacters.cr }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var record in records)
            {
                var recordBytes = Encoding.ASCII.GetBytes(record + SpecialCharacters.cr);
                int frameLength = recordBytes.Length + 2;
                var astmFrame = new byte[frameLength];
                Array.Copy(recordBytes, 0, astmFrame, 1, recordBytes.Length);
                // Only the first ASCII byte of the number's text is stored, which covers the
                // single-digit frame numbers 1 and 2 used here.
                astmFrame[0] = Encoding.ASCII.GetBytes(currentFrameNo.ToString())[0];
                astmFrame[frameLength - 1] = currentFrameNo == lastFrameNo ? (byte)SpecialCharacters.etxDec : (byte)SpecialCharacters.etbDec;
                string framePayload = Encoding.ASCII.GetString(astmFrame, 0, frameLength);
                // The checksum covers the bytes from the frame number through the terminator. STX
                // is added only afterwards, so it is outside the sum.
                string checkSum = CalculateCheckSum(astmFrame);
                // The final wire frame is STX, the framed bytes, the checksum, then CR and LF.
                framePayload = SpecialCharacters.stx + framePayload + checkSum + SpecialCharacters.cr + SpecialCharacters.lf;
                LogVerbose(VerboseCategory.DataSending, $"Frame {currentFrameNo}/{lastFrameNo} prepared: {frameLength} bytes, checksum={checkSum}");
                sendQueue.Enqueue(framePayload);
                currentFrameNo++;
            }
            return sendQueue;
        }

        protected override string GetOrderInstrumentSpecimen(string message)
        {
            // Specimen is not parsed from M680 order records; the result is always empty.
            return "";
        }

        protected override string GetOrderSampleType(string message)
        {
            // Sample type is likewise never read and returns an empty string.
            return "";
        }

        protected override string GetOrderSampleNumber(string message)
        {
            LogVerbose(VerboseCategory.OrderRequest, 
                "M680 - Extracting sample number from order record");
            
            var parts = message.Split('|');
            // Index 3 holds the sample number. Fewer than four fields throws
            // IndexOutOfRangeException.
            string sampleNumber = parts[3].Trim();
            
            LogVerboseParsing("O", "Field3_SampleNumber", sampleNumber);
            
            LogVerbose(VerboseCategory.OrderRequest, 
                $"Sample number extracted: {sampleNumber}");
            
            return sampleNumber;
        }

        protected override Result GetResult(string record)
        {
            LogVerbose(VerboseCategory.ResultProcessing, 
                "M680 - Extracting result from ASTM result record");

            var parts = record.Split('|');
            // Component 0 is taken from fields 2 and 3, so R|1|GLU^x|5.4^y gives GLU and 5.4.
            // Fields without '^' are kept whole.
            string deviceCode = parts[2].Split('^')[0];
            string resultValue = parts[3].Split('^')[0];

            LogVerboseParsing("R", "Field2_Component0_TestCode", deviceCode);
            LogVerboseParsing("R", "Field3_Component0_ResultValue", resultValue);
            LogVerbose(VerboseCategory.TestMapping, 
                "Processing test: DeviceCode=" + deviceCode + ", Value=" + resultValue);

            // The LIS code and CanSave come from ProcessDeviceResult, which identifies the sample
            // by the inherited BarCode.
            var result = ProcessDeviceResult(deviceCode, resultValue, BarCode, "");
            
            LogVerbose(VerboseCategory.ResultProcessing, 
                $"Result processed: TestCode={result.LisTestCode}, CanSave={result.CanSave}");

            return result;
        }

        protected override string FormatTestsForPayload(OrderTestResolutionResult resolution, LisOrder order)
        {
            var testBuilder = new StringBuilder();
            foreach (TestData test in resolution.TestsToSend)
            {
                // Each test is written as code^code^^ plus a backslash separator, so GLU and UREA
                // build GLU^GLU^^\UREA^UREA^^\ before trimming.
                testBuilder.Append($"{test.Code}{SpecialCharacters.CaretSym}{test.Code}" +
                    $"{new string(SpecialCharacters.CaretSym, 2)}{SpecialCharacters.BackSlashSym}");
            }
            string output = testBuilder.ToString();
            // The trailing backslash is removed; with no tests the string stays empty and
            // Substring is not called.
            if (output != "") output = output.Substring(0, output.Length - 1);
            return output;
        }

        protected override string BuildOrderRecord(OrderTestResolutionResult resolution, LisOrder order, string formattedTestPayload)
        {
            // Puts the sample in field 3, tests in field 4, priority in field 5, SampleType in
            // field 15 and Q in field 25. Sequence 1 is fixed because one record lists all tests.
            return "O|1||" + order.SampleNumber + "|" +
                formattedTestPayload + "|" +
                resolution.Priority + new string(SpecialCharacters.PipeSym, 10) +
                resolution.SampleType + new string(SpecialCharacters.PipeSym, 10) +
                "Q" + new string(SpecialCharacters.PipeSym, 5) + SpecialCharacters.cr;
        }

        protected override string GetHeaderRecord()
        {
            LogVerbose(VerboseCategory.DataSending, 
                "M680 - Building ASTM header record");
            
            string recordtype = "H";
            StringBuilder sb = new StringBuilder();
            // The local DateTime shadows the type name, so the full System.DateTime is required;
            // the result is a 14-digit local timestamp.
            string DateTime = System.DateTime.Now.ToString("yyyyMMddHHmmss");
            
            // Field 4 carries M680^^, field 11 SA, field 12 1394-97 and field 13 the timestamp.
            // Only SA differs from the no-information header built in BuildNoInformationFrames.
            sb.Append(recordtype + "|" + SpecialCharacters.BackSlashSym + "^&" + new string(SpecialCharacters.PipeSym, 3) + DeviceName + new string(SpecialCharacters.CaretSym, 2) + new string(SpecialCharacters.PipeSym, 7) + "SA" + "|1394-97" + "|" + DateTime + SpecialCharacters.cr);
            
            LogVerbose(VerboseCategory.DataSending, 
                $"Header record constructed: DateTime={DateTime}, Device={DeviceName}");
            
            return sb.ToString();
        }

        protected override string GetPatientRecord(Patient patient)
        {
            LogVerbose(VerboseCategory.DataSending, 
                $"M680 - Building patient record for ID: {patient.ID}");
            
            string recordType = "P";
            // Field 7 combines DateOfBirth, Age and AgeUnit as components, followed by Sex in
            // field 8 and 26 empty fields. A null Name throws.
            string result = recordType + "|1" + new string(SpecialCharacters.PipeSym, 2) + patient.ID + new string(SpecialCharacters.PipeSym, 2) + patient.Name.Trim() + new string(SpecialCharacters.PipeSym, 2) + patient.DateOfBirth + SpecialCharacters.CaretSym + patient.Age + SpecialCharacters.CaretSym + patient.AgeUnit + SpecialCharacters.PipeSym + patient.Sex + new string(SpecialCharacters.PipeSym, 26) + SpecialCharacters.cr + "";
            
            LogVerbose(VerboseCategory.DataSending, 
                $"Patient info: ID={patient.ID}, Name={patient.Name.Trim()}, DOB={patient.DateOfBirth}, Sex={patient.Sex}");

            return result;
        }
    }
}
