namespace PelreTo.Evaluators.HL7.Yhlo;

using PelreTo.DatabaseLayer.Models;
using PelreTo.Models;
using PelreTo.Enums.Protocol;
using PelreTo.Enums.Logging;
using System;

/// <summary>
/// Evaluator for the Yhlo iFlash immunoassay analyzer (HL7 v2.3.1).
/// Responsible for parsing HL7 messages and converting them to PelreTo's internal representation.
/// </summary>
/// <remarks>
/// Protocol characteristics:
/// - This evaluator only overrides the sample number extraction; everything else is inherited
///   from the HL7 base class.
/// - EndOfLine (EndOfLine property): Base class default is used (no override).
/// - Field delimiter: HL7 standard '|' is inherited from HL7 base class.
/// - OBR structure: OBR-2 = Placer Order Number, used for sample mapping.
/// </remarks>
public class IFlash : HL7
{
    public IFlash(Analyzer analyzer) : base(analyzer)
    {
        VersionID = "2.3.1";

        LogVerbose(VerboseCategory.SessionLifecycle, $"Yhlo iFlash evaluator initialized (HL7 v2.3.1)");
    }

    /// <summary>
    /// Extracts the sample number from the device OBR segment (OBR-2, Placer Order Number).
    /// </summary>
    /// <param name="Message">Complete message text containing sample information.</param>
    /// <returns>
    /// The extracted sample number as string, empty string if no OBR segment is found,
    /// or "-" if extraction fails.
    /// </returns>
    protected override string GetOrderSampleNumber(string Message)
    {
        LogVerbose(VerboseCategory.OrderRequest, "Yhlo iFlash - Extracting sample number from OBR segment");

        try
        {
            // Unlike the other evaluators here, this splits on EndOfLine, so the inherited line
            // ending decides the segment boundaries.
            var recs = Message.Split(new[] { EndOfLine }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var rec in recs)
            {
                if (GetRecordType(rec) == ObservationRequestRecordType)
                {
                    // OBR-2 (Placer Order Number) - 0-based index 2
                    string field = rec.Split('|')[2];
                    LogVerboseParsing(ObservationRequestRecordType, "Field2_PlacerOrderNumber", field);
                    string sampleNumber = field.Trim();

                    LogVerbose(VerboseCategory.OrderRequest, $"Sample number extracted: {sampleNumber}");
                    return sampleNumber;
                }
            }
        }
        catch (Exception ex)
        {
            LogVerbose(VerboseCategory.ErrorRecovery, $"Failed to extract sample number from OBR: {ex.Message}");
            // "-" marks a parse failure, which callers can tell apart from the empty string
            // returned when no OBR exists.
            return "-";
        }

        LogVerbose(VerboseCategory.ErrorRecovery, "OBR segment not found - returning empty sample number");
        return "";
    }
}
