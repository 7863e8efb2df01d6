using System.Collections.Generic;

namespace PelreTo.Evaluators.Beckman.LabPro
{
    /// <summary>
    /// Result record (R) in LabPro format - contains structured antibiogram with organism identification and antimicrobial test results.
    /// </summary>
    public record LabProRRecord(
        string RecordSequenceNumber,
        string IsolateNumber,
        string SpecimenNumber,
        string TestGroupCode,
        string OrganismCode,
        string OrganismName,
        string BiotypeNumber,
        string EsblResult,
        int NumberOfMicRecords,
        string IsolateStatus,
        List<LabProCRecord> Comments,
        List<LabProFRecord> FreeTexts,
        List<LabProMRecord> MicTests,
        List<LabProQRecord> Traces
    );
}
