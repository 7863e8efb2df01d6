using PelreTo.DatabaseLayer.Models;
using PelreTo.Enums.Logging;
using PelreTo.LisLayer.Models;
using PelreTo.LisLayer.Models.LIS;
using PelreTo.Models;

namespace PelreTo.Evaluators.ASTM.Orgentec;

/// <summary>
/// Orgentec Alegria 2 evaluator implementing ASTM protocol.
///
/// Key behaviors:
/// - QUERY record: Q|{sample}|ALL  (field[12] = "ALL" identifies a ReA query;
///   "O" would identify a RoA query - not implemented)
/// - ORDER record: O|{seq}|{sample}||^^^{testCode}  (one O record per test)
/// - GetOrderSampleType and GetOrderInstrumentSpecimen are overridden to return ""
///   because the device sends empty values in those O record fields.
/// - Uses record-level ETX framing: each frame carries its own ETX (UseEtxOnlyForAllFrames = true).
/// </summary>
public class Alegria2 : ASTM
{
    /// <summary>
    /// Device name is set before framing options so logs started during construction use it.
    /// </summary>
    public Alegria2(Analyzer analyzer) : base(analyzer)
    {
        DeviceName = "Orgentec Alegria 2";

        // Device sends each record with its own STX..ETX frame and native inter-frame delays.
        // Base class record-level splitting mode handles record assembly and validation.
        UseRecordLevelSplitting = true;
        UseEtxOnlyForAllFrames = true;

        LogVerbose(VerboseCategory.SessionLifecycle, "Alegria 2 evaluator initialized (ASTM protocol, record-level ETX framing)");
    }

    #region Overridden Methods
    /// <summary>
    /// Device field[3] in O records is empty per vendor example,
    /// so no instrument specimen is returned.
    /// </summary>
    protected override string GetOrderInstrumentSpecimen(string message)
    {
        LogVerbose(VerboseCategory.OrderParsing, "Alegria 2 - order instrument specimen not used (O record field[3] empty)");
        return "";
    }

    /// <summary>
    /// Device field[3] in O records is empty per vendor example,
    /// so no sample type is returned.
    /// </summary>
    protected override string GetOrderSampleType(string message)
    {
        LogVerbose(VerboseCategory.OrderParsing, "Alegria 2 - order sample type not used (O record field[3] empty)");
        return "";
    }
    /// <summary>
    /// Parses the Alegria 2 Q record and extracts the sample number.
    ///
    /// Input format:  Q|1|^{specimen}||...|ALL|||||||||||||||||||||||F
    /// field[2]  = ^{specimen}        -> sample number is [1] component
    /// field[12] = "ALL"              -> ReA full query; "O" = RoA order (not implemented)
    /// </summary>
    protected override string GetQuerySampleNumber(string message)
    {
        LogVerbose(VerboseCategory.OrderRequest, "Alegria 2 - extracting sample number from query record");

        var fields = message.Split('|');
        // Field 2 must have the form "^sample"; a plain value without '^' throws on index 1.
        var sample = fields[2].Split('^')[1].Trim();

        // Short records leave the status code as it was instead of throwing.
        if (fields.Length > 12)
            RequestInformationStatusCode = fields[12].Trim();   // "A"=all, "O"=RoA type B/C, ""=missing

        LogVerboseParsing("Q", "SampleNumber", sample);
        LogVerbose(VerboseCategory.OrderRequest, $"Sample number extracted: {sample}");

        return sample;
    }
    #endregion

    #region Order Building (ASTM Protocol)

    /// <summary>
    /// Alegria 2 uses a minimal header: H|\^&amp; only - no device name, timestamp, or positional padding.
    /// </summary>
    protected override string GetHeaderRecord()
    {
        LogVerbose(VerboseCategory.DataSending, "Alegria 2 - building header record (minimal H|\\^& per vendor example)");
        // Only CR terminates this header, with no LF.
        return "H|\\^&" + cr;
    }

    /// <summary>
    /// Alegria 2 patient record uses a bare P|1|{sample}|{patientID} format.
    /// Sex is omitted. BarCode is used for traceability.
    /// </summary>
    protected override string GetPatientRecord(Patient patient)
    {
        LogVerbose(VerboseCategory.DataSending, $"Alegria 2 - building patient record for ID: {patient.ID}");
        var record = "P";
        // The sample number goes in field 2 and the patient ID in field 3; name, birth date and
        // sex are not sent.
        var patientRecord = record + "|1|" + BarCode + "|" + patient.ID + cr;
        LogVerbose(VerboseCategory.DataSending, $"Patient record: sample={BarCode}, patientID={patient.ID}");
        return patientRecord;
    }

    /// <summary>
    /// Alegria 2 requires one O record per test (not the base class's single multi-test O record).
    /// Routes through BuildMultiRecordOutput which calls BuildSingleTestRecord per test with
    /// sequential indices 1, 2, 3 as confirmed by the vendor example.
    /// </summary>
    protected override string BuildOrderRecords(OrderTestResolutionResult resolution, LisOrder order)
    {
        // One O record per test, each numbered from 1 by the base builder.
        return BuildMultiRecordOutput(resolution, order);
    }
    /// <summary>
    /// Builds one ASTM O record for a single analyte:
    ///
    /// O|{sequenceNumber}|{sampleNumber}||^^^{testCode}
    ///
    /// Field [2] carries the sample number, field [3] is empty.
    /// Field [4] = 3x"^" followed by the test code.
    /// </summary>
    protected override string BuildSingleTestRecord(TestData test, OrderTestResolutionResult resolution, LisOrder order, int sequenceNumber)
    {
        // The sequence number comes from the caller; the device echoes it, so it must match the
        // record order.
        var record =
            "O" + "|" +                      // field[0]  record type
            sequenceNumber.ToString() + "|" + // field[1]  sequence (1-based, matches device response)
            order.SampleNumber + new string('|', 2) + // field[2]  sample number + empty field[3]
            new string('^', 3) + test.Code + cr;       // field[4] ^^^{testCode}
        LogVerboseParsing("O", "TestCode", test.Code);
        return record;
    }
    #endregion
}
