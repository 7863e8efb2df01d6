using System.Collections.Generic;

namespace PelreTo.Evaluators.Beckman.LabPro
{
    /// <summary>
    /// Specimen record (B) in LabPro format - contains comments (C) and isolates (R).
    /// </summary>
    public record LabProBRecord(
        string RecordSequenceNumber,
        string SpecimenNumber,
        string PatientId,
        string SpecimenStatus,
        List<LabProCRecord> Comments,
        List<LabProFRecord> FreeTexts,
        List<LabProRRecord> Isolates
    );
}
