/*
 * Adapts the shared ASTM evaluator to a device with two layouts, told apart by the component count
 * of the query's ID field. Exactly eight components set IsElecsys; any other count selects the
 * standard layout. GetOrderInstrumentSpecimen sets the flag while parsing a query, and the header,
 * test payload, order and termination builders read it, so they follow whichever layout was last
 * detected. PrepareOrderMessage joins those records, logs them and cuts their ASCII bytes into
 * numbered frames of up to 200 bytes, each wrapped with STX, a checksum and CR LF. GetResult reads
 * the test code from component 3 of field 2 and the value from field 3.
 */
using PelreTo.DatabaseLayer.Models;
using PelreTo.LisLayer.Models;
using PelreTo.Enums.Logging;
using PelreTo.Models;
using System;
using System.Collections.Generic;
using System.Text;

namespace PelreTo.Evaluators.ASTM
{
    public class E411 : ASTM
    {
        #region Properties
        /// <summary>
        /// False until GetOrderInstrumentSpecimen first sees an eight-component ID field, after
        /// which it keeps the last detected layout.
        /// </summary>
        private bool IsElecsys { get; set; }
        #endregion

        #region Constructor
        public E411(Analyzer analyzer) : base(analyzer)
        {
            DeviceName = "cobas e 411";
            LogVerbose(VerboseCategory.SessionLifecycle,
                "Roche E411 evaluator initialized (ASTM protocol, supports Elecsys variant)");
        }
        #endregion

        #region Overrided Methods

        /// <summary>
        /// PrepareOrderMessage
        /// </summary>
        /// <param name="lisOrder"></param>
        /// <returns></returns>
        protected override Queue<string> PrepareOrderMessage(LisOrder lisOrder)
        {
            LogVerbose(VerboseCategory.DataSending,
                $"E411 - Building complete order message for sample: {lisOrder.SampleNumber} (Elecsys={IsElecsys})");

            Queue<string> orders = [];

            // Pre-build to calculate frames
            string fullMessage = GetHeaderRecord();
            fullMessage += GetPatientRecord(lisOrder.Patient);

            // The out list holds the tests actually written to the O record, and is used only for
            // logging below.
            fullMessage += GetOrderRecord(lisOrder, out List<TestData> tests);
            fullMessage += GetTerminationRecord();
            LogDeviceMessage(fullMessage, LogDirection.Out, Participant.Device);

            LogTestsToSend(tests);

            byte[] messageBytes = Encoding.ASCII.GetBytes(fullMessage);
            // The frame count is the ceiling of bytes divided by 200. For example, 450 bytes give
            // 3 frames carrying 200, 200 and 50 bytes.
            int framesNumber = 1;

            // Calculate actual frame size based on mode
            int frameSize = 200;

            // Message fits in one frame
            if (messageBytes.Length <= frameSize)
            {
                framesNumber = 1;
            }
            else
            {
                // Split into frames of 200 bytes
                framesNumber = (int)Math.Ceiling((double)messageBytes.Length / frameSize);
            }
            LogVerbose(VerboseCategory.DataSending,
                $"Message size: {messageBytes.Length} bytes, splitting into {framesNumber} frame(s) (max {frameSize} bytes/frame)");

            // Generate order frames
            if (lisOrder.Tests.Count == 0)
            {
                // There are no tests to send to the device - ORDER message will not be sent !!
                LogVerbose(VerboseCategory.ValidationCheck, "No tests to send - returning empty queue");
                return orders;
            }

            int frameLength;
            int textPos = 0;

            for (int i = 1; i <= framesNumber; i++)
            {
                // Calculate frame length (with padding) - now 200 bytes
                if ((messageBytes.Length - textPos) >= frameSize)
                {
                    // Two extra bytes are reserved: index 0 holds the frame number and the last
                    // index holds the terminator. The text is copied starting at index 1.
                    frameLength = frameSize + 2;
                }
                else
                {
                    frameLength = messageBytes.Length - textPos + 2;
                }

                byte[] sendBytes = new byte[frameLength];
                Array.Copy(messageBytes, textPos, sendBytes, 1, frameLength - 2);
                // The one-digit frame number is i modulo 8 (1 to 7, then 0).
                sendBytes[0] = Encoding.ASCII.GetBytes((i % 8).ToString())[0];

                // Only the final frame ends with ETX; every earlier frame ends with ETB to signal
                // that more follows.
                if (i == framesNumber)
                    sendBytes[frameLength - 1] = (byte)etxDec;
                else
                    sendBytes[frameLength - 1] = (byte)etbDec;

                string frameMessage = Encoding.ASCII.GetString(sendBytes, 0, frameLength);
                // The checksum is computed from sendBytes, which holds the frame number, text and
                // terminator. STX is added only afterwards.
                frameMessage = stx + frameMessage + CalculateCheckSum(sendBytes) + cr + lf;
                orders.Enqueue(frameMessage);

                string terminator = i == framesNumber ? "ETX" : "ETB";
                LogVerbose(VerboseCategory.DataSending,
                    $"Frame {i}/{framesNumber} prepared: {frameLength} bytes, terminator={terminator}");

                // Advances past the text bytes just copied, leaving out the two reserved bytes.
                textPos += frameLength - 2;
            }

            return orders;
        }

        /// <summary>
        /// GetHeaderRecord
        /// Elecsys variant: has only 7 fields
        /// Standard E411: has 10+ fields
        /// </summary>
        /// <returns></returns>
        protected override string GetHeaderRecord()
        {
            const string RECORD_TYPE = "H";

            // The Elecsys line is "H|\^&|||PelreTo^1|||||||P||", with P in field 11 followed by
            // two empty fields. The standard line puts DeviceName in field 9, "TSDWN^REPLY" in
            // field 10, P in field 11 and "1" in field 12.
            if (IsElecsys)
            {
                // CALC+ variant (Elecsys) - 7 fields
                // H|\^&|||PelreTo^1|||P||
                return RECORD_TYPE + "|" + "\\^&" + new string('|', 3) + "PelreTo^1" + new string('|', 7) + "P" + new string('|', 2) + cr;
            }
            else
            {
                // Standard E411 - 10 fields
                return RECORD_TYPE + "|" + "\\^&" + new string('|', 3) + "PelreTo^1" + new string('|', 5) + DeviceName + "|TSDWN^REPLY" + "|P|1" + cr;
            }
        }

        /// <summary>
        /// GetQuerySampleNumber
        /// Fields 13 OR Fields 14
        /// </summary>
        /// <param name="message"></param>
        /// <returns></returns>
        protected override string GetQuerySampleNumber(string message)
        {
            LogVerbose(VerboseCategory.OrderRequest, "E411 - Extracting sample number from query record");

            // The sample number is component 1 of field 2. For example, "Q|1|^306660||..." gives
            // "306660". Field 12 is stored only when the record has more than 12 fields.
            string[] messageFields = message.Split('|');
            string[] IDElements = messageFields[2].Split('^');
            string sampleNumber = IDElements[1].Trim();
            LogVerboseParsing("Q", "Field2_Component1_SampleNumber", sampleNumber);

            if (messageFields.Length > 12)
            {
                RequestInformationStatusCode = messageFields[12].Trim();
                LogVerboseParsing("Q", "Field12_RequestStatusCode", RequestInformationStatusCode);
            }

            return sampleNumber;
        }

        /// <summary>
        /// GetResult
        /// 
        /// Elecsys Query:
        /// Q|1|^8578|0^^\\^^0^^0^^0^^0^^0^^0^^\^^\^^\^^\^^\^^\^^\^^|||||||O
        /// Result:
        /// R|1|^^^114^^^111|1.070|%||1^0|||x2114601|22041|1.07|||0|F|||22044||0|22189306223||||||||||||
        /// 
        /// E411 Query:
        /// Q|1|^306660||^^^ALL||20120119024402|||N||||O
        /// Result:
        /// R|1|^^^1^|153^78^152^78|mg/dL||1|||B|||20120119024402||130225^4847|||lipasemic index: -1\xD kl.muh.ind.: -2|E411
        /// </summary>
        /// <param name="record"></param>
        /// <returns></returns>
        protected override Result GetResult(string record)
        {
            LogVerbose(VerboseCategory.ResultProcessing, "E411 - Extracting result from ASTM result record");

            // The test code is component 3 of field 2; for example, "^^^114^^^111" gives "114". It
            // goes straight to ProcessDeviceResult without a group lookup.
            string[] resultFields = record.Split('|');
            string[] IDElements = resultFields[2].Split('^');
            string deviceCode = IDElements[3];
            LogVerboseParsing("R", "Field2_Component3_TestCode", deviceCode);

            IDElements = resultFields[3].Split('^');
            string value;
            // A caret-separated value takes component 1, so "153^78^152^78" yields "78". A plain
            // value such as "1.070" is used whole.
            if (IDElements.Length > 1)
            {
                value = IDElements[1];
                LogVerbose(VerboseCategory.DataParsing,
                    "Result value extracted from component 1: " + value);
            }
            else
            {
                value = IDElements[0];
                LogVerbose(VerboseCategory.DataParsing,
                    "Result value extracted from component 0: " + value);
            }
            LogVerboseParsing("R", "Field3_ResultValue", value);
            
            Result result = ProcessDeviceResult(deviceCode, value, BarCode);
            LogVerbose(VerboseCategory.ResultProcessing,
                $"Result processed: TestCode={result.LisTestCode}, CanSave={result.CanSave}");
            
            return result;
        }

        /// <summary>
        /// BuildOrderRecord
        /// Elecsys:
        /// Using 5 fields ONLY
        /// EXAMPLE:  
        /// O|1|%bar_code%|%specimen_type%|%test_order%||%sample_collection_time%
        /// 
        /// E411:
        /// O|1|%bar_code%|%specimen_type%|%test_order%|%R/U%|||||||%sample_collection_time%|||||||%specimen_source%||||||||||||Q
        /// </summary>
        /// <param name="formattedTestPayload"></param>
        /// <returns></returns>
                protected override string FormatTestsForPayload(OrderTestResolutionResult resolution, LisLayer.Models.LisOrder order)
        {
            string formattedTestPayload = "";

            // Appended as a fifth component after each code. With codes 10 and 20, the Elecsys
            // payload is "^^^10^0\^^^20^0" and the standard payload is "^^^10^\^^^20^".
            string lastEnzSystemId = IsElecsys ? "0" : "";

            foreach (TestData test in resolution.TestsToSend)
            {
                formattedTestPayload += (new string('^', 3)) + test.Code + "^" + (lastEnzSystemId) + @"\";
            }

            if (formattedTestPayload != "")
            {
                formattedTestPayload = formattedTestPayload[..^1]; // Remove trailing '\'
            }

            return formattedTestPayload;
        }

                protected override string BuildOrderRecord(OrderTestResolutionResult resolution, LisLayer.Models.LisOrder order, string formattedTestPayload)
        {
            // Determine report type
            string reportType = formattedTestPayload == "" ? "Z" : "Q"; // Missing Info : Partial result

            // Both branches put the date in field 7, the action code in field 11 (N or A),
            // DeviceSampleType in field 15 and the last value in field 25. That last value is
            // reportType for Elecsys and a fixed "O" for the standard layout.
            if (IsElecsys)
            {
                // Elecsys format - 5 fields, simpler structure
                // O|1|sample|special_tube|tests|priority||date||||N||||sample_type|||||||||Q
                return "O" + "|" + "1" + "|" +
                    order.SampleNumber + "|" +
                    InstrumentSpecimen + "|" +
                    formattedTestPayload + "|" +
                    resolution.Priority + "||" +
                    order.TransactionDate + new string('|', 4) +
                    "N" + new string('|', 4) +
                    DeviceSampleType + new string('|', 10) + reportType + cr;
            }
            else
            {
                // Standard E411 format - 12 fields
                return "O" + "|" + "1" + "|" +
                    order.SampleNumber + "|" +
                    InstrumentSpecimen + "|" +
                    formattedTestPayload + "|" +
                    resolution.Priority + "||" +
                    order.TransactionDate + new string('|', 4) +
                    "A" + new string('|', 4) +
                    DeviceSampleType + new string('|', 10) + "O" + cr;
            }
        }

        /// <summary>
        /// GetTerminationRecord
        /// </summary>
        /// <returns></returns>
        protected override string GetTerminationRecord()
        {
            // Termination code F is used for Elecsys and N otherwise.
            if (IsElecsys)
            {
                // Elecsys termination - termination code F (not N)
                return "L" + "|" + "1" + "|" + "F" + cr;
            }
            else
            {
                // Standard E411 termination
                return "L" + "|" + "1" + "|" + "N" + cr;
            }
        }

        /// <summary>
        /// GetOrderInstrumentSpecimen
        /// Q|1|^9651||^1H^^^^^^H^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^||||||||||N
        /// Q|1|^9651||^^^^1H^^^^^^^^^^^^^^^^^^^^^^^^^^^^^^||||||||||A
        /// </summary>
        /// <param name="message"></param>
        /// <returns></returns>
        protected override string GetOrderInstrumentSpecimen(string message)
        {
            LogVerbose(VerboseCategory.OrderRequest,
                "E411 - Extracting instrument specimen from query record (detecting Elecsys variant)");

            // Only field 2 is inspected. Besides building the specimen string, this call sets
            // IsElecsys, which every builder above reads.
            string[] IDElements = message.Split('|')[2].Split('^');
            string instrumentSpecimen = "";

            if (IDElements.Length == 8)
            {
                // Elecsys variant detected - ID field has 8 components
                IsElecsys = true;
                // Elecsys joins components 2 to 7, trimming only the first two. The standard
                // branch below joins components 3 to 9.
                instrumentSpecimen = IDElements[2].Trim() + "^" + IDElements[3].Trim() + "^" +
                          IDElements[4] + "^" + IDElements[5] + "^" + IDElements[6] + "^" + IDElements[7];
                
                LogVerbose(VerboseCategory.ValidationCheck,
                    "Elecsys variant detected (8 components)");
                LogVerboseParsing("Q", "Field2_Components2-7_Specimen", instrumentSpecimen);
            }
            else
            {
                // Standard E411 format
                IsElecsys = false;
                instrumentSpecimen = IDElements[3].Trim() + "^" + IDElements[4] + "^" +
                         IDElements[5] + "^" + IDElements[6] + "^" + IDElements[7] + "^" +
                         IDElements[8] + "^" + IDElements[9];
                
                LogVerbose(VerboseCategory.ValidationCheck,
                    "Standard E411 format detected (not Elecsys)");
                LogVerboseParsing("Q", "Field2_Components3-9_Specimen", instrumentSpecimen);
            }

            return instrumentSpecimen;
        }

        /// <summary>
        /// GetOrderSampleType
        /// </summary>
        /// <param name="message"></param>
        /// <returns></returns>
        protected override string GetOrderSampleType(string message)
        {
            LogVerbose(VerboseCategory.OrderRequest,
                "E411 - Extracting sample type from query record");

            // The same eight-component test as GetOrderInstrumentSpecimen, so both methods agree
            // on the layout.
            string[] IDElements = message.Split('|')[2].Split('^');

            // Elecsys does NOT use sample type in query
            if (IDElements.Length == 8)
            {
                LogVerbose(VerboseCategory.ValidationCheck,
                    "Elecsys: Sample type not used (returning empty)");
                return "";
            }

            // Standard E411 - sample type in component 7
            string sampleTypeStr = IDElements[7];
            LogVerboseParsing("Q", "Field2_Component7_SampleType", sampleTypeStr);

            // Any component other than S1 or S2, including an empty one, maps to "5".
            string sampleType = sampleTypeStr switch
            {
                "S1" => "1",    // Serum
                "S2" => "2",    // Plasma
                _ => "5",       // Other
            };

            LogVerbose(VerboseCategory.TestMapping,
                $"Sample type mapped: {sampleTypeStr} → {sampleType}");

            return sampleType;
        }

        #endregion
    }
}
