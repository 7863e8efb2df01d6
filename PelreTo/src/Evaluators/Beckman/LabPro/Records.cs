/*
 * Immutable positional records hold the fields of LabPro record types as strings, leaving parsing
 * and validation to callers; value equality compares every field.
 */
namespace PelreTo.Evaluators.Beckman.LabPro;

/// <summary>
/// ResultSuppressed is the only non-string field in these records, so callers must convert its
/// source text to a bool.
/// </summary>
public record LabProMRecord(
    string RecordSequenceNumber,
    string DrugTestCode,
    string DrugTestDescription,
    string MicValue,
    string UserDefinedInterpretation,
    string ClsiSystemicInterpretation,
    string ClsiUrineInterpretation,
    bool ResultSuppressed);

public record LabProQRecord(
    string RecordSequenceNumber,
    string TraceType,
    string TraceId,
    string SerialNumber,
    string TraceDate);

public record LabProCRecord(
    string RecordSequenceNumber,
    string CommentCode,
    string CommentDescription,
    string CommentAssociationFlag,
    string ReportableCommentFlag);

public record LabProFRecord(
    string RecordSequenceNumber,
    string TextAssociation,
    string FreeText);

public record LabProLRecord(
    string RecordSequenceNumber,
    string EndOfTransmissionFlag,
    string ErrorReturnCode);

/// <summary>
/// Unlike the other records, this one has no RecordSequenceNumber.
/// </summary>
public record LabProARecord(
    string RangeTypeDefinition,
    string TestTypeQualifier,
    string RepeatTransmissionOk);
