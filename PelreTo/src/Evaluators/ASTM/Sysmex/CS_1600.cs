/*
 * Answers CS-1600 queries. It pulls the specimen, sample number and supported test codes from the
 * Q record, then builds H, P and O records for the reply. GetQuerySampleNumber refreshes
 * AvailableTestCodes through GetAvailableTestCodes, and GetResolutionOptions later reads that list
 * to drop tests the device did not report. The query must therefore be parsed before tests are
 * resolved for the filter to apply. Each parser checks field and component counts and returns an
 * empty string instead of throwing when a part is absent.
 */
using PelreTo.DatabaseLayer.Models;
using PelreTo.Enums.Logging;
using PelreTo.Models;
using PelreTo.LisLayer.Models;
using PelreTo.LisLayer.Models.LIS;
using System;
using System.Collections.Generic;

namespace PelreTo.Evaluators.ASTM.Sysmex
{
    // Sysmex CS-1600 (ASTM E1381-95) - Record-Level Splitting with ETX
    // - Each complete record (H, P, O/R) sent as separate frame
    // - ETX terminator: Used for ALL frames
    // - Robust parsing: Missing fields return empty strings
    // - Capability-aware: Only sends tests available on device (from Query response)
    internal class CS_1600 : ASTM
    {
        // Store available test codes from Query response (device capabilities)
        protected List<string> AvailableTestCodes { get; set; } = new List<string>();

        public CS_1600(Analyzer analyzer) : base(analyzer)
        {
            DeviceName = "CS-1600";
            LogVerbose(VerboseCategory.SessionLifecycle,
                "CS-1600 evaluator initialized (ASTM E1381-95: Record-level splitting with ETX)");

            // Each record travels in its own frame, and ETX ends every frame.
            UseRecordLevelSplitting = true;
            UseEtxOnlyForAllFrames = true;
        }



        protected override string GetOrderInstrumentSpecimen(string message)
        {
            LogVerbose(VerboseCategory.OrderRequest,
                "CS-1600 - Extracting instrument specimen from query record");

            // The whole field is trimmed, then only component 2 loses its inner spaces: "^^ 12
            // 345^B" becomes "^^12345^B". With fewer than three components the trimmed field comes
            // back unchanged; with fewer than three fields the result is empty.
            string[] elements = message.Split('|');

            if (elements.Length > 2)
            {
                string specimen = elements[2].Trim();

                // Remove spaces from sample number component (component 2 of field 2)
                string[] components = specimen.Split('^');
                if (components.Length >= 3)
                {
                    string original = components[2];
                    components[2] = components[2].Replace(" ", ""); // Remove all spaces
                    specimen = string.Join("^", components);

                    if (original != components[2])
                    {
                        LogVerbose(VerboseCategory.DataParsing,
                            $"Sample ID spaces removed: '{original}' → '{components[2]}'");
                    }
                }

                LogVerboseParsing("Q", "Field2_Specimen", specimen);
                return specimen;
            }

            LogVerbose(VerboseCategory.ValidationCheck,
                "Query record field 2 not found - returning empty specimen");
            return "";
        }

        protected override string GetOrderSampleType(string message)
        {
            LogVerbose(VerboseCategory.OrderRequest,
                "CS-1600 - Sample type not used (returning empty)");
            // Returns an empty string for every message without reading it.
            return "";
        }

        protected override string GetOrderSampleNumber(string message)
        {
            LogVerbose(VerboseCategory.OrderRequest,
                "CS-1600 - Extracting sample number from order record");

            // The sample number sits in component 2 of field 3, e.g. "O|1||^^S100^B" gives "S100"
            // after trimming. The result is empty when field 3 or its component 2 is absent.
            string[] elements = message.Split('|');

            if (elements.Length > 3)
            {
                string[] specimenComponents = elements[3].Split('^');

                if (specimenComponents.Length > 2)
                {
                    string sampleNumber = specimenComponents[2].Trim();
                    LogVerboseParsing("O", "Field3_Component2_SampleNumber", sampleNumber);
                    return sampleNumber;
                }
            }

            LogVerbose(VerboseCategory.ValidationCheck,
                "Order record field 3 component 2 not found - returning empty");
            return "";
        }

        protected override string GetQuerySampleNumber(string message)
        {
            LogVerbose(VerboseCategory.OrderRequest,
                "CS-1600 - Extracting sample number from query record");

            // Reads component 2 of field 2, trimmed. The test codes are reparsed only when that
            // component exists, so a query without it leaves AvailableTestCodes as the previous
            // query set them.
            string[] elements = message.Split('|');

            if (elements.Length > 2)
            {
                string[] identityComponent = elements[2].Split('^');

                if (identityComponent.Length > 2)
                {
                    string sampleNumber = identityComponent[2].Trim();
                    LogVerboseParsing("Q", "Field2_Component2_SampleNumber", sampleNumber);

                    // Parse device capabilities (available test codes)
                    LogVerbose(VerboseCategory.OrderRequest,
                        "Parsing device capability information from query");
                    GetAvailableTestCodes(message);

                    return sampleNumber;
                }
            }

            LogVerbose(VerboseCategory.ValidationCheck,
                "Query record field 2 component 2 not found - returning empty");
            return "";
        }

        // Extract available test codes from Universal Test ID field in Query response
        // Example: "^^^1^^R\^^^2^^R\^^^3^^R\..." indicates device supports tests 1,2,3
        // Only tests returned in Query response should be sent to device
        protected virtual void GetAvailableTestCodes(string message)
        {
            LogVerbose(VerboseCategory.TestMapping,
                "CS-1600 - Extracting available test codes from Universal Test ID field");

            // The list is replaced on each call, so codes never carry over between parsed queries.
            // If field 5 is absent or empty the list stays empty, and GetResolutionOptions falls
            // back to the default options.
            AvailableTestCodes = new List<string>();
            string[] fields = message.Split('|');

            if (fields.Length > 5 && !string.IsNullOrEmpty(fields[5]))
            {
                string[] testEntries = fields[5].Split('\\');
                LogVerbose(VerboseCategory.DataParsing,
                    $"Found {testEntries.Length} test entries in Universal Test ID field");

                // Entries split on '\' and each entry on '^'. Component 3 must exist and be
                // non-empty: "^^^1^^R" contributes "1", while "^^^" or "R" add nothing. Duplicates
                // are added again, which the Contains check in the filter tolerates.
                foreach (var entry in testEntries)
                {
                    string[] components = entry.Split('^');
                    // Code is in component 3 (index 3)
                    if (components.Length >= 4 && !string.IsNullOrEmpty(components[3]))
                    {
                        AvailableTestCodes.Add(components[3]);
                        LogVerbose(VerboseCategory.TestMapping,
                            $"Device capability detected: Test code '{components[3]}' is available");
                    }
                }

                LogVerbose(VerboseCategory.TestMapping,
                    $"Total available test codes: {AvailableTestCodes.Count}");
                return;
            }

            LogVerbose(VerboseCategory.ValidationCheck,
                "No Universal Test ID field found - device capability unknown");
        }

        protected override string GetHeaderRecord()
        {
            LogVerbose(VerboseCategory.DataSending,
                "CS-1600 - Building header record (H record with E1394-97 protocol)");

            string line = "H";   // Record type

                        // Uses the local clock as 14 digits, from year down to seconds. In the
                        // header it follows field 12 "E1394-97" as field 13; fields 2 to 11 stay
                        // empty.
                        string ts = DateTime.Now.ToString("yyyyMMddHHmmss");
            
                        LogVerbose(VerboseCategory.DataSending,
                            $"Header timestamp: {ts}");
            
                        // Construct "H|\^&|||||||||||E1394-97|<timestamp>"
                        string header = line
                            + @"|"
                            + @"\^&"        // Delimiter definition
                            + new string('|', 11)
                            + "E1394-97"
                            + "|"
                            + ts
                            + cr;         // ASTM record delimiter (CR = \r)
            
                        LogVerbose(VerboseCategory.DataSending,
                            "Header record constructed with protocol version 'E1394-97'");
            
            return header;
        }

        protected override string GetPatientRecord(Patient patient)
        {
            LogVerbose(VerboseCategory.DataSending,
                "CS-1600 - Building patient record for: " + patient.Name);

            string recordType = "P";
            // Null or blank names leave the name field empty, giving "P|1||||" plus cr. Otherwise
            // the first token becomes the first part and the rest, rejoined with single spaces,
            // the second. Each is cut at 20 characters with no marker, so "Ana Maria de Lopez"
            // gives "^Ana^Maria de Lopez" and "Ana" gives "^Ana".
            string fullName = patient.Name?.Trim() ?? "";
            string formattedName = "";

            if (!string.IsNullOrEmpty(fullName))
            {
                string[] nameParts = fullName.Split(' ', System.StringSplitOptions.RemoveEmptyEntries);

                if (nameParts.Length >= 1)
                {
                    string firstName = nameParts[0];
                    string truncatedFirst = firstName.Length > 20 ? firstName.Substring(0, 20) : firstName;

                    if (firstName.Length > 20)
                    {
                        LogVerbose(VerboseCategory.ValidationCheck,
                            $"First name truncated: '{firstName}' → '{truncatedFirst}' (max 20 chars)");
                    }

                    formattedName = "^" + truncatedFirst;

                    if (nameParts.Length >= 2)
                    {
                        string lastName = string.Join(" ", nameParts[1..]);
                        string truncatedLast = lastName.Length > 20 ? lastName.Substring(0, 20) : lastName;

                        if (lastName.Length > 20)
                        {
                            LogVerbose(VerboseCategory.ValidationCheck,
                                $"Last name truncated: '{lastName}' → '{truncatedLast}' (max 20 chars)");
                        }

                        formattedName += "^" + truncatedLast;
                    }

                    LogVerbose(VerboseCategory.DataSending,
                        "Name formatted as: '" + formattedName + "' (^First^Last format)");
                }
            }

            // Only fields 0, 1 and 5 carry data; the patient ID, birth date and sex are not sent.
            string result = recordType + "|1" + new string('|', 4) + formattedName + this.cr;

            LogVerbose(VerboseCategory.DataSending,
                "Patient record constructed with formatted name");

            return result;
        }

        protected override OrderTestResolutionOptions GetResolutionOptions(LisOrder order)
        {
            // Last-mile filter: only include tests the device reported in its capability response
            if (AvailableTestCodes.Count > 0)
            {
                return new OrderTestResolutionOptions
                {
                    CustomTestFilter = test =>
                        test.Code != null && AvailableTestCodes.Contains(test.Code)
                };
            }

            return OrderTestResolutionOptions.Default;
        }


        protected override string FormatTestsForPayload(OrderTestResolutionResult resolution, LisOrder order)
        {
            string allTests = "";
            foreach (var tdata in resolution.TestsToSend)
            {
                // CS-1600: Only send code in ^^^ format (name and device omitted)
                allTests += "^^^" + tdata.Code + @"^^^^\";
            }

            if (allTests.Length > 0)
                allTests = allTests[..^1];

            return allTests;
        }

        protected override string BuildOrderRecord(OrderTestResolutionResult resolution, LisOrder order, string formattedTestPayload)
        {
            // Field 2 carries InstrumentSpecimen, not the order's sample number. Field 4 holds the
            // tests, 5 the priority, 6 the transaction date and 11 "N", followed by empty fields
            // 12 through 30.
            return "O" + "|1|" + InstrumentSpecimen + "||" + formattedTestPayload + "|" + resolution.Priority + "|" + order.TransactionDate + new string('|', 5) + "N" + new string('|', 19) + this.cr;
        }
    }
}
