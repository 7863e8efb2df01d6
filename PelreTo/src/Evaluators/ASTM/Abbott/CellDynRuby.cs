/*
 * Parses a buffered ASTM message record by record, turning query records into order requests and
 * turning order, patient and result records into LisResult entries in Results. AnalyzeMessage
 * splits FullMessage on carriage returns and dispatches on the record type. Each O record sets
 * BarCode and starts a session, and every later R record is saved under that BarCode. A P record's
 * field 15 is held in ESRResult and GroupResult until the next O record turns both into results
 * and clears them. All three result paths resolve a device code the same way and send it to
 * ProcessDeviceResult either as a subtest code or as a direct test code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PelreTo.DatabaseLayer.Models;
using PelreTo.Enums.Protocol;
using PelreTo.Enums.Logging;
using PelreTo.LisLayer.Models;
using PelreTo.LisLayer.Models.LIS;
using PelreTo.DatabaseLayer.Enums;
using PelreTo.Models;


namespace PelreTo.Evaluators.ASTM.Abbott
{
    /// <summary>
    /// Relies on inherited members for FullMessage, BarCode, Results, the session calls and the
    /// logging helpers; this class only parses records and maps device codes.
    /// </summary>
    public class CellDynRuby : ASTM, IGroupResultSupport
    {
        /// <summary>
        /// Overwritten by every O record with component 3 of field 4; nothing else in this class
        /// reads it.
        /// </summary>
        protected string TestCode { get; set; }
        /// <summary>
        /// Carries the ESR part of the last P record's field 15 until the next O record consumes
        /// and clears it; an empty string means nothing is pending. It is an instance field, so a
        /// value from a P record with no following O record is still pending in the next
        /// AnalyzeMessage call.
        /// </summary>
        protected string ESRResult = "";
        /// <summary>
        /// Has the same lifecycle as ESRResult, for the second component of field 15; it stays
        /// empty when field 15 has no '^'.
        /// </summary>
        protected string GroupResult = "";

        public CellDynRuby(Analyzer analyzer) : base(analyzer)
        {
            DeviceName = "CellDyn Ruby";
            LogVerbose(VerboseCategory.SessionLifecycle,
                      "CellDynRuby evaluator initialized (ASTM protocol, group result support enabled)");
        }

        /// <summary>
        /// Returns empty, so the order session started from a Q record carries no instrument
        /// specimen.
        /// </summary>
        protected override string GetOrderInstrumentSpecimen(string message)
        {
            return "";
        }

        /// <summary>
        /// Returns empty, so DeviceSampleType is blank for every Q record.
        /// </summary>
        protected override string GetOrderSampleType(string message)
        {
            return "";
        }

        /// <summary>
        /// Reads both the sample number and the test code from one O record, so it expects at least
        /// five '|' fields and at least four '^' components in field 4; shorter records make the
        /// indexing throw.
        /// </summary>
        protected override string GetOrderSampleNumber(string message)
        {
            LogVerbose(VerboseCategory.OrderRequest,
                      "CellDynRuby - Extracting sample number from order record");

            string[] items = message.Split('|');
            // For example, the record "O|1|12345^A||^^^CBC" gives field 2 "12345^A", and its first
            // component trimmed is "12345".
            string SampleNumber = items[2].Split('^'.ToString())[0].Trim();
            string[] testCodes = items[4].Split('^'.ToString());
            // In the same example, field 4 "^^^CBC" splits into "", "", "", "CBC", so TestCode
            // becomes "CBC".
            TestCode = testCodes[3];

            LogVerboseParsing("O", "Field2_Component0_SampleNumber", SampleNumber);
            LogVerboseParsing("O", "Field4_Component3_TestCode", TestCode);
            LogVerbose(VerboseCategory.OrderRequest,
                      $"Sample number extracted: {SampleNumber}");

            return SampleNumber.Trim();
        }

        protected override Result GetResult(string record)
        {
            LogVerbose(VerboseCategory.ResultProcessing,
                      "CellDynRuby - Extracting result from ASTM result record");

            // The device code is component 6 of field 2 and the raw value is field 3. For example,
            // "R|1|^^^^^^WBC|7.5" gives deviceCode "WBC" and value "7.5"; fewer components throw,
            // which AnalyzeMessage catches and logs.
            string[] items = record.Split('|');
            string[] testCodes = items[2].Split('^'.ToString());
            string deviceCode = testCodes[6];
            string value = items[3];

            LogVerboseParsing("R", "Field2_Component6_DeviceCode", deviceCode);
            LogVerboseParsing("R", "Field3_ResultValue", value);
            LogVerbose(VerboseCategory.TestMapping,
                      $"Resolving test configuration for device code '{deviceCode}' (group-capable device)");

            // Use group-capable device resolution that checks group context first
            TestData? detectedTest = ResolveTestForGroupCapableDevice(deviceCode, BarCode);

            if (detectedTest == null)
            {
                LogVerbose(VerboseCategory.TestMapping,
                          $"Test resolution failed: Device code '{deviceCode}' not configured");
                LogTestIgnored(deviceCode, "", "not configured", "", value);
                // AnalyzeMessage does not add a Result with CanSave false to Results; it logs it
                // as ignored.
                return new Result { CanSave = false };
            }

            LogVerbose(VerboseCategory.TestMapping,
                      $"Test resolved: DeviceCode={deviceCode} ? Test={detectedTest.Name} (ID={detectedTest.ID})");

            // Check if device code is a subtest code (group result scenario)
            bool isSubTest = SubTest.GetSubTestsByTestID(detectedTest.ID)
                                   .Any(st => st.SubTestCode == deviceCode);

            string processingMode = isSubTest ? "Group mode (subtest processing)" : "Individual mode (direct test)";
            LogVerbose(VerboseCategory.ResultProcessing,
                      $"Processing mode: {processingMode} (HasSubTests={isSubTest})");

            // Process device result with group result support
            Result res = isSubTest
                ? ProcessDeviceResult("", value, BarCode, deviceCode)  // Group mode
                : ProcessDeviceResult(deviceCode, value, BarCode);      // Individual mode

            LogVerbose(VerboseCategory.ResultProcessing,
                      $"Result processed: TestCode={res.LisTestCode}, SubTestCode={res.LisSubTestCode}, CanSave={res.CanSave}");

            return res;
        }

        /// <summary>
        /// Resolves the ESR value from the P record under the fixed device code "ESR", so an ESR
        /// value is only stored if a test or subtest is configured with exactly that code. It is
        /// virtual so a derived evaluator can change the mapping.
        /// </summary>
        protected virtual Result GetESRResult(string value)
        {
            LogVerbose(VerboseCategory.ResultProcessing,
                      $"CellDynRuby - Processing ESR result (value={value})");

            string deviceCode = "ESR";
            LogVerbose(VerboseCategory.TestMapping,
                      $"Resolving ESR test configuration");

            // Use group-capable device resolution that checks group context first
            TestData? detectedTest = ResolveTestForGroupCapableDevice(deviceCode, BarCode);

            if (detectedTest == null)
            {
                LogVerbose(VerboseCategory.ValidationCheck,
                          $"ESR test not configured - skipping");
                LogTestIgnored(deviceCode, "", "not configured", "", value);
                return new Result { CanSave = false };
            }

            // Check if device code is a subtest code (group result scenario)
            bool isSubTest = SubTest.GetSubTestsByTestID(detectedTest.ID)
                                   .Any(st => st.SubTestCode == deviceCode);

            string processingMode = isSubTest ? "Group mode" : "Individual mode";
            LogVerbose(VerboseCategory.ResultProcessing,
                      $"ESR processing mode: {processingMode}");

            // Process device result with group result support
            return isSubTest
                ? ProcessDeviceResult("", value, BarCode, deviceCode)   // Group mode
                : ProcessDeviceResult(deviceCode, value, BarCode);       // Individual mode
        }

        /// <summary>
        /// Mirrors GetESRResult for the second component of P field 15, using the fixed device code
        /// "Group"; without a matching configuration the value is logged as ignored and not saved.
        /// </summary>
        protected virtual Result GetGroupResult(string value)
        {
            LogVerbose(VerboseCategory.ResultProcessing,
                      $"CellDynRuby - Processing Group result (value={value})");

            string deviceCode = "Group";
            LogVerbose(VerboseCategory.TestMapping,
                      $"Resolving Group test configuration");

            // Use group-capable device resolution that checks group context first
            TestData? detectedTest = ResolveTestForGroupCapableDevice(deviceCode, BarCode);

            if (detectedTest == null)
            {
                LogVerbose(VerboseCategory.ValidationCheck,
                          $"Group test not configured - skipping");
                LogTestIgnored(deviceCode, "", "not configured", "", value);
                return new Result { CanSave = false };
            }

            // Check if device code is a subtest code (group result scenario)
            bool isSubTest = SubTest.GetSubTestsByTestID(detectedTest.ID)
                                   .Any(st => st.SubTestCode == deviceCode);

            string processingMode = isSubTest ? "Group mode" : "Individual mode";
            LogVerbose(VerboseCategory.ResultProcessing,
                      $"Group processing mode: {processingMode}");

            // Process device result with group result support
            return isSubTest
                ? ProcessDeviceResult("", value, BarCode, deviceCode)   // Group mode
                : ProcessDeviceResult(deviceCode, value, BarCode);       // Individual mode
        }

        protected override void AnalyzeMessage()
        {
            LogVerbose(VerboseCategory.DataParsing,
                      "CellDynRuby - Analyzing ASTM message");

            // Blank pieces between consecutive carriage returns are dropped, so an empty line
            // never reaches the record dispatch.
            string[] records = FullMessage.Split(separator, StringSplitOptions.RemoveEmptyEntries);

            foreach (var record in records)
            {
                string recordType = GetRecordType(record);
                LogVerbose(VerboseCategory.DataParsing,
                          $"Processing record type: {recordType}");

                // Patient records produce no result by themselves; they only stage ESR and group
                // values for the O record that follows.
                if (recordType == "P")
                {
                    LogVerbose(VerboseCategory.DataParsing,
                              "CellDynRuby - Processing patient record for ESR/Group results");

                    string[] items = record.Split('|');

                    // Patient record field 15 contains "ESR^Group"
                    if (items.Length > 15 && !string.IsNullOrEmpty(items[15]))
                    {
                        // Field 15 is expected as "ESR^Group". A missing group component is read as empty.
                        string[] esrRes = items[15].Split('^');
                        ESRResult = esrRes[0].Trim();
                        // For example, field 15 "20^X" stages ESR "20" and group "X", while "20"
                        // alone stages ESR "20" and an empty group.
                        GroupResult = esrRes.Length > 1 ? esrRes[1].Trim() : "";

                        LogVerboseParsing("P", "Field15_Component0_ESR", ESRResult);
                        LogVerboseParsing("P", "Field15_Component1_Group", GroupResult);
                        LogVerbose(VerboseCategory.DataParsing,
                                  $"ESR and Group results extracted: ESR={ESRResult}, Group={GroupResult}");
                    }
                }
                else if (recordType == "Q")
                {
                    LogVerbose(VerboseCategory.OrderRequest,
                              "CellDynRuby - Processing query record for order request");

                    // A query asks for an order download: BarCode is taken from the query, and the
                    // sample type and specimen come from the empty-returning overrides above.
                    BarCode = GetQuerySampleNumber(record);
                    StartSession(BarCode, SessionType.Order);
                    DeviceSampleType = GetOrderSampleType(record);
                    InstrumentSpecimen = GetOrderInstrumentSpecimen(record);
                    RequestType = RequestType.Order;

                    LogVerbose(VerboseCategory.OrderRequest,
                              $"Order request received for sample: {BarCode}");
                    LogOrderRequest(BarCode);
                }
                else if (recordType == "O")
                {
                    LogVerbose(VerboseCategory.ResultProcessing,
                              "CellDynRuby - Processing test order record for results");

                    // Each O record starts a new sample. R records that follow are added to
                    // Results under this BarCode, so R records must follow their O record.
                    BarCode = GetOrderSampleNumber(record);
                    // Result messages also open an Order-type session; it is RequestType.Result
                    // that marks this message as carrying results.
                    StartSession(BarCode, SessionType.Order);
                    RequestType = RequestType.Result;

                    LogVerbose(VerboseCategory.ResultProcessing,
                              $"Result message received for sample: {BarCode}");
                    LogOrderRequest(BarCode);

                    // Process ESR result if present (from patient record)
                    if (!string.IsNullOrEmpty(ESRResult))
                    {
                        try
                        {
                            Result result = GetESRResult(ESRResult);
                            // A result is stored only when it has a non-empty value and the
                            // mapping allows saving; anything else is logged as ignored.
                            if (!string.IsNullOrEmpty(result.ResultValue) && result.CanSave)
                            {
                                var lisResult = new LisResult
                                {
                                    SampleNumber = BarCode,
                                    TestCode = result.LisTestCode,
                                    SubTestCode = result.LisSubTestCode,
                                    Result = result.ResultValue
                                };
                                Results.Add(lisResult);
                                LogTestResult(result.DeviceTestCode ?? "", result.TestName, result.ResultValue, "", result.DeviceSubTestCode);
                            }
                            else
                            {
                                // An empty value is reported as "empty value"; a non-empty value
                                // that cannot be saved is reported as "not mapped".
                                var reason = string.IsNullOrEmpty(result.ResultValue) ? "empty value" : "not mapped";
                                LogTestIgnored(result.DeviceTestCode ?? "", result.TestName, reason, result.DeviceSubTestCode, result.ResultValue ?? "");
                            }
                        }
                        catch (Exception ex)
                        {
                            LogMonitorError("Result processing error: " + ex.Message);
                        }
                        // Cleared after the try/catch, so an ESR value whose processing threw is
                        // not carried over to a later sample.
                        ESRResult = "";
                    }

                    // Process Group result if present (from patient record)
                    if (!string.IsNullOrEmpty(GroupResult))
                    {
                        try
                        {
                            Result result = GetGroupResult(GroupResult);
                            if (!string.IsNullOrEmpty(result.ResultValue) && result.CanSave)
                            {
                                var lisResult = new LisResult
                                {
                                    SampleNumber = BarCode,
                                    TestCode = result.LisTestCode,
                                    SubTestCode = result.LisSubTestCode,
                                    Result = result.ResultValue
                                };
                                Results.Add(lisResult);
                                LogTestResult(result.DeviceTestCode ?? "", result.TestName, result.ResultValue, "", result.DeviceSubTestCode);
                            }
                            else
                            {
                                var reason = string.IsNullOrEmpty(result.ResultValue) ? "empty value" : "not mapped";
                                LogTestIgnored(result.DeviceTestCode ?? "", result.TestName, reason, result.DeviceSubTestCode, result.ResultValue ?? "");
                            }
                        }
                        catch (Exception ex)
                        {
                            LogMonitorError("Result processing error: " + ex.Message);
                        }
                        // Cleared after the try/catch for the same reason as ESRResult, so each
                        // staged group value is attempted once.
                        GroupResult = "";
                    }
                }
                else if (recordType == "R")
                {
                    // Result record - processed regardless of RequestType
                    try
                    {
                        // Uses whatever BarCode the last O record set; an R record that comes
                        // before any O record in the message is stored under the previous BarCode.
                        Result result = GetResult(record);
                        if (!string.IsNullOrEmpty(result.ResultValue) && result.CanSave)
                        {
                            var lisResult = new LisResult
                            {
                                SampleNumber = BarCode,
                                TestCode = result.LisTestCode,
                                SubTestCode = result.LisSubTestCode,
                                Result = result.ResultValue
                            };
                            Results.Add(lisResult);
                            LogTestResult(result.DeviceTestCode ?? "", result.TestName, result.ResultValue, "", result.DeviceSubTestCode);
                        }
                        else
                        {
                            var reason = string.IsNullOrEmpty(result.ResultValue) ? "empty value" : "not mapped";
                            LogTestIgnored(result.DeviceTestCode ?? "", result.TestName, reason, result.DeviceSubTestCode, result.ResultValue ?? "");
                        }
                    }
                    catch (Exception ex)
                    {
                        LogMonitorError("Result processing error: " + ex.Message);
                    }
                }
            }
        }

        protected override void SetToIdleMode()
        {
            base.SetToIdleMode();
        }

        /// <summary>
        /// Records are separated by a carriage return alone, matching the ASTM record terminator.
        /// </summary>
        private static readonly string[] separator = new string[] { "\r" };
    }
}
