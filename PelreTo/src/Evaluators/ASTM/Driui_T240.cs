/*
 * Reads the sample number and the instrument specimen from field 2 of order and query records,
 * split on '^'. Component 0 is the sample number and components 1 to 4 are the specimen. Outgoing
 * order records join the two again as "{SampleNumber}^{InstrumentSpecimen}". Each test gets its
 * own O record, built by BuildSingleTestRecord from the sequence number it is given.
 */
using PelreTo.DatabaseLayer.Models;
using PelreTo.Enums.Logging;
using PelreTo.LisLayer.Models.LIS;
using PelreTo.Models;
using System.Linq;

namespace PelreTo.Evaluators.ASTM;

/// <summary>
/// Driui_T240 evaluator - ASTM protocol with record-level splitting.
///
/// This analyzer uses ASTM (not HL7). It extends the ASTM base class
/// and overrides ASTM-specific parsing methods.
///
/// Uses UseRecordLevelSplitting = true with UseEtxOnlyForAllFrames = false.
/// Combines ASTM with multi-test order support (multiple O| records).
/// </summary>
public class Driui_T240 : ASTM
{
    public Driui_T240(Analyzer analyzer) : base(analyzer)
    {
        DeviceName = "Driui T240";
        
        UseRecordLevelSplitting = true;
        UseEtxOnlyForAllFrames = false;

        LogVerbose(VerboseCategory.SessionLifecycle, $"Driui T240 evaluator initialized (ASTM protocol)");
    }

    protected override string GetOrderSampleNumber(string message)
    {
        LogVerbose(VerboseCategory.DataParsing, $"Driui T240 - Parsing order sample number from message");

        // Extract sample number from field 2, first component (before first ^)
        // Format: O|1|SampleID^InstrumentID^...|...
        var fields = message.Split('|');
        // The record needs at least three '|'-separated fields, or indexing fields[2] throws.
        var field2 = fields[2];
        var components = field2.Split('^');
        var sampleNumber = components[0].Trim();

        LogVerbose(VerboseCategory.DataParsing, $"Extracted sample number: {sampleNumber}");

        return sampleNumber;
    }

    protected override string GetOrderInstrumentSpecimen(string message)
    {
        LogVerbose(VerboseCategory.DataParsing, $"Driui T240 - Parsing instrument specimen from message");

        // Extract instrument specimen from field 2, components 1-4
        var fields = message.Split('|');
        var field2 = fields[2];
        // For "S1^A^B ^C^D" this gives "A^B ^C^D". Only component 1 is trimmed. A field 2 with
        // fewer than five components throws IndexOutOfRangeException.
        var components = field2.Split('^');

        // Skip component 0 which is SampleID
        var instrumentSpecimen = $"{components[1].Trim()}^{components[2]}^{components[3]}^{components[4]}";

        LogVerbose(VerboseCategory.DataParsing, $"Extracted instrument specimen: {instrumentSpecimen}");

        return instrumentSpecimen;
    }

    protected override string GetOrderSampleType(string message)
    {
        return "";
    }

    protected override string GetPatientRecord(Patient patient)
    {
        var patientTag = "P";
        // Leaves the slot before the sex field empty and sends age and age unit as one
        // "{Age}^{AgeUnit}" component.
        return $"{patientTag}|1{new string('|', 2)}{patient.ID}{new string('|', 2)}{patient.Name.Trim()}{new string('|', 2)}|{patient.Sex}{new string('|', 5)}{patient.Age}^{patient.AgeUnit}{cr}";
    }

    protected override string GetQuerySampleNumber(string message)
    {
        LogVerbose(VerboseCategory.DataParsing, $"Driui T240 - Parsing query sample number from message");

        // Query records use the same layout as order records, so the sample number is component 0
        // of field 2.
        var fields = message.Split('|');
        var field2 = fields[2];
        var components = field2.Split('^');
        var sampleNumber = components[0].Trim();

        LogVerbose(VerboseCategory.DataParsing, $"Extracted query sample number: {sampleNumber}");

        return sampleNumber;
    }

    protected override string BuildOrderRecords(OrderTestResolutionResult resolution, PelreTo.LisLayer.Models.LisOrder order)
    {
        // All O records come back as one string from BuildMultiRecordOutput; the count logged is
        // the number of tests in the resolution.
        var records = BuildMultiRecordOutput(resolution, order);

        LogVerbose(VerboseCategory.DataSending, $"Driui T240 - Order record created with {resolution.TestsToSend.Count} test(s)");

        return records;
    }

    protected override string BuildSingleTestRecord(TestData test, OrderTestResolutionResult resolution, PelreTo.LisLayer.Models.LisOrder order, int sequenceNumber)
    {
        // Sample^Instrument|^^^Code
        var priority = test.Priority == "Stat" ? "S" : "R";
        var dateTime = DateTime.Now.ToString("yyyyMMddHHmmss");
        // The specimen read from the incoming order is sent back after the sample number, and each
        // test code is prefixed with "^^^".
        return $"O|{sequenceNumber}|{order.SampleNumber}^{InstrumentSpecimen}{new string('|', 2)}{new string('^', 3)}{test.Code}|{priority}|{dateTime}{new string('|', 9)}1{new string('|', 10)}O{cr}";
    }

    protected override string GetHeaderRecord()
    {
        LogVerbose(VerboseCategory.DataSending, $"Driui T240 - Building header record for order message");

        var headerTag = "H";
        var dateTime = DateTime.Now.ToString("yyyyMMddHHmmss");

        // The sender field holds the literal text "host", not HostName.
        var headerRecord = $"{headerTag}|\\^&{new string('|', 3)}host{new string('|', 5)}{DeviceName}{new string('|', 3)}1|{dateTime}{cr}";

        LogVerbose(VerboseCategory.DataSending, $"Header record created - DateTime: {dateTime}");

        return headerRecord;
    }
}
