/*
 * Exchanges HL7 v2.5.1 messages with an analyzer that both reports results and asks for work
 * orders. Replies are built by string concatenation, framed by vt and by fs and cr, then logged
 * and passed to SendMessage. Reply headers and query echoes are rebuilt from the request held in
 * FullMessage: GetRequestMSHArray and GetRequestQPDArray re-split it on every call and throw when
 * their segment is missing. A query is answered by SendAck's RSP^K11; when isOk is false, the same
 * call follows it with SendNoOrder's discontinue message, while SendOrder builds an order with one
 * ORC/TQ1/OBR/TCD group per test. GetResult passes an OBX to ProcessDeviceResult only when it is
 * numeric, not raw data and carries a value.
 */
using System;
using System.Linq;
using System.Threading;
using PelreTo.DatabaseLayer.Models;
using PelreTo.Enums.Logging;
using PelreTo.Enums.Protocol;
using PelreTo.LisLayer;
using PelreTo.LisLayer.Models;
using PelreTo.Models;
using PelreTo.Models.AppEventArgs;

namespace PelreTo.Evaluators.HL7.Roche
{
    public class CobasPure : HL7
    {
        public CobasPure(Analyzer analyzer) : base(analyzer)
        {
            // CobasPure specific configuration
            ResultMessageTypeIndicator = "OUL^R22^OUL_R22";
            QueryMessageTypeIndicator = "QBP^Q11^QBP_Q11";
            QueryMessageAckTypeIndicator = "ORL^O34^ORL_O42";
            DeviceName = "cpure";
            VersionID = "2.5.1";
            CharacterSet = "UNICODE UTF-8";

            LogVerbose(VerboseCategory.SessionLifecycle, "CobasPure evaluator initialized (HL7 v2.5.1 with query/order support, UNICODE UTF-8)");
        }

        /// <summary>
        /// Every message is treated as sample-level; its content is never inspected.
        /// </summary>
        protected override ResultType GetResultType(string Message)
        {
            LogVerbose(VerboseCategory.ResultProcessing, "CobasPure - Result type: Sample (all results are sample-level)");
            return ResultType.Sample;
        }

        /// <summary>
        /// Returns the trimmed element 3 of the first QPD, so 'QPD|name|tag| S123 |...' gives
        /// 'S123'. A '-' means parsing threw, for example a null message or a QPD with fewer than
        /// four elements. An empty string means no QPD was present, so callers can tell the two
        /// cases apart.
        /// </summary>
        protected override string GetQuerySampleNumber(string Message)
        {
            LogVerbose(VerboseCategory.OrderRequest, "CobasPure - Extracting sample number from QPD segment");

            try
            {
                string[] records = Message.Split(new[] { EndOfLine }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var record in records)
                {
                    if (GetRecordType(record) == QueryParameterDefinitionRecordType)
                    {
                        string array = (record.Split(new[] { '|' }))[3]; //get Container ID instead of Container Number
                        LogVerboseParsing(QueryParameterDefinitionRecordType, "Field3_SampleNumber", array.Trim());
                        LogVerbose(VerboseCategory.OrderRequest, $"Sample number extracted: {array.Trim()}");
                        return array.Trim();
                    }
                }
                LogVerbose(VerboseCategory.ValidationCheck, "QPD segment not found in message");
            }
            catch (Exception ex)
            {
                LogVerbose(VerboseCategory.ErrorRecovery, $"Error extracting sample number: {ex.Message} - returning '-'");
                return "-";
            }
            return "";
        }

        /// <summary>
        /// Replies to the request held in FullMessage with sender and receiver swapped. Request
        /// elements 4 and 5 (MSH-5 and MSH-6) become MSH-3 and MSH-4, and element 2 (MSH-3) becomes
        /// MSH-5. Element 20 (MSH-21) is copied into MSH-21, so a request header with fewer than 21
        /// elements throws IndexOutOfRangeException. The request control ID is reused as MSH-10 and
        /// MSA-2, and the code is always AA.
        /// </summary>
        protected override void SendAck(bool isOk = true)
        {
            LogVerbose(VerboseCategory.DataSending, $"CobasPure - Building acknowledgment (RequestType={RequestType}, IsOk={isOk})");

            string dateTimeFormatted = DateTimeFormatted(DateTime.Now);
            var mshArray = GetRequestMSHArray();

            string message;

            if (RequestType == RequestType.Result)
            {
                // Acknowledges accepted incoming OUL^R22
                LogVerbose(VerboseCategory.DataSending, "Building ACK^R22 result acknowledgment");

                message = vt + "MSH|^~\\&|" + mshArray[4] + "|" + mshArray[5] + "|" + mshArray[2] + "|"
                                        + "|" + dateTimeFormatted + "|" + "|" + "ACK^R22^ACK" + "|" + RequestMessageControlID
                                        + "|P" + "|" + VersionID + "|" + "|" + "|" + "|" + "|"
                                        + "|" + CharacterSet + "|" + "|" + "|"
                                        + mshArray[20] + cr;

                // The result ACK ends here: fs follows MSA directly, so the reply has only MSH and
                // MSA.
                message += "MSA|AA" + "|" + RequestMessageControlID + fs + cr;

                LogDeviceMessage(message + "\r\n", LogDirection.Out, Participant.Device);
                SendMessage(new EvaluatorMessageEventArgs(message, ""));
            }
            else
            {
                // Acknowledges incoming QBP^Q11
                LogVerbose(VerboseCategory.DataSending, "Building RSP^K11 query acknowledgment with QAK and QPD segments");

                // Throws if the request has no QPD; the echo below reads elements up to 12, so a
                // QPD with fewer than 13 elements throws IndexOutOfRangeException.
                string[] qpdArray = GetRequestQPDArray();

                message = vt + "MSH|^~\\&|" + mshArray[4] + "|" + mshArray[5] + "|" + mshArray[2] + "|"
                           + "|" + dateTimeFormatted + "|" + "|" + "RSP^K11^RSP_K11" + "|" + RequestMessageControlID
                           + "|P" + "|" + VersionID + "|" + "|" + "|" + "|" + "|"
                           + "|" + CharacterSet + "|" + "|" + "|"
                           + mshArray[20] + cr;

                // Unlike the result ACK, MSA is followed here by QAK and QPD before fs.
                message += "MSA|AA|" + RequestMessageControlID + cr;

                //Sec.2: query response status 0=ok 1=error
                //Sec.3: Original Query specified
                //Sec.5 Message Query Name
                message += "QAK|" + qpdArray[2] + "|OK" + "|" + qpdArray[1] + cr;

                // Echoes the request QPD under a fixed query name. Request elements 2 and 3 stay
                // in QPD-2 and QPD-3, elements 4 and 5 move to QPD-5 and QPD-6, and elements 10 to
                // 12 land in QPD-11 to QPD-13, with the skipped fields left empty.
                message += "QPD|INIBAR^^99ROC|"
                           + qpdArray[2] + "|" + qpdArray[3] + "||"
                           + qpdArray[4] + "|" + qpdArray[5] + "|||||"
                           + qpdArray[10] + "|" + qpdArray[11] + "|" + qpdArray[12] + cr
                           + fs + cr;

                LogDeviceMessage(message + "\r\n", LogDirection.Out, Participant.Device);
                SendMessage(new EvaluatorMessageEventArgs(message, ""));

                // A negative answer is a second, separate message: the RSP above still reports OK,
                // and SendNoOrder then sends the discontinue message. The 100 ms sleep blocks the
                // calling thread between the two sends.
                if (!isOk)
                {
                    LogVerbose(VerboseCategory.DataSending, "Order not OK - sending NoOrder message after 100ms delay");
                    Thread.Sleep(100);
                    SendNoOrder();
                }
            }
        }

        /// <summary>
        /// Builds an OML^O33 whose only ORC has order control DC for the current BarCode. It needs
        /// FullMessage to hold both MSH (element 20 is copied) and QPD (elements 4 and 5 go to
        /// SAC), and it throws otherwise. The header leaves the sender and receiver fields empty
        /// and reuses the request's control ID.
        /// </summary>
        protected void SendNoOrder()
        {
            LogVerbose(VerboseCategory.DataSending, $"CobasPure - Building OML^O33 NoOrder message (ORC|DC) for sample {BarCode}");

            var currentDate = DateTime.Now;
            string dateTimeFormatted = DateTimeFormatted(currentDate);
            var mshArray = GetRequestMSHArray();
            var qpdArray = GetRequestQPDArray();

            string message = vt + "MSH|^~\\&|" + "" + "|" + "|" + "|" + "|"
                                    + dateTimeFormatted + "|" + "|" + "OML^O33^OML_O33" + "|" + RequestMessageControlID + "|P"
                                    + "|" + VersionID + "|" + "|" + "NE" + "|" + "AL" + "|"
                                    + "" + "|" + CharacterSet + "|" + "|" + "|"
                                    + mshArray[20] + cr;

            // SPM-4 holds the HL7 explicit null, two double quotes, instead of a sample type, and
            // SPM-11 carries a different specimen role code than SendOrder uses.
            message += "SPM|1" + "|" + BarCode + "&BARCODE" + "|" + "|" + "\"\"" + "|" + "|" + "|" + "|"
                       + "|" + "|" + "|" + "U^^HL70369" + cr;


            // SAC-3 repeats the barcode, and SAC-10 and SAC-11 carry request QPD elements 4 and 5,
            // the same values the RSP echoes as QPD-5 and QPD-6.
            message += "SAC" + "|" + "|" + "|" + BarCode + "&BARCODE" + "|" + "|" + "|" + "|" + "|" + "|"
                       + "|" + qpdArray[4] + "|" + qpdArray[5] + cr;

            // ORC-1 is DC and ORC-9 is the transaction time; unlike MSH-7, this stamp has no zone
            // offset.
            message += "ORC|DC" + "|" + "|" + "|" + "|" + "|" + "|" + "|" + "|" + currentDate.ToString("yyyyMMddHHmmss") + cr
                       + fs + cr;

            LogVerbose(VerboseCategory.DataSending, "NoOrder message constructed with SPM, SAC, and ORC|DC segments");

            LogDeviceMessage(message + "\r\n", LogDirection.Out, Participant.Device);
            SendMessage(new EvaluatorMessageEventArgs(message, ""));
        }

        /// <summary>
        /// Builds a single OML^O33 for BarCode from the stored request and the LIS order: header,
        /// PID, SPM and SAC appear once, then one test group follows for each entry in orderTests.
        /// Like SendNoOrder, it throws when FullMessage lacks MSH or QPD, and it reads QPD elements
        /// up to 12.
        /// </summary>
        protected override void SendOrder(string message, LisOrder order, System.Collections.Generic.List<PelreTo.DatabaseLayer.Models.TestData> orderTests)
        {
            LogVerbose(VerboseCategory.DataSending, $"CobasPure - Building OML^O33 order message for sample {BarCode} with {orderTests.Count} test(s)");

            var currentDate = DateTime.Now;
            string dateTimeFormatted = DateTimeFormatted(currentDate);
            var mshArray = GetRequestMSHArray();
            var qpdArray = GetRequestQPDArray();

            // Priority is request QPD element 12, the value the RSP echoes as QPD-13, and it
            // becomes TQ1-9 of every test.
            string priority = qpdArray[12];
            // Takes the first test with a non-empty SampleType; if there is none, or the list is
            // empty, the result is an empty string.
            string orderSampleType = orderTests.Where(t => !string.IsNullOrEmpty(t.SampleType)).FirstOrDefault()?.SampleType ?? "";
            // A sample type in QPD element 10 wins and is sent as is; otherwise GetSampleType
            // codes the order's type, or the test's. Example: element 10 empty, order.SampleType
            // empty and first typed test 'Urine' give 'UR^^HL70487'.
            string sampleType = !string.IsNullOrEmpty(qpdArray[10]) ? qpdArray[10] : GetSampleType(order, orderSampleType);

            LogVerbose(VerboseCategory.DataSending, $"Sample type: {sampleType}, Priority: {priority}");

            string hl7Message = vt + "MSH|^~\\&|" + "" + "|" + "|" + "|" + "|"
                                    + dateTimeFormatted + "|" + "|" + "OML^O33^OML_O33" + "|" + RequestMessageControlID + "|P"
                                    + "|" + VersionID + "|" + "|" + "NE" + "|" + "AL" + "|"
                                    + "" + "|" + CharacterSet + "|" + "|" + "|"
                                    + mshArray[20] + cr;

            // order.Patient and patient.Name must be non-null, because NameFormat calls Split on
            // the name.
            var patient = order.Patient;
            string patientName = NameFormat(patient.Name);
            LogVerbose(VerboseCategory.DataSending, $"Patient: ID={patient.ID}, Name='{patientName}', DOB={patient.DateOfBirth}, Sex={patient.Sex}");

            // Sets PID-3 to the patient ID, PID-5 to a name holding only its seventh component,
            // PID-7 to the birth date and PID-8 to the sex; the formatted name goes into SPM
            // instead.
            hl7Message += "PID" + "|" + "|" + "|" + patient.ID + "|" + "|" + "^^^^^^U" + "|" + "|" + patient.DateOfBirth + "|" + patient.Sex + cr;

            // SPM-2 is the barcode with component BARCODE, the part before '&' that
            // GetOrderSampleNumber extracts. SPM-4 is the sample type, SPM-14 the formatted
            // patient name, SPM-17 order.TransactionDate as string concatenation renders it, and
            // SPM-27 a fixed code.
            hl7Message += "SPM|1" + "|" + BarCode + "&" + "BARCODE" + "|" + "|" + sampleType + "|" + "|" + "|" + "|" + "|" + "|" + "|"
                       + "P^^HL70369" + "|" + "|" + "|" + patientName + "|" + "|" + "|" + order.TransactionDate + "|" + "|" + "|" + "|" + "|" + "|" + "|"
                       + "|" + "|" + "|" + "SC^^99ROC" + cr;

            hl7Message += "SAC" + "|" + "|" + "|" + BarCode + "&" + "BARCODE" + "|" + "|" + "|" + "|" + "|" + "|"
                       + "|" + qpdArray[4] + "|" + qpdArray[5] + cr;

            LogVerbose(VerboseCategory.TestMapping, $"Adding {orderTests.Count} test(s) with ORC/TQ1/OBR/TCD segments");

            // Numbers OBR set IDs from 1, so two tests give OBR|1 and OBR|2; with no tests, the
            // message ends after SAC.
            int counter = 1;
            foreach (var orderTest in orderTests)
            {
                LogVerbose(VerboseCategory.TestMapping, $"Test {counter}: {orderTest.Code}^^99ROC");

                // Each test gets its own ORC (new order NW, with the time in ORC-9), a TQ1 with
                // the shared priority, an OBR with the barcode in OBR-2 and the code in OBR-4, and
                // a TCD for the same code.
                hl7Message += "ORC|NW" + "|" + "|" + "|" + "|" + "|" + "|" + "|" + "|" + currentDate.ToString("yyyyMMddHHmmss") + cr;
                hl7Message += "TQ1" + "|" + "|" + "|" + "|" + "|" + "|" + "|" + "|" + "|" + priority + "^^HL70485" + cr;
                hl7Message += "OBR|" + counter + "|" + BarCode + "|" + "|" + orderTest.Code + "^^99ROC" + cr;
                hl7Message += "TCD|" + orderTest.Code + "^^99ROC" + "|" + cr;
                counter++;
            }

            hl7Message += fs + cr;

            LogVerbose(VerboseCategory.DataSending, "Order message constructed with PID, SPM, SAC, and test segments");

            LogDeviceMessage(hl7Message + "\r\n", LogDirection.Out, Participant.Device);
            SendMessage(new EvaluatorMessageEventArgs(hl7Message, ""));
        }

        /// <summary>
        /// Splits FullMessage on EndOfLine and returns the first header segment split on '|'.
        /// Because MSH-1 is the separator itself, index n is MSH-(n+1) for n of 1 and above. When
        /// no header exists it throws NullReferenceException instead of returning null, and no
        /// caller here catches it.
        /// </summary>
        protected string[] GetRequestMSHArray()
        {
            string[] records = FullMessage.Split(new[] { EndOfLine }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var record in records)
            {
                if (GetRecordType(record) == HeaderRecordType)
                {
                    string[] mshArray = record.Split(new[] { '|' });
                    return mshArray;
                }
            }
            throw new NullReferenceException("Can't find MSH header");
        }


        /// <summary>
        /// Runs the same scan for the first QPD; here index n is QPD-n. Each builder calls this
        /// again rather than caching the array.
        /// </summary>
        protected string[] GetRequestQPDArray()
        {
            string[] records = FullMessage.Split(new[] { EndOfLine }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var record in records)
            {
                if (GetRecordType(record) == QueryParameterDefinitionRecordType)
                {
                    string[] qpdArray = record.Split(new[] { '|' });
                    return qpdArray;
                }
            }
            throw new NullReferenceException("Can't find QPD segment");
        }

        /// <summary>
        /// Maps a LIS sample type name to a coded specimen type. A match is case-sensitive and
        /// exact, and unknown names fall back to FLD.
        /// </summary>
        protected static string GetSampleType(LisOrder order, string defaultSampleType)
        {
            // A non-empty order.SampleType wins, so the test-level type is used only when the
            // order has none.
            string sampleType = String.IsNullOrEmpty(order.SampleType) ? defaultSampleType : order.SampleType;
            switch (sampleType)
            {
                // Serum and Plasma both map to the same code.
                case "Serum":
                    return "SERPLAS^^99ROC";
                case "Plasma":
                    return "SERPLAS^^99ROC";
                case "Urine":
                    return "UR^^HL70487";
                case "CSF":
                    return "CSF^^HL70487";
                case "Suprnt":
                    return "SUPN^^99ROC";
                case "Whole blood":
                    return "WB^^HL70487";
                default:
                    return "FLD^^HL70487";
            }
        }

        /// <summary>
        /// Returns the trimmed SPM-2 of the first SPM up to its first '&amp;', so
        /// 'SPM|1|12345&amp;BARCODE|...' gives '12345'. As in the query variant, '-' means parsing
        /// threw and an empty string means no SPM was found.
        /// </summary>
        protected override string GetOrderSampleNumber(string Message)
        {
            LogVerbose(VerboseCategory.OrderRequest, "CobasPure - Extracting sample number from SPM segment");

            try
            {
                string[] records = Message.Split(new[] { EndOfLine }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var record in records)
                {
                    if (GetRecordType(record) == SpecimenSegmentRecordType)
                    {
                        string sampleNumber = (record.Split(new[] { '|' }))[2].Split("&")[0];
                        LogVerboseParsing(SpecimenSegmentRecordType, "Field2_Component0_SampleNumber", sampleNumber.Trim());
                        LogVerbose(VerboseCategory.OrderRequest, $"Sample number extracted: {sampleNumber.Trim()}");
                        return sampleNumber.Trim();
                    }
                }
                LogVerbose(VerboseCategory.ValidationCheck, "SPM segment not found in message");
            }
            catch (Exception ex)
            {
                LogVerbose(VerboseCategory.ErrorRecovery, $"Error extracting sample number: {ex.Message} - returning '-'");
                return "-";
            }
            return "";
        }

        /// <summary>
        /// Reads OBX-2 as the value type, OBX-3 split on '^' as the code, and OBX-5 as the value.
        /// Example: 'OBX|1|NM|1234^^99ROC||5.6' passes with three components and sends code '1234'
        /// and value '5.6' on. A segment with fewer than six elements throws
        /// IndexOutOfRangeException, which is not caught here.
        /// </summary>
        protected override Result GetResult(string segment)
        {
            LogVerbose(VerboseCategory.ResultProcessing, "CobasPure - Extracting result from OBX segment");

            var obxArray = segment.Split(new[] { '|' });
            var testCode = obxArray[3].Split(new[] { '^' });
            // Only numeric OBX values are saved. A non-empty fourth component of OBX-3 marks raw
            // data, which is skipped. A missing fourth component counts as empty.
            if (obxArray[2] == "NM" && (testCode.Length <= 3 || String.IsNullOrEmpty(testCode[3])))
            {
                string analyteCode = testCode[0];
                string value = obxArray[5];

                LogVerboseParsing(ObservationResultRecordType, "Field3_Component0_TestCode", analyteCode);
                LogVerboseParsing(ObservationResultRecordType, "Field5_ResultValue", value);

                // The HL7 null and the asterisk string are treated as no value, so
                // ProcessDeviceResult is never called for them.
                if (value == "\"\"" || value == "*******")
                {
                    LogVerbose(VerboseCategory.ValidationCheck, $"Result value is empty or suppressed ('{value}') - skipping");
                    return new Result();
                }

                // Only the first component of OBX-3 is passed, as the test code with an empty
                // subtest code.
                var result = ProcessDeviceResult(analyteCode, value, BarCode, "");

                LogVerbose(VerboseCategory.ResultProcessing, $"Result processed: TestCode={result.LisTestCode}, CanSave={result.CanSave}");

                return result;
            }
            else
            {
                LogVerbose(VerboseCategory.ValidationCheck, $"Result skipped: Type={obxArray[2]}, Component3={(testCode.Length > 3 ? testCode[3] : "N/A")} (not numeric or is raw data)");
            }

            return new Result();
        }

        /// <summary>
        /// Appends the standard offset of the named system zone to the given local time.
        /// BaseUtcOffset ignores daylight saving, so the suffix stays the same all year. Hours and
        /// minutes are formatted from absolute values with the sign taken once: -05:30 gives
        /// '-0530' and +02:00 gives '+0200'. FindSystemTimeZoneById throws if the host does not
        /// know the id.
        /// </summary>
        private static string DateTimeFormatted(DateTime date)
        {
            TimeSpan utcOffset = TimeZoneInfo.FindSystemTimeZoneById("Jordan Standard Time").BaseUtcOffset;
            string timeZone = (utcOffset < TimeSpan.Zero ? "-" : "+") +
                              $"{Math.Abs(utcOffset.Hours):00}{Math.Abs(utcOffset.Minutes):00}";
            return date.ToString("yyyyMMddHHmmss") + timeZone;
        }

        /// <summary>
        /// Splits on single spaces and always yields five comma-joined parts, each cut to 30
        /// characters, so 'Ann Marie Lee' gives 'Ann,Marie,Lee,,'. Parts past the fifth are
        /// dropped, and consecutive spaces produce empty parts.
        /// </summary>
        private static string NameFormat(string name)
        {
            string[] nameArray = name.Split(' ');
            string[] newNameArray = new string[5];
            for (int i = 0; i < 5; i++)
            {
                if (i < nameArray.Length)
                {
                    newNameArray[i] = nameArray[i].Length > 30 ? nameArray[i].Substring(0, 30) : nameArray[i];
                }
                else
                {
                    newNameArray[i] = string.Empty;
                }
            }
            return string.Join(",", newNameArray);
        }
    }
}
