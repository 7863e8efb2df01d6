using System.Collections.Generic;

namespace PelreTo.Evaluators.Beckman.LabPro
{
    /// <summary>
    /// Patient record (P) in LabPro format - contains comments (C) and specimens (B).
    /// </summary>
    public record LabProPRecord(
        string RecordSequenceNumber,
        string PatientId,
        string LastName,
        string FirstName,
        string DateOfBirth,
        string Gender,
        List<LabProCRecord> Comments,
        List<LabProFRecord> FreeTexts,
        List<LabProBRecord> Specimens
    );

}
