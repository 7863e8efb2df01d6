/*
 * Adapts the shared HL7 evaluator to a Rayto coagulation analyzer that reports PT and INR.
 * Incoming messages are split into segments on EndOfLine. MSH decides whether the results are
 * sample, calibration or QC, the first OBR supplies the result sample number, and the first ORC
 * supplies the query sample number. GetResults walks every OBX, turns each one into up to two
 * Result objects through GetResultAsArray and ProcessDeviceResult, and keeps only saveable ones as
 * LisResult entries tagged with BarCode. Replies are an MSH plus MSA acknowledgement for result
 * messages and an ORR^O02 order response, each framed by vt and fs plus cr and echoing
 * RequestMessageControlID.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PelreTo.DatabaseLayer.Models;
using PelreTo.Enums.Logging;
using PelreTo.Enums.Protocol;
using PelreTo.LisLayer.Models;
using PelreTo.LisLayer.Models.LIS;
using PelreTo.Models;
using PelreTo.Models.AppEventArgs;

namespace PelreTo.Evaluators.HL7.RaytoLife
{
    /// <summary>
    /// Rayto RAT - Coagulation analysis evaluator (PT/INR)
    /// Device: RaytoRAT | Version: v2.3.1
    /// </summary>
    public class RaytoRAT : HL7
    {
        /// <summary>
        /// Besides the query indicator, this constructor sets the ACK and result message-type
        /// indicators for the base class, plus the device identity copied into outgoing MSH
        /// segments.
        /// </summary>
        public RaytoRAT(Analyzer analyzer) : base(analyzer)
        {
            QueryMessageTypeIndicator = "ORM^O01";
            QueryMessageAckTypeIndicator = "ACK^R01";
            ResultMessageTypeIndicator = "ORU^R01";
            DeviceName = "RaytoRAT";
            VersionID = "2.3.1";
            CharacterSet = "UNICODE";
            
            LogVerbose(VerboseCategory.SessionLifecycle, 
                "Rayto RAT evaluator initialized (HL7 v2.3.1, PT/INR coagulation analyzer)");
        }
        
        // Used in recieve message
        /// <summary>
        /// Verifying the resulttype of message to understand whether the message contains results or not
        /// </summary>
        /// <param name="Message">result message</param>
        /// <returns>type of the result message</returns>
        protected override ResultType GetResultType(string Message)
        {
            LogVerbose(VerboseCategory.DataParsing,
                $"Rayto RAT - Determining result type from MSH segment");
            
            // Sample is the starting value, kept when no MSH is present or its flag is not
            // recognised.
            ResultType resultType = ResultType.Sample;

            string[] Records = Message.Split(new string[] { EndOfLine }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string record in Records)
            {
                if (GetRecordType(record) == HeaderRecordType)
                {
                    var MSHparts = record.Split('|');
                    // Index 15 of the MSH split is the flag; for example, a "2" at that index
                    // gives QC, while a header of only 10 parts is read as "0" and gives Sample.
                    var MSH15 = MSHparts.Length > 15 ? MSHparts[15] : "0";
                    
                    LogVerboseParsing(HeaderRecordType, "Field15_ResultType", MSH15);
                    
                    // A value other than empty, "0", "1" or "2" does not break the loop, so the
                    // Sample default stands unless a later MSH segment matches.
                    if (MSH15 == "0" || MSH15 == "")
                    {
                        resultType = ResultType.Sample;
                        LogVerbose(VerboseCategory.ValidationCheck,
                            $"Result type detected: Sample (Field15=0 or empty)");
                        break;
                    }
                    else if (MSH15 == "1")
                    {
                        resultType = ResultType.Calibration;
                        LogVerbose(VerboseCategory.ValidationCheck,
                            $"Result type detected: Calibration (Field15=1) - will be ignored");
                        break;
                    }
                    else if (MSH15 == "2")
                    {
                        resultType = ResultType.QC;
                        LogVerbose(VerboseCategory.ValidationCheck,
                            $"Result type detected: QC (Field15=2) - will be ignored");
                        break;
                    }
                }
            }

            return resultType;
        }

        /// <summary>
        /// The result sample number is taken from the first OBR segment, not from PID.
        /// </summary>
        protected override string GetOrderSampleNumber(string Message)
        {
            LogVerbose(VerboseCategory.DataParsing,
                $"Rayto RAT - Extracting sample number from OBR segment");
            
            try
            {
                var records = Message.Split(new[] { EndOfLine }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string record in records)
                {
                    if (GetRecordType(record) == ObservationRequestRecordType)
                    {
                        // OBR|1|S42|... gives "S42"; an OBR with fewer than three parts throws
                        // here, and the catch returns "-".
                        string sampleNumber = record.Split('|')[2];
                        LogVerboseParsing(ObservationRequestRecordType, "Field2_PlacerOrderNumber", sampleNumber);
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
                    $"Failed to extract sample number from OBR: {ex.Message}");
                return "-";
            }
            
            LogVerbose(VerboseCategory.ErrorRecovery,
                $"OBR segment not found - returning empty sample number");
            // An empty string means no OBR was found, as opposed to "-" for a parse failure.
            return "";
        }

        protected override string GetQuerySampleNumber(string Message)
        {
            LogVerbose(VerboseCategory.OrderRequest,
                $"Rayto RAT - Extracting query sample number from ORC segment");
            
            try
            {
                var records = Message.Split(new[] { EndOfLine }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string record in records)
                {
                    if (GetRecordType(record) == CommonOrderRecordType)
                    {
                        // Split index 3 of the first ORC, trimmed; for example, ORC|NW|P1| S9
                        // gives "S9".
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
            // Rayto RAT - Uses base HL7 ACK format (MSH + MSA segments only)
            // NO PID or OBR segments in the acknowledgement

            string msgDateTime = DateTime.Now.ToString("yyyyMMddHHmmss");
            
            // Only result messages are acknowledged; other request types get no reply from this
            // method.
            if (RequestType == RequestType.Result)
            {
                // Echoes RequestMessageControlID so the ACK refers to the received message; the
                // empty fields keep CharacterSet at its fixed position in the header.
                string responsePart = vt + "MSH|^~\\&|host|" +
                                     "|" + DeviceName + "|" +
                                     "|" + msgDateTime + "|" +
                                     "|ACK^R01" +
                                     "|" + RequestMessageControlID +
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
                    // The error form sets AE and places 204 at split index 6 of MSA, where the
                    // success form leaves it empty.
                    responsePart += "MSA|AE|" + RequestMessageControlID +
                                   "||||204|" + cr; // Error acknowledgement (with error code 204)
                }

                responsePart += fs + cr;

                // The trailing \r\n is added to the logged text only.
                LogDeviceMessage(responsePart + "\r\n", LogDirection.Out, Participant.Device);
                SendMessage(new EvaluatorMessageEventArgs(responsePart, ""));
            }
        }

        /// <summary>
        /// Builds the reply as one string in the segment order MSH, MSA, PID, ORC, OBR and sends it
        /// in a single SendMessage call.
        /// </summary>
        protected override void SendOrder(string message, LisOrder order, List<TestData> orderTests)
        {
            LogVerbose(VerboseCategory.DataSending,
                $"Rayto RAT - Building ORR^O02 order response for sample {order.SampleNumber}");
            
            // Advances the inherited control counter; the header below echoes
            // RequestMessageControlID rather than this counter.
            MessageControlID++;
            string msgDateTime = DateTime.Now.ToString("yyyyMMddHHmmss");
            
            LogVerbose(VerboseCategory.DataSending,
                $"Building segments: MSH, MSA, PID, ORC, OBR");
            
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
                $"MSH segment built - ORR^O02 order response");
            
            // The order response is always accepted with AA.
            responsePart += "MSA|AA|" + RequestMessageControlID + "|||||" + cr;

            LogVerbose(VerboseCategory.DataSending,
                $"MSA segment built - message acknowledgment");
            
            // PID and ORC are each followed by a trailing cr so every segment stays separate.
            responsePart += GetPIDRecord(order) + cr;

            LogVerbose(VerboseCategory.DataSending,
                $"PID segment built - PatientID={order.Patient.ID}");
            
            responsePart += GetORCRecord(order) + cr;

            LogVerbose(VerboseCategory.DataSending,
                $"ORC segment built - SampleNumber={order.SampleNumber}");
            
            // Fixed OBR with set ID 1 and status W; no order-specific data is inserted.
            responsePart += "OBR|1|||||||||||||||||||||||||W||||||||||||||||||||||" + cr;

            LogVerbose(VerboseCategory.DataSending,
                $"OBR segment built - status=W (work)");
            
            responsePart += fs + cr;

            LogVerbose(VerboseCategory.DataSending,
                $"Order response complete ({responsePart.Length} bytes)");

            LogDeviceMessage(responsePart + "\r\n", LogDirection.Out, Participant.Device);
            SendMessage(new EvaluatorMessageEventArgs(responsePart, ""));
        }

        /// <summary>
        /// Returns PID without a trailing cr, which SendOrder appends; the method is virtual so a
        /// derived evaluator can change the layout.
        /// </summary>
        protected virtual string GetPIDRecord(LisOrder order)
        {
            var patient = order.Patient;

            // Patient name must not be longer than 48.
            var PatientName = patient.Name.Length > 48 ? patient.Name.Substring(0, 48) : patient.Name;

            // The name sits at split index 5 after truncation to 48 characters (a 60-character
            // name keeps its first 48), and age and its unit are joined with no separator at index
            // 15.
            return $"PID|1|{patient.ID}|||{PatientName}||{patient.DateOfBirth}|{patient.Sex}|||||||{patient.Age}{patient.AgeUnit}||||||||||||||||";
        }

        protected virtual string GetORCRecord(LisOrder order)
        {
            // The sample number sits at split index 2, after the AF control value.
            return  $"ORC|AF|{order.SampleNumber}|||"; 
        }
        
        /// <summary>
        /// Get result related to you device
        /// </summary>
        /// <param name="Message">Result message</param>
        /// <returns>PelreTo result</returns>
        protected override List<LisResult> GetResults(string Message)
        {
            // Collects LisResult entries across every OBX segment; other segment types are
            // skipped.
            var results = new List<LisResult>();
            string[] records = Message.Split(new[] { EndOfLine }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string record in records)
            {
                if (GetRecordType(record) == ObservationResultRecordType)
                {
                    try
                    {
                        // Each OBX yields PT and INR, one real result plus a placeholder, or an
                        // empty array on bad input, in which case nothing is added.
                        var Results = GetResultAsArray(record);

                        foreach (var r in Results)
                        {

                            // Only non-null, valued and saveable results are passed on; the
                            // placeholder built with CanSave false falls to the ignored branch.
                            if (r != null && r.ResultValue != null && r.CanSave)
                            {

                                // SampleNumber comes from the inherited BarCode, not from the OBX,
                                // so every result in the message shares it; the test codes are the
                                // LIS codes held on each Result returned by ProcessDeviceResult.
                                var result = new LisResult()
                                {
                                    SampleNumber = BarCode,
                                    TestCode = r.LisTestCode,
                                    SubTestCode = r.LisSubTestCode,
                                    Result = r.ResultValue,
                                };
                                results.Add(result);
                                LogTestResult(r.DeviceTestCode ?? "", r.TestName, r.ResultValue, "", r.DeviceSubTestCode);
                            }
                            else
                            {
                                // The reason is "empty value" when the value is null or empty and
                                // "not mapped" otherwise, which also covers valued results with
                                // CanSave false; the null-conditional reads keep a null entry from
                                // throwing here.
                                string reason = string.IsNullOrEmpty(r?.ResultValue) ? "empty value" : "not mapped";
                                LogTestIgnored(r?.DeviceTestCode ?? "", r?.TestName ?? "", reason, r?.DeviceSubTestCode ?? "", r?.ResultValue ?? "");
                            }
                        }
                        
                    }
                    catch (Exception ex)
                    {
                        // A failure in one OBX is logged and the loop moves on, so other segments
                        // still yield results.
                        LogMonitorError($"Result processing error: {ex.Message}");
                    }
                }
            }
            return results;
        }
        
        /// <summary>
        /// Convert the device result string to LIS result
        /// </summary>
        /// <param name="record">OBX record for processing</param>
        /// <returns>LIS result</returns>
        protected PelreTo.Models.Result[] GetResultAsArray(string record)
        {
            LogVerbose(VerboseCategory.ResultProcessing,
                $"Rayto RAT - Parsing OBX result (dual-result processing)");
            
            try
            {
                // OBX|1|NM|PT^^^Blood Coagulation|PT=13.2^IPT=10.0|⏎
                // OBX|1|NM|INR^^^Blood Coagulation|11.1=1.2|pg|⏎
                // OBX|1|NM|PT^^^Blood Coagulation|PT=13.2^INR=1.2|⏎
                // OBX|1|NM|INR^^^Blood Coagulation|INR=1.1|pg|⏎
                // OBX|1|NM|PT^^^Blood Coagulation|PT=13.2^IPT=10.0|⏎
                // OBX|1|NM|INR^^^Blood Coagulation|INR=1.1|pg|⏎
                // OBX|1|FT|TEST^^^Blood Coagulation|PT^(-)^^INR^(-)|
                // OBX|1|TX|SPECIMEN^^^Blood Coagulation|^^****************|
                // OBX|1|TX|TEST^^^Blood Coagulation|PT^(-)^^INR^(-)|⏎
                // OBX|1|TX|STAT^^^Blood Coagulation|  ^^INVALID|⏎
                // OBX|1|TX|TEST^^^Blood Coagulation|PT^(-)^^INR^(-)|⏎
                // OBX|1|TX|SPECIMEN^^^Blood Coagulation|^^****************|⏎
                // OBX|1|TX|PLOT^^^Blood Coagulation|820^0.211580,510^0.161355,980^0.028499,778^0.178160,379^0.143073,129^0.142340,347^0.130579,858^0.012984,|⏎
                // OBX|1|TX|PLOT^^^Blood Coagulation|9520^0.071630,6494^0.147162,5510^0.162142,4469^0.027773,3572^0.096291,2890^0.094556,2283^0.051637,1802^0.072092,|⏎

                var records = record.Split('|');    // Array of the records
                // On both successful paths both slots get filled: either PT and INR, or one result
                // and a non-saveable placeholder.
                var results = new Models.Result[2];         // Result array
                // At least six parts are required because split indexes 4 and 5 are read below.
                if (records.Length < 6)
                {
                    LogVerbose(VerboseCategory.ValidationCheck,
                        $"Short record: {records.Length} fields (expected >= 6)");
                    LogMonitorError($"Invalid record format: {records.Length} fields (expected >= 6)");
                    return Array.Empty<Models.Result>();
                }
                
                LogVerboseParsing(ObservationResultRecordType, "Field2_ValueType", records[2]);
                LogVerboseParsing(ObservationResultRecordType, "Field4_TestIdentifier", records[4]);
                LogVerboseParsing(ObservationResultRecordType, "Field5_ResultValue", records[5]);
                
                // This branch is taken only when split index 4 is exactly "PT"; the value field at
                // index 5 then carries both results separated by '^'.
                if (records[4] == "PT")
                {
                    // Processing PT for PT and INR result
                    // Need to return the LIS TEST CODE, LIS SUBTEST CODE and the RESULT VALUE.
                    
                    LogVerbose(VerboseCategory.ResultProcessing,
                        $"PT test detected - extracting PT and INR dual results");
                    
                    var TestID = "PT";
                    // For example, a value field of "13.2^1.2" gives PT "13.2" here and INR "1.2"
                    // below; with no '^' the read of component 1 throws and the catch returns an
                    // empty array.
                    var resultValue = records[5].Split('^')[0];     // split via '^' because result value separated by '^'  
                    
                    LogVerbose(VerboseCategory.ResultProcessing,
                        $"PT result extracted: {resultValue}");
                    
                    // The device test codes "PT" and "INR" are passed explicitly with empty
                    // sub-test codes, so each result is looked up by test code alone.
                    results[0] = ProcessDeviceResult(TestID, resultValue, "", "");  // First result is the PT

                    TestID = "INR";
                    resultValue = records[5].Split('^')[1];     // split via '^' because result value separated by '^'  

                    LogVerbose(VerboseCategory.ResultProcessing,
                        $"INR result extracted: {resultValue}");
                    
                    results[1] = ProcessDeviceResult(TestID, resultValue, "", "");  // Second result is the INR result.
                    
                    LogVerbose(VerboseCategory.ResultProcessing,
                        $"Dual results processed: PT and INR");
                }
                else if (records[2] == "NM")
                {
                    // Processing PT or INR.
                    // Need to return the LIS TEST CODE, LIS SUB TEST CODE and the RESULT VALUE.

                    var deviceTestID = records[4];
                    var deviceSubTestID = "";
                    // The device test code is split index 4 taken whole, and no sub-test code is
                    // used.
                    var resultValue = records[5];

                    LogVerbose(VerboseCategory.ResultProcessing,
                        $"Numeric result detected: TestCode={deviceTestID}, Value={resultValue}");

                    // For a compound value the second component is kept, so "13.2^10.0" becomes
                    // "10.0"; a value without '^' is used as it is.
                    if (resultValue.Contains('^'))
                    {
                        LogVerbose(VerboseCategory.DataParsing,
                            $"Multi-component result detected (separated by ^)");
                        
                        var parts = resultValue.Split('^');
                        if (parts.Length >= 2)
                        {
                            var oldResult = resultValue;
                            resultValue = parts[1];
                            
                            LogVerbose(VerboseCategory.DataParsing,
                                $"Extracted component 1: '{oldResult}' → '{resultValue}'");
                        }
                    }
                    results[0] = ProcessDeviceResult(deviceTestID, resultValue, "", ""); // Return the actual result in the = device result
                    // A placeholder with CanSave false keeps the array at two entries; GetResults
                    // skips it and logs it as ignored.
                    results[1] = new() { CanSave = false };      // Return black result
                    
                    LogVerbose(VerboseCategory.ResultProcessing,
                        $"Single result processed: {deviceTestID}={resultValue}");
                }
                else
                {
                    // Types other than NM, such as TX or FT, reach this point unless index 4 is
                    // "PT", and they return an empty array, so GetResults adds nothing for them.
                    LogVerbose(VerboseCategory.ValidationCheck,
                        $"Unknown value type: '{records[2]}' - skipping");
                    
                    LogMonitorError($"Unknown value type: {records[2]}");
                    return Array.Empty<Models.Result>();
                }
                
                return results;
            }
            catch (Exception ex)
            {
                LogVerbose(VerboseCategory.ErrorRecovery,
                    $"Result parsing error: {ex.Message}");
                
                LogMonitorError($"Result parsing error: {ex.Message}");
                // Any exception during parsing, including a missing '^' component, is logged and
                // yields an empty array instead of propagating to GetResults.
                return Array.Empty<Models.Result>();
            }
        }

    }
}
