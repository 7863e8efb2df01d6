/*
 * Adapts the shared HL7 evaluator to a Rayto hematology analyzer by overriding how incoming
 * messages are read and how replies are built. Incoming text is split into segments on EndOfLine.
 * MSH decides whether the results are sample, calibration or QC, the first PID supplies the result
 * sample number, and the first ORC supplies the query sample number. Each NM-typed OBX becomes one
 * Result through ProcessDeviceResult. Outgoing ACK and ORR^O02 messages are assembled as strings
 * framed by vt at the start and fs plus cr at the end, echo RequestMessageControlID from the
 * message being answered, and are both logged and raised through SendMessage.
 */
using PelreTo.Enums.Logging;
using PelreTo.LisLayer.Models;
using PelreTo.Models.AppEventArgs;
using System;
using System.Collections.Generic;
using MedProtocol = PelreTo.Enums.Protocol;

namespace PelreTo.Evaluators.HL7.RaytoLife
{
    /// <summary>
    /// Rayto Hematology analysis evaluator
    /// Device: Rayto | Version: v2.3.1
    /// </summary>
    public class RaytoHematology : HL7, IGroupResultSupport
    {
        /// <summary>
        /// Sets the identity the base class and the reply builders use: ORM^O01 marks an incoming
        /// query, and DeviceName, VersionID and CharacterSet are copied into every MSH segment this
        /// class sends.
        /// </summary>
        public RaytoHematology(DatabaseLayer.Models.Analyzer analyzer) : base(analyzer)
        {
            QueryMessageTypeIndicator = "ORM^O01";
            DeviceName = "Rayto";
            VersionID = "2.3.1";
            CharacterSet = "UNICODE";
            
            LogVerbose(VerboseCategory.SessionLifecycle, 
                "Rayto Hematology evaluator initialized (HL7 v2.3.1)");
        }
        
        // Used in recieve message
        protected override string GetHeaderMessageType(string HeaderSegment)
        {
            // Returns index 8 of a split on '|'. Because "MSH" sits at index 0 and the separator
            // is field 1, this is the message type field.
            // Returns an empty string when the header has fewer than 9 parts.
            var headerParts = HeaderSegment.Split('|');
            return headerParts.Length > 8 ? headerParts[8] : "";
        }
        /// <summary>
        /// Verifying the resulttype of message to understand whether the message contains results or not
        /// </summary>
        /// <param name="Message">result message</param>
        /// <returns>type of the result message</returns>
        protected override MedProtocol.ResultType GetResultType(string Message)
        {
            LogVerbose(VerboseCategory.DataParsing,
                $"Rayto Hematology - Determining result type from MSH segment");
            
            // Sample is the starting value, so a message with no MSH, an MSH shorter than 16
            // parts, or an unrecognised flag is treated as patient results.
            MedProtocol.ResultType resultType = MedProtocol.ResultType.Sample;

            string[] Records = Message.Split(new string[] { EndOfLine }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string record in Records)
            {
                if (GetRecordType(record) == HeaderRecordType)
                {
                    var MSHparts = record.Split('|');
                    // Split index 15 holds the result-kind flag, and a missing index is read as
                    // "0"; for example, a header that splits into 12 parts yields "0", which gives
                    // Sample.
                    var MSH15 = MSHparts.Length > 15 ? MSHparts[15] : "0";
                    
                    LogVerboseParsing(HeaderRecordType, "Field15_ResultType", MSH15);
                    
                    // Only empty, "0", "1" and "2" stop the loop; any other value leaves the
                    // Sample default in place and the scan moves on to any later MSH segment.
                    if (MSH15 == "0" || MSH15 == "")
                    {
                        resultType = MedProtocol.ResultType.Sample;
                        LogVerbose(VerboseCategory.ValidationCheck,
                            $"Result type detected: Sample (Field15=0 or empty)");
                        break;
                    }
                    else if (MSH15 == "1")
                    {
                        resultType = MedProtocol.ResultType.Calibration;
                        LogVerbose(VerboseCategory.ValidationCheck,
                            $"Result type detected: Calibration (Field15=1) - will be ignored");
                        break;
                    }
                    else if (MSH15 == "2")
                    {
                        resultType = MedProtocol.ResultType.QC;
                        LogVerbose(VerboseCategory.ValidationCheck,
                            $"Result type detected: QC (Field15=2) - will be ignored");
                        break;
                    }
                }
            }

            return resultType;
        }

        /// <summary>
        /// Scans segments in order and returns the trimmed split index 2 of the first PID segment,
        /// which for this analyzer carries the sample number of the results.
        /// </summary>
        protected override string GetOrderSampleNumber(string Message)
        {
            LogVerbose(VerboseCategory.DataParsing,
                $"Rayto Hematology - Extracting sample number from PID segment");
            
            try
            {
                // Empty pieces are dropped, so a trailing EndOfLine does not produce a blank
                // segment.
                var records = Message.Split(new[] { EndOfLine }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string record in records)
                {
                    if (GetRecordType(record) == PatientIdentificationRecordType)
                    {
                        // A PID with fewer than three parts throws IndexOutOfRange here, and the
                        // catch turns that into "-".
                        string sampleNumber = record.Split('|')[2];
                        LogVerboseParsing(PatientIdentificationRecordType, "Field2_PatientID", sampleNumber);
                        string result = sampleNumber.Trim();
                        LogVerbose(VerboseCategory.DataParsing,
                            $"Sample number extracted: {result}");
                        return result;
                    }
                }
            }
            catch (Exception ex)
            {
                LogVerbose(VerboseCategory.ErrorRecovery,
                    $"Failed to extract sample number from PID: {ex.Message}");
                // "-" marks a parse failure, distinct from the empty string returned when no PID
                // segment exists at all.
                return "-";
            }
            
            LogVerbose(VerboseCategory.ErrorRecovery,
                $"PID segment not found - returning empty sample number");
            return "";
        }

        /// <summary>
        /// For order queries the sample number comes from the first ORC segment instead of PID.
        /// </summary>
        protected override string GetQuerySampleNumber(string Message)
        {
            LogVerbose(VerboseCategory.OrderRequest,
                $"Rayto Hematology - Extracting query sample number from ORC segment");
            
            try
            {
                var records = Message.Split(new[] { EndOfLine }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string record in records)
                {
                    if (GetRecordType(record) == CommonOrderRecordType)
                    {
                        // Reads split index 3 of the first ORC, trimmed; for example, ORC|NW|A1|
                        // S123 gives "S123". An ORC with too few parts falls to the catch and
                        // returns "-".
                        string sampleNumber = record.Split('|')[3];
                        LogVerboseParsing(CommonOrderRecordType, "Field3_FillerOrderNumber", sampleNumber);
                        string result = sampleNumber.Trim();
                        LogVerbose(VerboseCategory.OrderRequest,
                            $"Query sample number extracted: {result}");
                        return result;
                    }
                }
            }
            catch (Exception ex)
            {
                LogVerbose(VerboseCategory.ErrorRecovery,
                    $"Failed to extract query sample number from ORC: {ex.Message}");
                return "-";
            }
            
            LogVerbose(VerboseCategory.ErrorRecovery,
                $"ORC segment not found - returning empty sample number");
            return "";
        }

        /// <summary>
        /// Send Ack to device when result arrived .
        /// Only send Ack when request type is Result.
        /// </summary>
        /// <param name="isOk"></param>
        protected override void SendAck(bool isOk = true)
        {
            // Rayto Hematology - Uses base HL7 ACK format (MSH + MSA segments only)
            // NO PID or OBR segments in the acknowledgement

            string msgDateTime = DateTime.Now.ToString("yyyyMMddHHmmss");
            
            // Acknowledgements go out only for result messages; for any other RequestType this
            // method sends nothing.
            if (RequestType == MedProtocol.RequestType.Result)
            {
                // The header echoes RequestMessageControlID, the control ID of the message being
                // answered, so the ACK refers to it. DeviceName sits in the receiving-application
                // position, and the run of empty fields keeps CharacterSet at its fixed place.
                string responsePart = vt + "MSH|^~\\&|host|" +
                                     "|" + DeviceName + "|" +
                                     "|" + msgDateTime + "|" +
                                     "|ACK^R01" +
                                     "|" + RequestMessageControlID + // Hematology uses RequestMessageControlID
                                     "|P|" + VersionID +
                                     "||" + // ForceChar
                                     "|" + // AcceptChar
                                     "|" + // AppChar
                                     "|" + // CountryCode
                                     "|" + CharacterSet +
                                     "||" + // LangID
                                     "|" +
                                     cr; // No PID or OBR for simple ACK

                if (isOk)
                {
                    responsePart += "MSA|AA|" + RequestMessageControlID +
                                   "|||||" + cr; // Success acknowledgement (no error code)
                }
                else
                {
                    // The error form uses AE and puts 204 at split index 6 of MSA, where the
                    // success form leaves that part empty.
                    responsePart += "MSA|AE|" + RequestMessageControlID +
                                   "||||204|" + cr; // Error acknowledgement (with error code 204)
                }

                // fs followed by cr closes the block opened by the leading vt.
                responsePart += fs + cr;

                // The extra \r\n goes only into the logged copy, not into the text passed to
                // SendMessage.
                LogDeviceMessage(responsePart + "\r\n", LogDirection.Out, Participant.Device);
                SendMessage(new EvaluatorMessageEventArgs(responsePart, ""));
            }
        }

        /// <summary>
        /// Builds the whole reply as one string and sends it in a single SendMessage call;
        /// order.Patient is read both by the log line and by GetPIDRecord.
        /// </summary>
        protected override void SendOrder(string message, LisOrder order, List<DatabaseLayer.Models.TestData> orderTests)
        {
            LogVerbose(VerboseCategory.DataSending,
                $"Rayto Hematology - Building ORR^O02 order response for {orderTests.Count} tests");
            
            // Advances the control counter inherited from the base class; the header below still
            // echoes RequestMessageControlID from the query being answered.
            MessageControlID++;
            string msgDateTime = DateTime.Now.ToString("yyyyMMddHHmmss");
            
            LogVerbose(VerboseCategory.DataSending,
                $"Building MSH segment - ORR^O02 message header");
            
            string responsePart = vt + "MSH|^~\\&|host|" +
                                  "|" + DeviceName + "|" +
                                  "|" + msgDateTime + "|" +
                                  "|ORR^O02" +
                                  "|" + RequestMessageControlID +
                                  "|P|" + VersionID +
                                  "||" + // ForceChar
                                  "|" + // AcceptChar
                                  "|" + // AppChar
                                  "|" + // CountryCode
                                  "|" + CharacterSet +
                                  "||" + // LangID
                                  "|" +
                                  cr;

            LogVerbose(VerboseCategory.DataSending,
                $"Building MSA segment - message acknowledgment");
            
            // The order response always acknowledges with AA; unlike SendAck it has no error form.
            responsePart += "MSA|AA|" + RequestMessageControlID + "|||||" + cr;

            LogVerbose(VerboseCategory.DataSending,
                $"Building PID segment - patient info (PatientID={order.Patient.ID})");
            
            // Segment order is fixed: MSH, MSA, PID, ORC, OBR. GetPIDRecord and GetORCRecord
            // supply their segments without a trailing cr, so a cr is appended after each of them.
            responsePart += GetPIDRecord(order) + cr;

            LogVerbose(VerboseCategory.DataSending,
                $"Building ORC segment - order control (SampleNumber={order.SampleNumber})");
            
            responsePart += GetORCRecord(order) + cr;

            LogVerbose(VerboseCategory.DataSending,
                $"Building OBR segment - observation request (status=W for work)");
            
            // OBR is a fixed template carrying only set ID 1 and a W status, and nothing from
            // orderTests is written into it, so the test list only feeds the opening log message.
            responsePart += "OBR|1|||||||||||||||||||||||||W||||||||||||||||||||||" + cr;

            responsePart += fs + cr;

            LogVerbose(VerboseCategory.DataSending,
                $"Complete ORR^O02 order message built ({responsePart.Length} bytes)");

            LogDeviceMessage(responsePart + "\r\n", LogDirection.Out, Participant.Device);
            SendMessage(new EvaluatorMessageEventArgs(responsePart, ""));
            
            LogVerbose(VerboseCategory.DataSending,
                "Order response sent to Rayto Hematology device");
        }

        /// <summary>
        /// Returns PID without a trailing cr, which SendOrder appends; the method is virtual so a
        /// derived evaluator can change the patient layout while SendOrder keeps the segment order.
        /// </summary>
        protected virtual string GetPIDRecord(LisLayer.Models.LisOrder order)
        {
            var patient = order.Patient;

            // Patient name must not be longer than 48.
            var PatientName = patient.Name.Length > 48 ? patient.Name.Substring(0, 48) : patient.Name;

            // Patient ID lands at split index 2, the truncated name at 5, date of birth at 7 and
            // sex at 8; age and its unit are joined with no separator at index 15.
            return $"PID|1|{patient.ID}|||{PatientName}||{patient.DateOfBirth}|{patient.Sex}|||||||{patient.Age}{patient.AgeUnit}||||||||||||||||";
        }

        protected virtual string GetORCRecord(LisLayer.Models.LisOrder order)
        {
            // Places the sample number at split index 2 after the AF order-control value, whereas
            // incoming queries are read from split index 3 by GetQuerySampleNumber.
            return  $"ORC|AF|{order.SampleNumber}|||"; 
        }

        /// <summary>
        /// Convert the device result string to LIS result
        /// </summary>
        /// <param name="record">OBX record for processing</param>
        /// <returns>LIS result</returns>
        protected override Models.Result GetResult(string record)
        {
            LogVerbose(VerboseCategory.ResultProcessing,
                $"Rayto Hematology - Extracting result from OBX segment");
            
            // OBX|1|NM|MCH6^^^MCH6||28.3|pg||||R|||20050523111963|host
            // Result information:
            // 1 | NM | MCH6^^^MCH6 ||28.3| pg ||||R|||20050523111963|host
            //          |      |mark|station_name
            //          |timestamp  
            //    |data_type|measurement 

            var records = record.Split('|');
            LogVerboseParsing(ObservationResultRecordType, "Field2_ValueType", records.Length > 2 ? records[2] : "");

            // Only numeric (NM) observations become results; for the sample above, split index 3
            // "MCH6^^^MCH6" is the device code and index 5 "28.3" is the value.
            if (records[2] == "NM")
            {
                var SubTestID = records[3];
                var resultValue = records[5];

                LogVerboseParsing(ObservationResultRecordType, "Field3_SubTestCode", SubTestID);
                LogVerboseParsing(ObservationResultRecordType, "Field5_ResultValue", resultValue);
                LogVerbose(VerboseCategory.ResultProcessing,
                    $"Numeric result detected: SubTestCode={SubTestID}, Value={resultValue}");

                // The test ID stays empty and the whole field 3, components included (for example
                // "MCH6^^^MCH6"), is passed as the sub-test code to ProcessDeviceResult.
                var TestID = "";

                var result = ProcessDeviceResult(TestID, resultValue, "", SubTestID);
                
                LogVerbose(VerboseCategory.ResultProcessing,
                    $"Result processing complete: CanSave={result.CanSave}");

                return result;
            }

            LogVerbose(VerboseCategory.ValidationCheck,
                $"Non-numeric result type '{records[2]}' - skipping");

            // Non-numeric types such as text produce a new default Result instead of null.
            return new();
        }
    }
}
