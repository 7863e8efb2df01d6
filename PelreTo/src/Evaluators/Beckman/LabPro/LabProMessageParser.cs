using PelreTo.Helpers.Protocol;
using System;
using System.Collections.Generic;

namespace PelreTo.Evaluators.Beckman.LabPro;

/// <summary>
/// Typed container holding all parsed LIS record objects for a single LabPro conversation.
/// </summary>
/// <param name="Header">The H (Header) record.</param>
/// <param name="Request">The A (Request/Query) record containing the barcode query.</param>
/// <param name="Patients">All P (Patient) records with their associated B, R, M, Q, C, and F sub-records.</param>
/// <param name="EndRecord">The L (End) record marking the end of the LIS response.</param>
public record LabProMessage(
    LabProHRecord Header,
    LabProARecord? Request,
    List<LabProPRecord> Patients,
    LabProLRecord EndRecord);

/// <summary>
/// Typed representation of the LabPro H (Header) record containing control and protocol information
/// exchanged at the start of an LIS conversation.
/// </summary>
/// <param name="SiteName">The site name.</param>
/// <param name="InterfaceName">Vendor code assigned to the LIS.</param>
/// <param name="InterfaceVersion">Interface version number.</param>
/// <param name="FieldDelimiter">The delimiter that separates fields within record lines.</param>
/// <param name="StringDelimiter">Delimiter that may be used for enclosing text fields.</param>
/// <param name="DelimitCharFlag">Flag indicating whether delimiter characters within fields are escaped.</param>
/// <param name="ChecksumType">The checksum algorithm agreed for the frame protocol layer.</param>
/// <param name="ProtocolType">Protocol type code.</param>
/// <param name="TimeoutSeconds">Timeout in seconds.</param>
public record LabProHRecord(
    string SiteName,
    string InterfaceName,
    string InterfaceVersion,
    string FieldDelimiter,
    string StringDelimiter,
    string DelimitCharFlag,
    ChecksumType ChecksumType,
    int ProtocolType,
    int TimeoutSeconds);

/// <summary>
/// Parses raw LabPro text record strings into a typed <see cref="LabProMessage"/> object graph
/// by splitting each record on the field delimiter.
/// </summary>
public class LabProMessageParser
{
    /// <summary>
    /// Parses an array of framed record strings (already stripped of STX/ETX frame bytes) into a typed LIS message.
    /// </summary>
    public LabProMessage Parse(string[] records, string fieldDelimiter, string stringDelimiter)
    {
        // header and endRecord stay null when the input has no H or L record, so the returned
        // Header and EndRecord are null in that case.
        LabProHRecord header = null;
        LabProARecord request = null;
        List<LabProPRecord> patients = new();
        LabProPRecord currentPatient = null;
        LabProBRecord currentSpecimen = null;
        LabProRRecord currentIsolate = null;
        // Children of the open patient, specimen and isolate collect in these lists. They are
        // copied into the parent record when it is flushed.
        List<LabProCRecord> patientComments = new();
        List<LabProFRecord> patientFreeTexts = new();
        List<LabProCRecord> specimenComments = new();
        List<LabProFRecord> specimenFreeTexts = new();
        List<LabProCRecord> isolateComments = new();
        List<LabProFRecord> isolateFreeTexts = new();
        List<LabProMRecord> isolateMicTests = new();
        List<LabProQRecord> isolateTraces = new();
        LabProLRecord endRecord = null;

        // Records are handled in order. Each P, B and R closes the open level at the same or a
        // deeper depth and opens a new one. C and F records belong to whatever is open when they
        // arrive.
        foreach (string rec in records)
        {
            if (string.IsNullOrWhiteSpace(rec))
                continue;

            // The type is case-sensitive and comes from the very first character. A record with
            // leading spaces or an unknown letter matches no case and is ignored.
            string type = rec[..1]; // first character is the record type

            switch (type)
            {
                // A later H replaces an earlier one, while only the first A and the first L are
                // kept.
                case "H":
                    FlushPatient();
                    header = ParseHRecord(rec, fieldDelimiter);
                    break;

                case "A":
                    FlushPatient();

                    if (request == null)
                        request = ParseARecord(rec, fieldDelimiter);
                    break;

                case "P":
                    FlushPatient();
                    currentPatient = ParsePRecord(rec, fieldDelimiter, stringDelimiter);
                    break;

                case "B":
                    // Closes the previous specimen and its isolate. The new specimen is attached
                    // later only if a patient is open at that time.
                    FlushSpecimen();
                    currentSpecimen = ParseBRecord(rec, fieldDelimiter, stringDelimiter);
                    break;

                case "R":
                    FlushIsolate();
                    currentIsolate = ParseRRecord(rec, fieldDelimiter, stringDelimiter);
                    break;

                // MIC and trace records that arrive with no open isolate are dropped.
                case "M":
                    if (currentIsolate != null)
                        isolateMicTests.Add(ParseMRecord(rec, fieldDelimiter));
                    break;

                case "Q":
                    if (currentIsolate != null)
                        isolateTraces.Add(ParseQRecord(rec, fieldDelimiter));
                    break;

                // Goes to the innermost open level: isolate, then specimen, then patient. With
                // none open, the comment is dropped. A B record closes the isolate level, so
                // comments after it go to the specimen.
                case "C":
                    LabProCRecord cr = ParseCRecord(rec, fieldDelimiter);
                    if (currentIsolate != null) isolateComments.Add(cr);
                    else if (currentSpecimen != null) specimenComments.Add(cr);
                    else if (currentPatient != null) patientComments.Add(cr);
                    break;

                // Same routing as C records.
                case "F":
                    LabProFRecord fr = ParseFRecord(rec, fieldDelimiter);
                    if (currentIsolate != null) isolateFreeTexts.Add(fr);
                    else if (currentSpecimen != null) specimenFreeTexts.Add(fr);
                    else if (currentPatient != null) patientFreeTexts.Add(fr);
                    break;

                // Records after L are still parsed, so a P following it becomes another patient.
                case "L":
                    FlushPatient();

                    if (endRecord == null)
                    {
                        endRecord = ParseLRecord(rec, fieldDelimiter);
                    }
                    break;
            }
        }

        // Closes whatever is still open when the input ends without an L record.
        FlushPatient();

        return new LabProMessage(header, request, patients, endRecord);

        // Saves any in-progress isolate into the current specimen, adding it to the specimen's Isolates list.
        void FlushIsolate()
        {
            // Without an open specimen nothing is attached, and the isolate is dropped with its
            // records.
            if (currentIsolate != null && currentSpecimen != null)
            {
                // The accumulator lists are copied, not shared, because they are cleared right
                // after and reused for the next isolate.
                currentIsolate = currentIsolate with
                {
                    Comments = new List<LabProCRecord>(isolateComments),
                    FreeTexts = new List<LabProFRecord>(isolateFreeTexts),
                    MicTests = new List<LabProMRecord>(isolateMicTests),
                    Traces = new List<LabProQRecord>(isolateTraces)
                };
                // Records are replaced via with, so the specimen gets a new collection holding its
                // earlier isolates plus this one.
                currentSpecimen = currentSpecimen with
                {
                    Isolates = [.. currentSpecimen.Isolates, currentIsolate]
                };
            }
            currentIsolate = null;
            isolateComments.Clear();
            isolateFreeTexts.Clear();
            isolateMicTests.Clear();
            isolateTraces.Clear();
        }

        // Saves any in-progress specimen (including its current isolate) into the current patient,
        // adding it to the patient's Specimens list.
        void FlushSpecimen()
        {
            // Innermost first, so the isolate is part of the specimen before the specimen is
            // copied into the patient.
            FlushIsolate();

            // Without an open patient the specimen is dropped with its records.
            if (currentSpecimen != null && currentPatient != null)
            {
                currentSpecimen = currentSpecimen with
                {
                    Comments = new List<LabProCRecord>(specimenComments),
                    FreeTexts = new List<LabProFRecord>(specimenFreeTexts)
                };
                currentPatient = currentPatient with
                {
                    Specimens = [.. currentPatient.Specimens, currentSpecimen]
                };
            }
            currentSpecimen = null;
            specimenComments.Clear();
            specimenFreeTexts.Clear();
        }

        // Saves any in-progress patient and flushes all nested structures upward, adding the result to the patients list.
        void FlushPatient()
        {
            // Specimen and isolate are flushed first, so the patient added to the list already
            // carries them.
            FlushSpecimen();

            if (currentPatient != null)
            {
                currentPatient = currentPatient with
                {
                    Comments = new List<LabProCRecord>(patientComments),
                    FreeTexts = new List<LabProFRecord>(patientFreeTexts)
                };
                patients.Add(currentPatient);
                currentPatient = null;
                patientComments.Clear();
                patientFreeTexts.Clear();
            }
        }
    }

    /// <summary>
    /// Extracts the content of a specific numbered field from a delimited record string.
    /// </summary>
    private static string Field(string record, string delimiter, int index)
    {
        // Index 0 is the record-type letter, so data fields start at 1. A missing field yields an
        // empty string, and every value is trimmed. The whole record is split again on each call.
        string[] parts = record.Split(delimiter);
        return index < parts.Length ? parts[index].Trim() : "";
    }

    private static LabProHRecord ParseHRecord(string record, string delimiter)
    {
        // Field 8 selects the frame checksum. Values 1–4 map to an algorithm; an empty or any
        // other value means no checksum.
        ChecksumType checksumType = Field(record, delimiter, 8) switch
        {
            "1" => ChecksumType.XorAscii,
            "2" => ChecksumType.SumAscii,
            "3" => ChecksumType.XorHex,
            "4" => ChecksumType.SumHex,
            _ => ChecksumType.Null
        };

        // Field 2 is not read. ProtocolType and TimeoutSeconds fall back to 0 when missing or not
        // an integer.
        return new LabProHRecord(
            SiteName: Field(record, delimiter, 1),
            InterfaceName: Field(record, delimiter, 3),
            InterfaceVersion: Field(record, delimiter, 4),
            FieldDelimiter: Field(record, delimiter, 5),
            StringDelimiter: Field(record, delimiter, 6),
            DelimitCharFlag: Field(record, delimiter, 7),
            ChecksumType: checksumType,
            ProtocolType: int.TryParse(Field(record, delimiter, 9), out int pt) ? pt : 0,
            TimeoutSeconds: int.TryParse(Field(record, delimiter, 10), out int t) ? t : 0);
    }

    /// <summary>
    /// A text field with its enclosing string delimiters removed.
    /// </summary>
    private static string Text(string record, string delimiter, string stringDelimiter, int index)
    {
        string value = Field(record, delimiter, index);
        return string.IsNullOrEmpty(stringDelimiter) ? value : value.Trim(stringDelimiter.ToCharArray());
    }

    // The record fields follow the order of the record types, the sequence number first; P and B
    // keep the positions of the records LabPro.cs sends (P: 5 is the middle initial, not kept).
    private static LabProPRecord ParsePRecord(string record, string delimiter, string stringDelimiter)
    {
        return new LabProPRecord(
            RecordSequenceNumber: Field(record, delimiter, 1),
            PatientId: Text(record, delimiter, stringDelimiter, 2),
            LastName: Text(record, delimiter, stringDelimiter, 3),
            FirstName: Text(record, delimiter, stringDelimiter, 4),
            DateOfBirth: Field(record, delimiter, 6),
            Gender: Field(record, delimiter, 7),
            Comments: [],
            FreeTexts: [],
            Specimens: []);
    }

    private static LabProBRecord ParseBRecord(string record, string delimiter, string stringDelimiter)
    {
        return new LabProBRecord(
            RecordSequenceNumber: Field(record, delimiter, 1),
            SpecimenNumber: Text(record, delimiter, stringDelimiter, 2),
            PatientId: Text(record, delimiter, stringDelimiter, 3),
            SpecimenStatus: Field(record, delimiter, 4),
            Comments: [],
            FreeTexts: [],
            Isolates: []);
    }

    private static LabProRRecord ParseRRecord(string record, string delimiter, string stringDelimiter)
    {
        // NumberOfMicRecords is 0 when field 9 is missing or not an integer.
        return new LabProRRecord(
            RecordSequenceNumber: Field(record, delimiter, 1),
            IsolateNumber: Field(record, delimiter, 2),
            SpecimenNumber: Text(record, delimiter, stringDelimiter, 3),
            TestGroupCode: Text(record, delimiter, stringDelimiter, 4),
            OrganismCode: Text(record, delimiter, stringDelimiter, 5),
            OrganismName: Text(record, delimiter, stringDelimiter, 6),
            BiotypeNumber: Field(record, delimiter, 7),
            EsblResult: Field(record, delimiter, 8),
            NumberOfMicRecords: int.TryParse(Field(record, delimiter, 9), out int count) ? count : 0,
            IsolateStatus: Field(record, delimiter, 10),
            Comments: [],
            FreeTexts: [],
            MicTests: [],
            Traces: []);
    }

    private static LabProMRecord ParseMRecord(string record, string delimiter)
    {
        // ResultSuppressed is true only for an exact uppercase Y in field 8.
        return new LabProMRecord(
            RecordSequenceNumber: Field(record, delimiter, 1),
            DrugTestCode: Field(record, delimiter, 2),
            DrugTestDescription: Field(record, delimiter, 3),
            MicValue: Field(record, delimiter, 4),
            UserDefinedInterpretation: Field(record, delimiter, 5),
            ClsiSystemicInterpretation: Field(record, delimiter, 6),
            ClsiUrineInterpretation: Field(record, delimiter, 7),
            ResultSuppressed: Field(record, delimiter, 8) == "Y");
    }

    private static LabProQRecord ParseQRecord(string record, string delimiter)
    {
        return new LabProQRecord(
            RecordSequenceNumber: Field(record, delimiter, 1),
            TraceType: Field(record, delimiter, 2),
            TraceId: Field(record, delimiter, 3),
            SerialNumber: Field(record, delimiter, 4),
            TraceDate: Field(record, delimiter, 5));
    }

    private static LabProCRecord ParseCRecord(string record, string delimiter)
    {
        return new LabProCRecord(
            RecordSequenceNumber: Field(record, delimiter, 1),
            CommentCode: Field(record, delimiter, 2),
            CommentDescription: Field(record, delimiter, 3),
            CommentAssociationFlag: Field(record, delimiter, 4),
            ReportableCommentFlag: Field(record, delimiter, 5));
    }

    private static LabProFRecord ParseFRecord(string record, string delimiter)
    {
        return new LabProFRecord(
            RecordSequenceNumber: Field(record, delimiter, 1),
            TextAssociation: Field(record, delimiter, 2),
            FreeText: Field(record, delimiter, 3));
    }

    private static LabProLRecord ParseLRecord(string record, string delimiter)
    {
        return new LabProLRecord(
            RecordSequenceNumber: Field(record, delimiter, 1),
            EndOfTransmissionFlag: Field(record, delimiter, 2),
            ErrorReturnCode: Field(record, delimiter, 3));
    }

    private static LabProARecord ParseARecord(string record, string delimiter)
    {
        // The A record carries no sequence number: its first field is the range/type definition.
        return new LabProARecord(
            RangeTypeDefinition: Field(record, delimiter, 1),
            TestTypeQualifier: Field(record, delimiter, 2),
            RepeatTransmissionOk: Field(record, delimiter, 3));
    }
}
