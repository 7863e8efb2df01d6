/*
 * Runs a Siemens Atellica session on top of the shared ASTM evaluator. It reads sample numbers
 * from order requests, builds P and O records with mapped specimen names, and turns R records into
 * saved or skipped results. A keep-alive ticker starts on connect and is paused while an incoming
 * message is handled. It resumes once the base class returns to idle, and on each tick it sends
 * ENQ only when no exchange is under way. Disconnect and Dispose both dispose it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PelreTo.DatabaseLayer.Models;
using PelreTo.Enums.Logging;
using PelreTo.Enums.Protocol;
using PelreTo.Evaluators.Behaviors;
using PelreTo.Models;
using PelreTo.LisLayer.Models;
using PelreTo.LisLayer.Models.LIS;

namespace PelreTo.Evaluators.ASTM.Siemens
{
    public class Atellica : ASTM, IHasExtraOptions, IDisposable
    {
        /// <summary>
        /// The constructor builds the ticker key from this same text plus "_" and the analyzer ID,
        /// e.g. "AtellicaAnalyzerExtraOptions_7" for analyzer 7.
        /// </summary>
        public static string SettingKeyPrefix => "AtellicaAnalyzerExtraOptions";

        /// <summary>
        /// Builds a new list on each call, holding one numeric option: the keep-alive interval in
        /// minutes, default 10, allowed range 1 to 60.
        /// </summary>
        public static List<ExtraOptionField> GetSchema() => new()
        {
            new ExtraOptionField
            {
                Key   = "KeepAliveTime",
                Label = "Keep Alive Time (minutes)",
                Type  = "number",
                Value = 10,
                Min   = 1,
                Max   = 60,
            },
        };

        /// <summary>
        /// Created once in the constructor and driven by the connect, disconnect and idle overrides
        /// below.
        /// </summary>
        private readonly KeepAliveBehavior _keepAlive;

        public Atellica(Analyzer analyzer) : base(analyzer)
        {
            DeviceName = "";
            // Uses message-level framing with a 240-character frame limit, as the initialization
            // log states.
            UseRecordLevelSplitting = false;
            CustomMaxFrameSize = 240;

            _keepAlive = new KeepAliveBehavior(
                $"AtellicaAnalyzerExtraOptions_{Analyzer.ID}",
                10,
                60_000);

            // Ticks arrive whatever the session is doing, so the handler checks the phase. Idle or
            // KeepAlive switches the phase to KeepAlive before SendEnq is called; any other phase
            // only logs the skip.
            _keepAlive.OnKeepAliveTick += (s, e) =>
            {
                if (ProcessPhase == ProcessPhase.Idle
                    || ProcessPhase == ProcessPhase.KeepAlive)
                {
                    LogVerbose(VerboseCategory.TimerEvent,
                        $"Atellica - KeepAlive ticker fired (interval={_keepAlive.CurrentInterval}min, phase={ProcessPhase})");
                    ProcessPhase = ProcessPhase.KeepAlive;
                    SendEnq();
                }
                else
                {
                    LogVerbose(VerboseCategory.TimerEvent,
                        $"Atellica - KeepAlive ticker skipped (phase={ProcessPhase} is busy)");
                }
            };

            LogVerbose(VerboseCategory.SessionLifecycle,
                "Siemens Atellica evaluator initialized (ASTM protocol, Message-Level Splitting 240 chars, KeepAlive support)");
        }

        protected override int GetTimeoutSeconds()
        {
            return 60;
        }

        protected override string GetOrderSampleNumber(string message)
        {
            LogVerbose(VerboseCategory.OrderRequest, "Atellica - Extracting sample number from order request");

            // Returns component 0 of field 2: for "X|1|12345^A^B" the result is "12345". Fewer
            // than three '|' fields makes the indexing throw.
            string[] parts       = message.Split('|');
            string[] partRequest = parts[2].Split('^');
            string sampleNumber  = partRequest[0];

            LogVerboseParsing("O", "Field2_Component0_SampleNumber", sampleNumber);
            LogVerbose(VerboseCategory.OrderRequest, "Sample number extracted: " + sampleNumber);

            return sampleNumber;
        }


        protected override string GetPatientRecord(Patient patient)
        {
            LogVerbose(VerboseCategory.DataSending,
                $"Atellica - Building patient record (PatientID={patient.ID}, Name={patient.Name})");

            // A null name becomes empty, and repeated spaces are dropped. "Smith John Paul Jr"
            // reads as last "Smith", first "John" and middle "Paul Jr".
            string[] names = (patient.Name ?? string.Empty)
                .Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

            LogVerbose(VerboseCategory.DataParsing,
                $"Patient name split into {names.Length} parts: {patient.Name}");

            // Last name, max 50 chars
            string lastName    = names.Length > 0 ? names[0] : string.Empty;
            string originalLen = lastName;

            // Over-long values keep 49 characters plus a '#' marker, so the result is exactly 50.
            // A name of exactly 50 characters stays whole.
            lastName = lastName.Length > 50 ? lastName.Substring(0, 49) + "#" : lastName;

            if (originalLen.Length > 50)
            {
                LogVerbose(VerboseCategory.ValidationCheck,
                    $"Last name truncated: '{originalLen}' â†’ '{lastName}' (max 50 chars)");
            }

            // First name, max 30 chars
            string firstName   = names.Length > 1 ? names[1] : string.Empty;
            string originalFirst = firstName;

            firstName = firstName.Length > 30 ? firstName.Substring(0, 29) + "#" : firstName;

            if (originalFirst.Length > 30)
            {
                LogVerbose(VerboseCategory.ValidationCheck,
                    $"First name truncated: '{originalFirst}' â†’ '{firstName}' (max 30 chars)");
            }

            // Middle name, max 30 chars
            string middleName   = names.Length > 2 ? string.Join(" ", names.Skip(2)) : string.Empty;
            string originalMid  = middleName;

            // The middle name is every token after the second, joined first and then checked. A
            // 35-character join keeps 29 characters plus '#', the same rule as the first name.
            middleName = middleName.Length > 30 ? middleName.Substring(0, 29) + "#" : middleName;

            if (originalMid.Length > 30)
            {
                LogVerbose(VerboseCategory.ValidationCheck,
                    $"Middle name truncated: '{originalMid}' â†’ '{middleName}' (max 30 chars)");
            }

            // Assemble Last^First^Middle
            char componentDelimiter = '^';
            string formattedName = string.Join(componentDelimiter, new[]
            {
                lastName,    // component 1
                firstName,   // component 2
                middleName,  // component 3
            });

            LogVerbose(VerboseCategory.DataSending,
                "Patient name formatted: Last^First^Middle = " + formattedName);

            // Field 2 holds the patient ID, field 5 the Last^First^Middle name, field 7 the birth
            // date and field 8 the sex's ToString text. Absent name parts keep their separators,
            // e.g. "Smith^^".
            string patientRecord = "P|1|" + patient.ID
                + new string('|', 3)
                + formattedName
                + new string('|', 2)
                + patient.DateOfBirth + "|"
                + patient.Sex.ToString()
                + "\r";

            LogVerbose(VerboseCategory.DataSending,
                $"Patient record built: ID={patient.ID}, Sex={patient.Sex}, DOB={patient.DateOfBirth}");

            return patientRecord;
        }

        protected override OrderTestResolutionOptions GetResolutionOptions(LisOrder order)
        {
            // Turns off the resolver's test-list-ID filter for this device.
            return new OrderTestResolutionOptions
            {
                IncludeTestListIdFilter = false
            };
        }

        protected override string FormatTestsForPayload(OrderTestResolutionResult resolution, LisOrder order)
        {
            string allTests = "";
            // Each code becomes "^^^code", and entries are joined by '\'. Codes GLU and NA give
            // "^^^GLU\^^^NA"; no tests give an empty string.
            foreach (var tdata in resolution.TestsToSend)
            {
                // Atellica gets only [Code] - Type, Device, and Position names omitted.
                allTests = allTests + new string('^', 3) + tdata.Code + @"\";
            }

            if (allTests != "")
                allTests = allTests[..^1]; // remove trailing backslash

            return allTests;
        }

        private static string MapSpecimenType(string? lisSampleType)
        {
            // Matching ignores case and surrounding spaces, so " SERUM " gives "Serum". Unmatched
            // input is returned exactly as received, untrimmed, and null gives an empty string.
            return lisSampleType?.Trim().ToLowerInvariant() switch
            {
                "whole blood"       => "WB",
                "wb"                => "WB",
                "serum"             => "Serum",
                "plasma"            => "Plasma",
                "urine"             => "Urine",
                "sputum"            => "Sputum",
                "saliva"            => "Saliva",
                "amniotic fluid"    => "AmnioticFluid",
                "amnioticfluid"     => "AmnioticFluid",
                "rbc hemolysate"    => "RBCHemolysate",
                "rbchemolysate"     => "RBCHemolysate",
                "csf"               => "Cerebal",
                "cerebral spinal fluid" => "Cerebal",
                "cerebal"           => "Cerebal",
                "oral fluid"        => "OralFluids",
                "oralfluids"        => "OralFluids",
                "oralfluid"         => "OralFluids",
                "buffer"            => "BufferBasedSolutions",
                "bufferbasedsolutions" => "BufferBasedSolutions",
                _                   => lisSampleType ?? ""
            };
        }

        protected override string BuildOrderRecord(OrderTestResolutionResult resolution, LisOrder order, string formattedTestPayload)
        {
            string specimenType = MapSpecimenType(resolution.SampleType);

            // Field 2 holds the sample number, 4 the tests, 5 the priority and 6 the transaction
            // date. Field 11 is "N", 15 the mapped specimen type and 25 "O"; the fields between
            // are empty.
            return "O" + "|1|" + order.SampleNumber
                + new string('|', 2) + formattedTestPayload
                + "|" + resolution.Priority
                + "|" + order.TransactionDate
                + new string('|', 5) + "N"
                + new string('|', 4) + specimenType
                + new string('|', 10) + "O"
                + cr;
        }

        protected override Result GetResult(string record)
        {
            // For "R|1|^^^GLU^^^^DOSE|5.4" the code (component 3) is GLU, the aspect (component 7)
            // is DOSE and the value is "5.4". Field 2 needs four components, or the indexing
            // throws.
            string[] parts               = record.Split('|');
            string[] testIDComponents    = parts[2].Split('^');
            string deviceCode            = testIDComponents[3];
            string resultValue           = parts[3].Trim();
            string resultAspect          = testIDComponents.Length > 7 ? testIDComponents[7] : "";

            // Only results with no aspect or with DOSE go on to be saved. Any other aspect returns
            // CanSave false, with the aspect named in SkipReason.
            if (resultAspect != "" && resultAspect != "DOSE")
            {
                return new Result
                {
                    DeviceTestCode = deviceCode,
                    ResultValue    = resultValue,
                    CanSave        = false,
                    SkipReason     = "Non-DOSE result aspect: " + resultAspect
                };
            }

            // The device code goes in as the test code with an empty subtest code, tied to the
            // session's current BarCode.
            return ProcessDeviceResult(
                deviceCode,
                resultValue,
                BarCode,
                "");
        }

        public override void OnDeviceConnected()
        {
            LogVerbose(VerboseCategory.SessionLifecycle,
                "Atellica - Device connected: Starting KeepAlive ticker");
            _keepAlive.Start();
        }

        public override void OnDeviceDisconnected()
        {
            LogVerbose(VerboseCategory.SessionLifecycle,
                "Atellica - Device disconnected: Disposing KeepAlive ticker");
            // Disposed rather than paused; the next connect calls Start on this same instance.
            _keepAlive.Dispose();
        }

        protected override void GettingMessageIdle(string message)
        {
            // The ticker stays held for the whole of the base handling, and only SetToIdleMode
            // resumes it.
            _keepAlive.Pause();
            base.GettingMessageIdle(message);
        }

        protected override void SetToIdleMode()
        {
            // The base class sets idle first, so the next tick finds the Idle phase its handler
            // requires.
            base.SetToIdleMode();
            _keepAlive.Resume();
        }

        public void Dispose()
        {
            // Performs the same disposal that runs on device disconnect.
            _keepAlive.Dispose();
        }
    }
}
