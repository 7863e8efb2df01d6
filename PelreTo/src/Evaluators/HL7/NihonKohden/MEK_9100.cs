/*
 * Handles HL7 v2.5 traffic for the MEK-9100. It reads sample numbers from QPD and SAC segments,
 * decides between sample and QC from the SPM specimen type, and turns numeric OBX records into
 * results through test or sub-test routing. The QPD identifier is the only state carried between
 * calls: GetMessageExtraNeededData stores it from an incoming message, SendAck echoes it in the
 * QAK and QPD segments, and SetToIdleMode clears it, so it must be extracted before the
 * acknowledgment is built. Orders go out as a single OML^O33 message that holds every requested
 * test.
 */
using PelreTo.DatabaseLayer.Models;
using PelreTo.Enums.Logging;
using PelreTo.Enums.Protocol;
using PelreTo.LisLayer.Models;
using PelreTo.LisLayer.Models.LIS;
using PelreTo.Models;
using PelreTo.Models.AppEventArgs;

namespace PelreTo.Evaluators.HL7.NihonKohden;

/// <summary>
/// Evaluator for Nihon Kohden MEK-9100 analyzer using HL7 protocol.
/// Device: Nihon Kohden MEK-9100
/// Protocol: HL7 v2.5 with Group Result Support
/// Orders: sent as OML^O33 order messages
/// </summary>
public class MEK_9100 : HL7, IGroupResultSupport
{
    #region Device-Specific Properties

    /// <summary>
    /// Query Parameter Definition identifier for correlating ACK with QBP query.
    /// Extracted from QPD-1 field of incoming queries.
    /// </summary>
    private string QPDIdentifier = "";

    #endregion

    #region Constructor
    public MEK_9100(Analyzer analyzer) : base(analyzer)
    {
        // VersionID is written into field 12 of every MSH segment this class builds, both
        // acknowledgments and orders.
        VersionID = "2.5";
        ResultMessageTypeIndicator = "OUL^R22^OUL_R22";
        QueryMessageTypeIndicator = "QBP^Q11^QBP_Q11";
        HasResponse = false;

        LogVerbose(VerboseCategory.SessionLifecycle,
            "NihonKohden MEK-9100 evaluator initialized (HL7 v2.5, group result support enabled)");
    }
    #endregion

    #region Message Type & Sample Extraction

    /// <summary>
    /// Determines result type based on specimen type in SPM segment.
    /// Field11_Component0: "P" or empty = Sample, anything else = QC.
    /// </summary>
    protected override ResultType GetResultType(string Message)
    {
        LogVerbose(VerboseCategory.DataParsing, "MEK-9100 - Determining result type from SPM segment");

        // Sample is the default, so a message with no SPM segment is treated as a patient sample.
        ResultType resultType = ResultType.Sample;

        string[] lines = Message.Split(new[] { EndOfLine }, StringSplitOptions.RemoveEmptyEntries);

        foreach (string line in lines)
        {
            // Only the first SPM segment decides the outcome, because both branches below break
            // out of the loop.
            if (GetRecordType(line) == SpecimenSegmentRecordType)
            {
                string[] fields = line.Split('|');
                // Only the first '^' component of field 11 matters. For example,
                // "P^Patientspecimen^HL70369" yields "P" and therefore Sample, while "Q^..."
                // yields QC.
                string specimenType = fields[11].Split('^')[0];

                LogVerboseParsing(SpecimenSegmentRecordType, "Field11_Component0_SpecimenType", specimenType);

                // "P" or empty = Sample
                if (specimenType == "P" || specimenType == "")
                {
                    resultType = ResultType.Sample;
                    LogVerbose(VerboseCategory.ValidationCheck,
                        "Result type detected: Sample (Field11='P' or empty)");
                    break;
                }
                else
                {
                    resultType = ResultType.QC;
                    LogVerbose(VerboseCategory.ValidationCheck,
                        $"Result type detected: QC (Field11='{specimenType}' - not 'P')");
                    break;
                }
            }
        }

        return resultType;
    }

    /// <summary>
    /// Extracts query sample number from QPD segment Field3.
    /// Used for correlating sample records with QBP queries.
    /// </summary>
    protected override string GetQuerySampleNumber(string Message)
    {
        LogVerbose(VerboseCategory.OrderRequest, "MEK-9100 - Extracting query sample number from QPD segment");

        // The two failure cases return different values: a parsing exception returns "-", while a
        // message with no QPD segment returns "".
        try
        {
            string[] lines = Message.Split(new[] { EndOfLine }, StringSplitOptions.RemoveEmptyEntries);

            foreach (string line in lines)
            {
                if (GetRecordType(line) == QueryParameterDefinitionRecordType)
                {
                    string[] fields = line.Split('|');
                    string field3 = fields[3];

                    LogVerboseParsing(QueryParameterDefinitionRecordType, "Field3_UserParameters", field3);

                    // Field 3 is trimmed before it is returned, so padding sent by the device does
                    // not reach sample lookups.
                    string sampleNumber = field3.Trim();
                    LogVerbose(VerboseCategory.OrderRequest,
                        $"Query sample number extracted: {sampleNumber}");

                    return sampleNumber;
                }
            }
        }
        catch (Exception ex)
        {
            LogVerbose(VerboseCategory.ErrorRecovery,
                $"Failed to extract query sample number from QPD: {ex.Message}");
            return "-";
        }

        LogVerbose(VerboseCategory.ErrorRecovery, "QPD segment not found - returning empty sample number");
        return "";
    }

    /// <summary>
    /// Extracts order sample number from SAC segment Field3_ContainerID.
    /// </summary>
    protected override string GetOrderSampleNumber(string Message)
    {
        LogVerbose(VerboseCategory.DataParsing, "MEK-9100 - Extracting sample number from SAC segment");

        // Same pattern as the query lookup: "-" on an exception, "" when no SAC segment exists,
        // and otherwise the trimmed container ID from the first SAC segment.
        try
        {
            string[] lines = Message.Split(new[] { EndOfLine }, StringSplitOptions.RemoveEmptyEntries);

            foreach (string line in lines)
            {
                if (GetRecordType(line) == SpecimenContainerDetailRecordType)
                {
                    string[] fields = line.Split('|');
                    string field3 = fields[3];

                    LogVerboseParsing(SpecimenContainerDetailRecordType, "Field3_ContainerID", field3);

                    string sampleNumber = field3.Trim();
                    LogVerbose(VerboseCategory.DataParsing,
                        $"Sample number extracted: {sampleNumber}");

                    return sampleNumber;
                }
            }
        }
        catch (Exception ex)
        {
            LogVerbose(VerboseCategory.ErrorRecovery,
                $"Failed to extract sample number from SAC: {ex.Message}");
            return "-";
        }

        LogVerbose(VerboseCategory.ErrorRecovery, "SAC segment not found - returning empty sample number");
        return "";
    }

    #endregion

    #region Result Extraction

    /// <summary>
    /// Extracts result from OBX segment. Only processes numeric results (Field2_ValueType="NM").
    /// Field3_Component0 contains the device test code.
    /// Field5_ResultValue contains the numeric result.
    /// </summary>
    protected override Result GetResult(string record)
    {
        LogVerbose(VerboseCategory.ResultProcessing, "MEK-9100 - Extracting result from OBX segment");

        string[] fields = record.Split('|');
        // The length check keeps this log call from throwing on a short record, but the comparison
        // below still indexes field 2 directly.
        LogVerboseParsing(ObservationResultRecordType, "Field2_ValueType", fields.Length > 2 ? fields[2] : "");

        // Only process numeric results
        if (fields[2] == "NM")
        {
            string[] testCode = fields[3].Split('^');
            // Unlike the Nano5 layout, the device code here is the first '^' component (index 0)
            // of field 3.
            string deviceCode = testCode[0];
            string resultValue = fields[5];

            LogVerboseParsing(ObservationResultRecordType, "Field3_Component0_TestCode", deviceCode);
            LogVerboseParsing(ObservationResultRecordType, "Field5_ResultValue", resultValue);

            LogVerbose(VerboseCategory.ResultProcessing,
                $"Numeric result detected: TestCode={deviceCode}, Value={resultValue}");

            // Resolve test configuration for group-capable device
            LogVerbose(VerboseCategory.TestMapping,
                $"Resolving test configuration for device code '{deviceCode}' (group-capable device)");

            TestData test = ResolveTestForGroupCapableDevice(deviceCode, BarCode);

            // An unconfigured code returns a result marked not to be saved, after it is logged as
            // ignored with its value.
            if (test == null)
            {
                LogVerbose(VerboseCategory.TestMapping,
                    $"Test resolution failed: Device code '{deviceCode}' not configured");

                LogTestIgnored(deviceCode, "", "not configured", "", resultValue);

                return new Result { CanSave = false };
            }

            LogVerbose(VerboseCategory.TestMapping,
                $"Test resolved: DeviceCode={deviceCode} → Test={test.Name} (ID={test.ID})");

            // Group mode is chosen only when the resolved test has a sub-test whose code matches
            // this device code exactly.
            bool hasSubTests = SubTest.GetSubTestsByTestID(test.ID).Any(st => st.SubTestCode == deviceCode);
            string processingMode = hasSubTests ? "Group mode (subtest processing)" : "Individual mode (direct test)";

            LogVerbose(VerboseCategory.ResultProcessing,
                $"Processing mode: {processingMode} (HasSubTests={hasSubTests})");

            // Routes the code as a sub-test code, with an empty test code, in group mode, and as a
            // test code, with an empty sub-test code, otherwise.
            Result result = hasSubTests
                ? ProcessDeviceResult("", resultValue, BarCode, deviceCode)
                : ProcessDeviceResult(deviceCode, resultValue, BarCode, "");

            LogVerbose(VerboseCategory.ResultProcessing,
                $"Result processed: TestCode={result.LisTestCode}, SubTestCode={result.LisSubTestCode}, CanSave={result.CanSave}");

            return result;
        }

        LogVerbose(VerboseCategory.ValidationCheck,
            $"Non-numeric result type '{fields[2]}' - skipping");

        // Non-numeric value types return a default Result rather than one explicitly marked not to
        // be saved.
        return new Result();
    }
    #endregion

    #region ACK & Order Building

    /// <summary>
    /// Sends positive or negative ACK message.
    /// For results: RSP^K11 with MSH, MSA, QAK (OK or AR), then QPD.
    /// For other messages: RSP^K11 with MSH, MSA only.
    /// </summary>
    protected override void SendAck(bool isOk = true)
    {
        LogVerbose(VerboseCategory.DataSending,
            $"MEK-9100 - Building acknowledgment (RequestType={RequestType}, IsOk={isOk})");

        const string PelreToDeviceName = "PelreTo";
        // The timestamp uses local time with second precision, in the yyyyMMddHHmmss form placed
        // in MSH field 7.
        string messageDateTimeString = DateTime.Now.ToString("yyyyMMddHHmmss");

        if (RequestType == RequestType.Result)
        {
            LogVerbose(VerboseCategory.DataSending,
                "Building RSP^K11 result acknowledgment with QAK and QPD segments");

            // The MSH and MSA segments are shared by both branches. MSA echoes
            // RequestMessageControlID with code AA, and isOk only changes the QAK status.
            string responseMessage = vt +
                $"MSH|^~¥&|{PelreToDeviceName}||{DeviceName}||{messageDateTimeString}||RSP^K11^RSP_K11|{RequestMessageControlID}|P|{VersionID}||||||{CharacterSet}|||{cr}" +
                $"MSA|AA|{RequestMessageControlID}{cr}";

            if (isOk)
            {
                // QPDIdentifier is whatever GetMessageExtraNeededData last stored. If that method
                // found no QPD segment, the identifier is empty here.
                responseMessage += $"QAK|{RequestMessageControlID}|OK|{QPDIdentifier}{cr}";
                LogVerbose(VerboseCategory.DataSending,
                    $"QAK segment added: Status=OK, QPDIdentifier={QPDIdentifier}");
            }
            else
            {
                responseMessage += $"QAK|{RequestMessageControlID}|AR|{QPDIdentifier}{cr}";
                LogVerbose(VerboseCategory.DataSending,
                    $"QAK segment added: Status=AR (Application Reject), QPDIdentifier={QPDIdentifier}");
            }

            // The QPD segment closes the result response: it repeats the identifier, status OK,
            // the request control ID and the current BarCode, then ends with the fs framing.
            responseMessage +=
                $"QPD|{QPDIdentifier}|OK|{RequestMessageControlID}|{BarCode}{cr}{fs}{cr}";

            LogVerbose(VerboseCategory.DataSending,
                "Result acknowledgment complete with MSH, MSA, QAK, QPD segments");

            // Only the logged copy gets the trailing "\r\n". The message actually sent is
            // unchanged.
            LogDeviceMessage(responseMessage + "\r\n", LogDirection.Out, Participant.Device);
            SendMessage(new EvaluatorMessageEventArgs(responseMessage, ""));
        }
        else
        {
            LogVerbose(VerboseCategory.DataSending,
                "Building RSP^K11 simple acknowledgment (MSH, MSA only)");

            // Non-result requests get only MSH and MSA, with the fs framing appended directly
            // after MSA.
            string responseMessage = vt +
                $"MSH|^~¥&|{PelreToDeviceName}||{DeviceName}||{messageDateTimeString}||RSP^K11^RSP_K11|{RequestMessageControlID}|P|{VersionID}||||||{CharacterSet}|||{cr}" +
                $"MSA|AA|{RequestMessageControlID}{cr}{fs}{cr}";

            LogVerbose(VerboseCategory.DataSending,
                "Simple acknowledgment sent (no QAK/QPD)");

            LogDeviceMessage(responseMessage + "\r\n", LogDirection.Out, Participant.Device);
            SendMessage(new EvaluatorMessageEventArgs(responseMessage, ""));
        }
    }

    /// <summary>
    /// Extracts QPD identifier from received message.
    /// Field1_MessageQueryName is stored for correlation in ACK responses.
    /// </summary>
    protected override void GetMessageExtraNeededData(string msg)
    {
        LogVerbose(VerboseCategory.DataParsing, "MEK-9100 - Extracting QPD identifier from message");

        try
        {
            string[] lines = msg.Split(new[] { EndOfLine }, StringSplitOptions.RemoveEmptyEntries);
            // The loop does not stop at the first match, so if a message holds several QPD
            // segments, the last one's field 1 is kept.
            foreach (string line in lines)
            {
                if (GetRecordType(line) == QueryParameterDefinitionRecordType)
                {
                    string[] fields = line.Split('|');
                    QPDIdentifier = fields[1];

                    LogVerboseParsing(QueryParameterDefinitionRecordType, "Field1_MessageQueryName", QPDIdentifier);
                    LogVerbose(VerboseCategory.DataParsing,
                        $"QPD identifier extracted: {QPDIdentifier}");
                }
            }
        }
        catch (Exception ex)
        {
            // On an exception, QPDIdentifier keeps the value it had before the call, which may be
            // one stored from an earlier message.
            LogVerbose(VerboseCategory.ErrorRecovery,
                $"Failed to extract QPD identifier: {ex.Message}");
        }
    }

    /// <summary>
    /// Builds and sends OML^O33 order message.
    /// </summary>
    protected override void SendOrder(string message, LisOrder order, List<TestData> orderTests)
    {
        LogVerbose(VerboseCategory.DataSending,
            $"MEK-9100 - Building OML^O33 order message for {orderTests.Count} tests (Sample={order.SampleNumber})");

        // A new GUID is generated per order and reused as field 2 of every OBR segment, so all
        // tests in the message share one identifier.
        string orderUniqueIdentifier = Guid.NewGuid().ToString();
        Patient patient = order.Patient;
        string patientName = NameFormat(patient.Name);

        LogVerbose(VerboseCategory.DataSending,
            $"Order unique identifier: {orderUniqueIdentifier}");
        LogVerbose(VerboseCategory.DataSending,
            $"Patient name formatted: {patient.Name} → {patientName}");

        MessageControlID++;
        string messageDateTimeString = DateTime.Now.ToString("yyyyMMddHHmmss");

        LogVerbose(VerboseCategory.DataSending,
            "Building message segments: MSH, PID, PV1, SPM, SAC, ORC, OBR");

        // The header sender is fixed as "PelreTo" and the receiver is DeviceName. The control ID
        // written is RequestMessageControlID, not the MessageControlID incremented above.
        string orderMessage = vt +
            $"MSH|^~¥&|PelreTo||{DeviceName}||{messageDateTimeString}||OML^O33^OML_O33|{RequestMessageControlID}|P|{VersionID}||||||{CharacterSet}|||{cr}";

        LogVerbose(VerboseCategory.DataSending,
            "MSH segment built - OML^O33 order message header");

        // Date of birth and sex are inserted exactly as their string forms, with no reformatting
        // here.
        orderMessage +=
            $"PID|||{patient.ID}||{patientName}||{patient.DateOfBirth}|{patient.Sex.ToString()}{cr}";

        LogVerbose(VerboseCategory.DataSending,
            $"PID segment built - PatientID={patient.ID}, Sex={patient.Sex}, DOB={patient.DateOfBirth}");

        orderMessage +=
            $"PV1|||{cr}"; // Minimal patient visit info

        LogVerbose(VerboseCategory.DataSending,
            "PV1 segment built - patient visit minimal");

        // The specimen type is always "P", which GetResultType above reads as a patient sample.
        orderMessage +=
            $"SPM|||||||||||P^Patientspecimen^HL70369{cr}"; // Specimen type: patient

        LogVerbose(VerboseCategory.DataSending,
            "SPM segment built - specimen type=Patient");

        // The container ID in SAC field 3 is the same field GetOrderSampleNumber reads back from
        // the device.
        orderMessage +=
            $"SAC|||{BarCode}{cr}"; // Container ID = barcode

        LogVerbose(VerboseCategory.DataSending,
            $"SAC segment built - ContainerID={BarCode}");

        orderMessage +=
            $"ORC|NW{cr}"; // Order control: New

        LogVerbose(VerboseCategory.DataSending,
            "ORC segment built - order control=New");

        // The per-test ORC and OBR segments follow the single ORC above, and the fs framing closes
        // the message.
        orderMessage +=
            $"{GetTest(orderUniqueIdentifier, orderTests)}{fs}{cr}";

        LogVerbose(VerboseCategory.DataSending,
            $"Order message complete ({orderMessage.Length} bytes) with {orderTests.Count} test records");

        LogDeviceMessage(orderMessage + "\r\n", LogDirection.Out, Participant.Device);
        SendMessage(new EvaluatorMessageEventArgs(orderMessage, ""));
    }

    /// <summary>
    /// Builds ORC and OBR (Observation Request) segments for all tests in order.
    /// </summary>
    private string GetTest(string orderUniqueIdentifier, List<TestData> orderTests)
    {
        LogVerbose(VerboseCategory.TestMapping,
            $"Building OBR segments for {orderTests.Count} tests");

        string segments = "";

        // Each test adds its own ORC|NW segment and an OBR segment with set ID 1, carrying test
        // code and name in field 4. An empty test list leaves only the order header segments.
        foreach (TestData test in orderTests)
        {
            segments += $"ORC|NW{cr}";
            segments += $"OBR|1|{orderUniqueIdentifier}||{test.Code}^{test.Name}^99UNK||||||||||||{cr}";

            LogVerbose(VerboseCategory.TestMapping,
                $"OBR segment added: Code={test.Code}, Name={test.Name}");
        }

        LogVerbose(VerboseCategory.TestMapping,
            $"OBR segments complete: {orderTests.Count} tests added");

        return segments;
    }

    /// <summary>
    /// Formats patient name for HL7 as six '^'-separated components.
    /// Only the first two name parts are kept, limited to 50 and 30 chars respectively.
    /// </summary>
    private static string NameFormat(string name)
    {
        // The name is split on single spaces. For example, "Alpha Beta Gamma" becomes
        // "Alpha^Beta^^^^": the first part is capped at 50 characters, the second at 30, and later
        // parts are dropped.
        string[] names = name.Split(' ');
        string[] resultNames = new string[6];

        // The loop fills indices 0 to 4 only. Index 5 stays null, which string.Join writes as
        // empty, so the result always has six components.
        for (int i = 0; i < 5; i++)
        {
            int maxLength = i > 0 ? 30 : 50;

            if (i < names.Length && i < 2)
            {
                resultNames[i] = names[i].Length > maxLength ? names[i].Substring(0, maxLength) : names[i];
            }
            else
            {
                resultNames[i] = string.Empty;
            }
        }

        return string.Join('^', resultNames);
    }
    #endregion

    #region State Management

    /// <summary>
    /// Resets evaluator to idle state.
    /// Clears QPD identifier.
    /// </summary>
    protected override void SetToIdleMode()
    {
        LogVerbose(VerboseCategory.SessionLifecycle,
            "MEK-9100 - Resetting to idle mode, clearing QPD identifier");

        // The base reset runs first and the QPD identifier is cleared afterwards, so no
        // acknowledgment after going idle can reuse an identifier from an earlier query.
        base.SetToIdleMode();
        QPDIdentifier = "";

        LogVerbose(VerboseCategory.SessionLifecycle,
            "Idle mode set, QPD identifier cleared");
    }
    #endregion
}
