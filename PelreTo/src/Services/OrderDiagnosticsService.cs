using Dapper;
using PelreTo.DatabaseLayer.Helpers;
using PelreTo.DatabaseLayer.Models;
using PelreTo.LisLayer.Models;
using PelreTo.LisLayer.Models.LabDataStructure;
using PelreTo.LisLayer.Services;
using PelreTo.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace PelreTo.Services;

/// <summary>
/// Diagnostic service for analyzing why order/patient fields and test results may not appear in the correct analyzer.
///
/// KEY PRINCIPLE: The LIS (Laboratory Information System) is only the source of data — our system is a broker.
/// Every value we store comes from the LIS. Therefore, when a field has a configured mapping, the way to determine
/// if data is missing is to compare AGAINST the LIS RAW RESPONSE, not against local database defaults.
///
/// The LIS has freedom to lay out its data as it wishes — some fields may be optional, some may appear in
/// different key names, and some may not exist at all under certain conditions. So the analysis below
/// checks whether the ACTUAL raw response contains the mapped field — that's the true source of
/// truth for determining why a field may not appear in the analyzer.
/// </summary>
public static class OrderDiagnosticsService
{
    /// <summary>
    /// Analyzes an order's fields to find why values may not appear in the correct analyzer.
    ///
    /// CRITICAL: For mapped fields this analysis is anchored to the LIS RAW RESPONSE, not the local DB.
    /// For example, if the database has sample number "20", but the LIS API response doesn't contain
    /// the mapped key, we report it as "field not found in LIS response" — because the LIS didn't provide the data at all.
    /// </summary>
    /// <param name="order">The raw LIS order being processed</param>
    /// <param name="rawResponseBody">
    /// The raw JSON response body from the LIS API. Pass the same string that will be saved
    /// to the raw response table so the diagnostics analyze the actual data that reached the local database.
    /// If empty or not valid JSON, mapped fields are reported as unverifiable.
    /// </param>
    public static List<FieldDiagnostic> DiagnoseOrderFields(LisOrder order, string rawResponseBody)
    {
        var diagnostics = new List<FieldDiagnostic>();
        var structure = SafeGetLabDataStructure();

        // Parse the raw JSON once — all lookups below reuse this parsed object.
        JObject? rawJson = null;
        bool hasRawResponse = false;
        if (!string.IsNullOrWhiteSpace(rawResponseBody))
        {
            try
            {
                // JObject.Parse throws both on malformed text and on valid JSON whose root is an
                // array or a scalar. Either way the catch leaves hasRawResponse false, so every
                // mapped field is reported as RawResponseUnavailable instead of being scanned.
                rawJson = JObject.Parse(rawResponseBody);
                hasRawResponse = true;
            }
            catch
            {
                hasRawResponse = false;
            }
        }

        // ================================================================
        // ORDER-LEVEL FIELDS (Sample Number, Transaction Date, Sample Type, Priority, Tests)
        //
        // These are checked against the root of the LIS raw response to determine whether the LIS actually
        // sent the data our system needs.
        // ================================================================

        var orderFieldChecks = new List<(string FieldName, string MappedValue, Func<OrderColumns?, string?> GetMappedColumn)> {
            ("Sample Number", order?.SampleNumber, c => c?.SampleNumber),
            ("Transaction Date", order?.TransactionDate, c => c?.TransactionDate),
            ("Sample Type", order?.SampleType, c => c?.SampleType),
            ("Priority", order?.Priority, c => c?.Priority),
            ("Tests", order?.Tests != null ? string.Join(", ", order.Tests) : null, c => c?.Tests),
        };

        // When SafeGetLabDataStructure returned null, structure?.Order is null and
        // DiagnoseFieldFromRaw falls into its default-section branch. Those fields are then judged
        // only on the parsed value, never against the raw JSON.
        foreach (var (fieldName, mappedValue, getMapped) in orderFieldChecks)
        {
            // Order fields are scanned at the JSON root, not under the node named by
            // structure.Order.Name. A mapped key that exists only inside the order node is
            // therefore reported as MappedFieldNotFound.
            var diag = DiagnoseFieldFromRaw(fieldName, mappedValue,
                structure?.Order,
                rawJson,
                hasRawResponse,
                getMapped?.Invoke(structure?.Order?.Columns),
                // Scans the top-level order object for the mapped column name (e.g. "sample_no") in the LIS raw response
                orderNode => ScanJsonValue(orderNode, getMapped?.Invoke(structure?.Order?.Columns)),
                false
            );
            diagnostics.Add(diag);
        }

        // ================================================================
        // PATIENT-LEVEL FIELDS (ID, Name, DateOfBirth, Sex, Age, AgeUnit)
        //
        // The LIS puts patient data in a nested object — we navigate to that node first.
        // ================================================================

        JToken? patientNode = null;
        if (hasRawResponse && rawJson is not null)
        {
            try
            {
                patientNode = FindPatientNode(rawJson, structure);
            }
            catch (JsonException)
            {
                // A configured name that the path syntax cannot express leaves the patient node unfound.
            }
        }

        // All patient fields we need to verify against the LIS raw response.
        // Each entry contains: field name, mapped value (from LisPatient after parsing), and a function
        // to extract the mapped column name from LabDataStructure.Patient.Columns.
        var patientFieldChecks = new List<(string FieldName, string MappedValue, Func<PatientColumns?, string?> GetMapped)> {
            ("Patient ID", order?.Patient?.ID, c => c?.Id),
            ("Patient Name", order?.Patient?.Name, c => c?.Name),
            ("Date of Birth", order?.Patient?.DateOfBirth, c => c?.DateOfBirth),
            ("Sex", order?.Patient?.Sex != default(char) ? order?.Patient?.Sex.ToString() : null, c => c?.Sex),
            ("Age", (order?.Patient?.Age ?? 0) > 0 ? order?.Patient?.Age.ToString() : null, c => c?.Age),
            ("Age Unit", order?.Patient?.AgeUnit != default(char) ? order?.Patient?.AgeUnit.ToString() : null, c => c?.AgeUnit),
        };

        foreach (var (fieldName, mappedValue, getMapped) in patientFieldChecks)
        {
            // If FindPatientNode found nothing, patientNode is null here even when the raw
            // response parsed. Every configured patient field then reports RawResponseUnavailable
            // rather than MappedFieldNotFound.
            var diag = DiagnoseFieldFromRaw(fieldName, mappedValue,
                structure?.Patient,
                patientNode,
                hasRawResponse,
                getMapped?.Invoke(structure?.Patient?.Columns),
                // Scans the patient-level node for the mapped column name (e.g. "patient_id") in the LIS raw response
                node => ScanJsonValue(node, getMapped?.Invoke(structure?.Patient?.Columns)),
                true
            );
            diagnostics.Add(diag);
        }

        return diagnostics;
    }

    /// <summary>
    /// Analyzes test mapping status for a large set of LIS tests in one pass.
    /// Uses a batch query so large orders don't hammer the DB.
    /// </summary>
    public static List<TestDiagnostic> DiagnoseTestMappings(List<string> lisTestIds, List<LisTestData>? cachedLisTests, int? supportedDeviceId = null, int? testListId = null)
    {
        var diagnostics = new List<TestDiagnostic>();
        // A null or empty list yields an empty result. A list holding only blank IDs still
        // produces one EmptyTestId entry per ID.
        if (lisTestIds is null || !lisTestIds.Any()) return diagnostics;

        // Blank IDs are kept out of the query but stay in lisTestIds, so each one is still
        // reported below in its original position.
        var mappingsByLisTestId = BatchGetTestMappings(lisTestIds.Where(id => !string.IsNullOrWhiteSpace(id)).ToList(), supportedDeviceId, testListId);
        bool hasDeviceContext = supportedDeviceId.HasValue || testListId.HasValue;

        foreach (var lisTestId in lisTestIds)
        {
            // A null ID is reported as "" so the LisTestId column never shows null.
            var diag = new TestDiagnostic { LisTestId = lisTestId ?? "" };

            if (string.IsNullOrWhiteSpace(lisTestId))
            {
                diag.LisTestName = "(empty)";
                diag.HasMapping = false;
                diag.Status = TestDiagnosticStatus.EmptyTestId;
                diag.Description = "Test ID is empty - cannot check mapping";
                diagnostics.Add(diag);
                continue;
            }

            // The cached test matches on either ID or Code, and the first match wins if both
            // fields hit different entries.
            var lisTest = cachedLisTests?
                .FirstOrDefault(t => t.ID == lisTestId || t.Code == lisTestId);

            diag.LisTestName = lisTest?.Name ?? "Unknown";
            diag.LisCode = lisTest?.Code ?? "";
            diag.LisTestType = lisTest?.TestType ?? "";

            // The dictionary uses ordinal, case-sensitive keys, so an ID differing only in case
            // from the stored lis_test_id reads as unmapped.
            if (mappingsByLisTestId.TryGetValue(lisTestId, out var mapping))
            {
                diag.HasMapping = true;
                diag.DeviceCode = mapping.Code ?? "";
                diag.DeviceName = mapping.DeviceName ?? "";
                diag.MappedTestName = mapping.Name ?? "";
                diag.Status = TestDiagnosticStatus.Mapped;
                diag.Description = $"Mapped to {mapping.Code} on {mapping.DeviceName}";
            }
            else
            {
                diag.HasMapping = false;
                diag.Status = TestDiagnosticStatus.Unmapped;
                // Without a device or test-list filter, "unmapped" means no row exists on any
                // analyzer. A test may still be mapped on one analyzer and missing on another.
                diag.Description = hasDeviceContext
                    ? "No mapping configured in TestData for this device"
                    : "No mapping configured in TestData (no device context — result may differ per analyzer)";
            }

            diagnostics.Add(diag);
        }

        return diagnostics;
    }

    /// <summary>
    /// Gets a summary of diagnostic issues for display in a GridView footer or header.
    /// </summary>
    public static (int TotalFields, int MissingFields, int EmptyFields, int FieldsNotFoundInLis, int RawResponseUnavailable)
        GetFieldDiagnosticsSummary(List<FieldDiagnostic> diagnostics)
    {
        // UsingDefault is never assigned in this file. It only matters for diagnostics built
        // elsewhere that are passed in.
        return (
            diagnostics.Count(d => d.Status != FieldDiagnosticStatus.Ok
                && d.Status != FieldDiagnosticStatus.UsingDefault),     // Every field with an issue
            diagnostics.Count(d => d.Status == FieldDiagnosticStatus.NoMapping),                        // No column name configured
            diagnostics.Count(d => d.Status == FieldDiagnosticStatus.EmptyValue),                       // Value is empty
            diagnostics.Count(d => d.Status == FieldDiagnosticStatus.MappedFieldNotFound),              // The mapped column name is completely absent from LIS response
            diagnostics.Count(d => d.Status == FieldDiagnosticStatus.RawResponseUnavailable)              // Live response was blank/absent — presence could not be verified
        );
    }

    /// <summary>
    /// Gets a summary for test mappings for display in the CollapsiblePanel header/footer.
    /// </summary>
    public static (int TotalTests, int MappedCount, int UnmappedCount, int EmptyCount) GetTestDiagnosticsSummary(List<TestDiagnostic> diagnostics)
    {
        // Every TestDiagnostic gets exactly one of these three statuses, so TotalTests equals
        // Mapped + Unmapped + Empty.
        return (
            diagnostics.Count,
            diagnostics.Count(d => d.Status == TestDiagnosticStatus.Mapped),
            diagnostics.Count(d => d.Status == TestDiagnosticStatus.Unmapped),
            diagnostics.Count(d => d.Status == TestDiagnosticStatus.EmptyTestId)
        );
    }

    // ================================================================
    // PRIVATE HELPERS
    // ================================================================

    /// <summary>
    /// Core comparison logic: checks whether a field value was actually present in the LIS raw response.
    /// Our system can ONLY send data that already exists in the LIS response. If the mapped key isn't there,
    /// nothing will appear in the analyzer.
    /// </summary>
    private static FieldDiagnostic DiagnoseFieldFromRaw(
        string fieldName,
        string? mappedValue,
        object structureSection,        // The equivalent of LabDataStructure.Order or LabDataStructure.Patient — used to check UseStructure flag
        JToken? rawNode,                // The parsed JSON node from the raw LIS response where this section's data lives
        bool hasRawResponse,            // Whether we successfully parsed a valid JSON string
        string? mappedColumnName,       // The column name configured in LabDataStructure (e.g. "sample_no", "patient_id"). Can be null if never configured
        Func<JToken?, string?> scanRawValue,   // Function that searches the JSON node for the mapped column name's value
        bool isPatientField             // True if this is a patient-level field (not order-level)
    )
    {
        var diag = new FieldDiagnostic { FieldName = fieldName };

        bool useStructure = false;
        // A null structureSection matches neither pattern, so useStructure stays false and the
        // field takes the default-section path.
        if (structureSection is Order orderSection)
        {
            useStructure = orderSection.UseStructure;
        }
        else if (structureSection is LabPatient)
        {
            // Patient fields are always checked against their configured column names.
            useStructure = true;
        }

        if (!useStructure)
        {
            // Default section — only the parsed value can be checked.
            diag.MappedTo = null;
            diag.Value = mappedValue ?? "";
            // "N/A" counts as empty here, the same as null or "". This matches the check on the
            // live value further down.
            if (string.IsNullOrEmpty(mappedValue) || mappedValue == "N/A")
            {
                diag.Status = FieldDiagnosticStatus.EmptyValue;
                diag.Description = "Empty value";
            }
            else
            {
                diag.Status = FieldDiagnosticStatus.Ok;
                diag.Description = "Value present";
            }
        }
        else if (string.IsNullOrEmpty(mappedColumnName))
        {
            // Has a structure model, but no column name was ever configured for this field.
            diag.MappedTo = null;
            diag.Value = mappedValue ?? "";
            diag.Status = FieldDiagnosticStatus.NoMapping;
            diag.Description = "No mapping configured in LabDataStructure";
        }
        else if (!hasRawResponse || rawNode is null)
        {
            // Can't do the actual LIS comparison — report the mapped value and note the raw response is gone.
            diag.MappedTo = mappedColumnName;
            diag.Value = mappedValue ?? "";
            diag.Status = FieldDiagnosticStatus.RawResponseUnavailable;
            diag.Description = $"Mapped to '{mappedColumnName}' - raw response unavailable, cannot verify field presence";
        }
        else
        {
            diag.MappedTo = mappedColumnName;

            // We use scanRawValue to search the LIS raw JSON for the mapped column name — this is what tells us
            // whether the LIS actually sent that data. Three possible outcomes:
            // 1. Value is null → the mapped column name doesn't exist in the LIS response at all
            // 2. Value is empty or "N/A" → the LIS included the column without data
            // 3. Otherwise → the LIS sent the data
            string? liveValue = scanRawValue(rawNode);

            // Null means ScanJsonValue found no key at all. An explicit JSON null comes back as ""
            // and lands in the EmptyValue branch instead, so keep those two return values
            // distinct.
            if (liveValue is null)
            {
                // The LIS response has no key by this name — the mapped field isn't provided by this LIS payload.
                diag.Value = "";
                diag.Status = FieldDiagnosticStatus.MappedFieldNotFound;
                diag.Description = $"Mapped to '{mappedColumnName}' but this field was NOT found in LIS raw response";
            }
            else if (string.IsNullOrEmpty(liveValue) || liveValue == "N/A")
            {
                // The LIS included the key but its value is empty — the LIS sent it, just without data.
                diag.Value = "";
                diag.Status = FieldDiagnosticStatus.EmptyValue;
                diag.Description = $"Mapped to '{mappedColumnName}' - field exists in response but value is empty";
            }
            else
            {
                // Normal case: the LIS has this data, properly mapped.
                diag.Value = mappedValue ?? liveValue;
                diag.Status = FieldDiagnosticStatus.Ok;
                diag.Description = $"Mapped to '{mappedColumnName}'";
            }
        }

        return diag;
    }

    /// <summary>
    /// Safely extracts a column value from a parsed JSON node using the configured property name.
    /// Tries several common JSON path patterns in order, and falls back to case-insensitive matching.
    /// Returns null when the property simply isn't there (so callers can distinguish "LIS didn't send it" from "sent it empty").
    /// </summary>
    private static string? ScanJsonValue(JToken? node, string? mappedColumnName)
    {
        if (node is null || string.IsNullOrEmpty(mappedColumnName))
            return null;

        // Try a few common JSON path patterns the API response might use for this key name
        JToken? found = null;
        try
        {
            found = node.SelectToken($"$.{mappedColumnName}")
                 ?? node.SelectToken($"$['{mappedColumnName}']");
        }
        catch (JsonException)
        {
            // Names the path syntax cannot express are matched by the property lookup below.
        }

        // Case-insensitive fallback — the configured name may not match the case LIS uses in its keys
        if (found is null)
        {
            // Children<JProperty>() yields nothing unless node is an object, so for an array or a
            // scalar node the case-insensitive fallback never matches.
            var match = node.Children<JProperty>()
                            .FirstOrDefault(p => string.Equals(p.Name, mappedColumnName, StringComparison.OrdinalIgnoreCase));
            if (match is not null) found = match.Value;
            else return null;
        }

        if (found.Type == JTokenType.Null)
            return "";                                  // Property exists but its value is explicitly null in JSON — counts as "present, but empty"
        // Formatting.None renders objects and arrays as compact JSON text. The quote trim turns
        // the string "20" into 20, and it also strips any quote characters at the ends of the
        // value itself.
        return found.ToString(Formatting.None).Trim('"');
    }

    /// <summary>
    /// Navigates the parsed LIS raw response to locate the patient-level node.
    ///
    /// The navigation strategy:
    /// 1. Use the Order section's Name to find the order node, then the configured patient column inside it.
    /// 2. Fallback: look up the configured patient column at the root.
    /// 3. Last resort: try common default names at the root — handles LIS payloads that don't nest patient data under an Order object.
    /// </summary>
    private static JToken? FindPatientNode(JObject rawJson, LabDataStructure? structure)
    {
        string? orderNodeName = structure?.Order?.Name;
        // The patient property name comes from the Order columns, not the Patient columns.
        // Clearing it disables strategies 1 and 2 and leaves only the fixed fallback names.
        string? patientColumnName = structure?.Order?.Columns?.Patient;  // The JSON property name that holds the patient object inside an Order node

        // --- Strategy 1: Patient object nested under the configured Order node ---
        if (!string.IsNullOrEmpty(orderNodeName))
        {
            // SelectToken returns null when the path is absent, so a missing order node falls
            // through to strategy 2 instead of failing.
            JToken? orderNode = rawJson.SelectToken($"$.{orderNodeName}");
            if (orderNode is not null && !string.IsNullOrEmpty(patientColumnName))
            {
                JToken? nested = orderNode.SelectToken($"$.{patientColumnName}");
                if (nested is not null)
                {
                    return nested;
                }
            }
        }

        // --- Strategy 2: Configured patient column at root level ---
        if (!string.IsNullOrEmpty(patientColumnName))
        {
            JToken? rootCheck = rawJson.SelectToken($"$.{patientColumnName}");
            if (rootCheck is not null)
            {
                return rootCheck;
            }
        }

        // Strategy 3 — try common default patient node names with no Order prefix (last resort).
        // This handles cases where the LIS payload doesn't nest patient data under an Order object
        // and uses a flat structure instead (e.g., root > patient directly).
        foreach (var candidate in new[] { "patient", "Patient", "patient_info" })
        {
            // These names are matched case-sensitively and tried in this order. The first one
            // present wins, even if a later name holds the real patient data.
            JToken? check = rawJson.SelectToken($"$.{candidate}");
            if (check is not null) return check;
        }

        return null;  // Truly not found — either the JSON has no patient node, or configuration prevents a match
    }

    /// <summary>
    /// Looks up multiple test mappings in a single database round-trip instead of N+1 queries (one query per test).
    /// This is critical for large orders — e.g. an order with 50 tests would otherwise produce 50 separate DB calls.
    /// Optionally restricted to a device and/or test list.
    /// </summary>
    private static Dictionary<string, TestData> BatchGetTestMappings(List<string> validTestIds, int? supportedDeviceId = null, int? testListId = null)
    {
        var lookup = new Dictionary<string, TestData>();
        if (!validTestIds.Any()) return lookup;

        try
        {
            using IDbConnection db = Database.GetSqLiteConnection();
            db.Open();

            // Build a parameterized IN clause so no ID is pasted into the SQL text.
            var dynamicParams = new DynamicParameters();
            var inClauses = new List<string>();

            // One SQL parameter is added per ID. SQLite caps the number of host parameters per
            // statement, and exceeding it throws, which the catch below turns into an empty
            // lookup.
            for (int i = 0; i < validTestIds.Count; i++)
            {
                string paramName = $"p{i}";
                inClauses.Add($"@{paramName}");
                dynamicParams.Add(paramName, validTestIds[i]);
            }

            // Parameter names p0..pN never clash with deviceId or testListId, so the optional
            // filters can be appended without renaming.
            var whereParts = new List<string> { $"tests_data.lis_test_id IN ({string.Join(", ", inClauses)})" };

            if (supportedDeviceId.HasValue)
            {
                dynamicParams.Add("deviceId", supportedDeviceId.Value);
                whereParts.Add("tests_data.device_id = @deviceId");
            }

            if (testListId.HasValue)
            {
                dynamicParams.Add("testListId", testListId.Value);
                whereParts.Add("tests_data.test_list_id = @testListId");
            }

            string sql = $@"SELECT tests_data.ID, tests_data.device_id, tests_data.lis_test_id,
                               tests_data.test_list_id, tests_data.name, tests_data.code,
                               tests_data.priority, tests_data.sample_type,
                               tests_data.SendToDevice, tests_data.ReceiveFromDevice,
                               tests_data.precision, tests_data.round_up,
                               test_lists.name AS test_list_name,
                               supported_devices.name AS device_name
                        FROM tests_data
                        LEFT JOIN test_lists ON tests_data.test_list_id = test_lists.ID
                        LEFT JOIN supported_devices ON tests_data.device_id = supported_devices.ID
                        WHERE {string.Join(" AND ", whereParts)}";

            var results = db.Query<TestData>(sql, dynamicParams);
            foreach (var r in results)
            {
                // Only the first row for each lis_test_id is kept. The query has no ORDER BY, so
                // which device's row wins is not fixed when several match.
                if (!string.IsNullOrEmpty(r.LISTestID) && !lookup.ContainsKey(r.LISTestID))
                    lookup[r.LISTestID] = r;
            }
        }
        catch (Exception)
        {
            // Database not available — return an empty lookup so the caller can treat every test as unmapped.
        }

        return lookup;
    }

    /// <summary>
    /// Batch query — fetches ALL test mappings (regardless of device context) for the given LIS test IDs.
    /// 
    /// Unlike BatchGetTestMappings above, this does NOT filter by a specific device ID —
    /// so rows from every supported device come back, each tagged with its owning analyzer.
    /// </summary>
    public static List<TestData> BatchGetAllTestMappings(List<string> validTestIds)
    {
        var results = new List<TestData>();
        // Unlike DiagnoseTestMappings, blank IDs are not filtered here, so the caller must pass
        // only the IDs it wants looked up.
        if (validTestIds is null || !validTestIds.Any()) return results;

        try
        {
            using IDbConnection db = Database.GetSqLiteConnection();
            db.Open();

            // Build a parameterized IN clause — same safe pattern as BatchGetTestMappings above.
            var dynamicParams = new DynamicParameters();
            var inClauses = new List<string>();

            for (int i = 0; i < validTestIds.Count; i++)
            {
                string paramName = $"p{i}";
                inClauses.Add($"@{paramName}");
                dynamicParams.Add(paramName, validTestIds[i]);
            }

            string sql = $@"SELECT tests_data.ID, tests_data.device_id, tests_data.lis_test_id,
                               tests_data.test_list_id, tests_data.name, tests_data.code,
                               tests_data.priority, tests_data.sample_type,
                               tests_data.SendToDevice, tests_data.ReceiveFromDevice,
                               tests_data.precision, tests_data.round_up,
                               test_lists.name AS test_list_name,
                               supported_devices.name AS device_name
                        FROM tests_data
                        LEFT JOIN test_lists ON tests_data.test_list_id = test_lists.ID
                        LEFT JOIN supported_devices ON tests_data.device_id = supported_devices.ID
                        WHERE tests_data.lis_test_id IN ({string.Join(", ", inClauses)})";

            var rows = db.Query<TestData>(sql, dynamicParams);
            // Rows are not de-duplicated. A test mapped on several devices appears once per device
            // row.
            results.AddRange(rows);
        }
        catch (Exception)
        {
            // Database not available — return whatever we have (possibly empty).
        }

        return results;
    }

    /// <inheritdoc cref="LISSettingsService.GetLabDataStructureSettings"/>
    private static LabDataStructure? SafeGetLabDataStructure()
    {
        try
        {
            // A null return is handled the same way as a failure. Every field then takes the
            // default-section path, with no mapping and no raw comparison.
            return LISSettingsService.GetLabDataStructureSettings();
        }
        catch
        {
            // Any failure falls back gracefully to null,
            // meaning "analyze without any custom mapping context".
            return null;
        }
    }
}
