/*
 * Drives a Dirui CM-180 analyzer over HL7 v2.3.1. It reads OBX results of type NM or ST, and takes
 * the sample barcode from OBR. It answers queries with a DSR^Q03 carrying three DSP segments.
 * Per-analyzer JSON settings choose the message encoding and whether item codes get the "&5"
 * suffix; they are reloaded whenever a matching setting is updated. SendOrder must store the QRD
 * rack and dilution values before GetDSPRecord runs, because the DSP builder reads those instance
 * properties.
 */
using PelreTo.DatabaseLayer.Models;
using PelreTo.DatabaseLayer.Models.DatabaseEventArgs;
using PelreTo.Enums.Protocol;
using PelreTo.LisLayer.Models;
using PelreTo.Models;
using PelreTo.Models.AppEventArgs;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace PelreTo.Evaluators.HL7.Dirui
{
   public class CM_180 : HL7, IHasExtraOptions
   {
      /// <summary>
      /// The setting row for this analyzer; may be null, which LoadSettings treats as an empty JSON
      /// object.
      /// </summary>
      protected Setting SettingData;
      /// <summary>
      /// Built as prefix plus analyzer ID, e.g. analyzer 7 gives "CM180ExtraOptions_7"; used both
      /// to load settings and to filter update events.
      /// </summary>
      protected readonly string SettingName;

      public static string SettingKeyPrefix => "CM180ExtraOptions";

      /// <summary>
      /// The keys here are the same ones LoadSettings reads, and the default values match its
      /// fallbacks ("Default" encoding, immunology on).
      /// </summary>
      public static List<ExtraOptionField> GetSchema()
      {
         return [
            new ExtraOptionField
            {
               Key = "Encoding",
               Label = "Encoding",
               Type = "select",
               Value = "Default",
               Options = ["Default", "ASCII", "UTF-8", "Unicode"]
            },
            new ExtraOptionField
            {
               Key = "Dirui_Immunology_Mode",
               Label = "Immunology Mode (&5 suffix on DSP items)",
               Type = "checkbox",
               Value = true
            }
         ];
      }

      // When enabled, each test item code in the DSP item segment is sent with the "&5" suffix; otherwise the plain code is sent. Read from the settings JSON.
      protected bool ImmunologyMode { get; set; } = true;
      // Rack position taken from the QRD of the current query and echoed back in DSP|2.
      private string QueriedRackPosition { get; set; } = "";
      /// <summary>
      /// QRD-11 of the current query, echoed in DSP|2 field 12; kept until the next SendOrder
      /// overwrites it.
      /// </summary>
      private string QueriedDilution { get; set; } = "";

      /// <summary>
      /// Big-endian UTF-16 is both the initial value and the value for "Default", any unknown name,
      /// and a settings load failure.
      /// </summary>
      private Encoding _messageEncoding = Encoding.BigEndianUnicode;

      public override Encoding MessageEncoding => _messageEncoding;

      private static readonly string[] separator = new string[] { "\r" };

      public CM_180(Analyzer analyzer) : base(analyzer)
      {
         VersionID = "2.3.1";
         CharacterSet = "UNICODE"; // UTF-16
         DeviceName = "CM-180";

         // The name must be built before the setting is fetched; Analyzer is available here
         // because the base constructor has already run.
         SettingName = SettingKeyPrefix + "_" + Analyzer.ID.ToString();

         SettingData = Setting.GetSettingsByName(SettingName);
         LoadSettings();

         // Subscribing lets later edits to this analyzer's setting take effect without recreating
         // the evaluator.
         Setting.OnSettingsUpdated += Setting_OnSettingsUpdated;

         LogVerbose(PelreTo.Enums.Logging.VerboseCategory.SessionLifecycle,
            $"CM-180 evaluator initialized (HL7 v2.3.1, UTF-16, ImmunologyMode={ImmunologyMode})");
      }

      protected void LoadSettings()
      {
         try
         {
            // A null or blank value becomes an empty object, so every option falls back to its
            // default.
            var settings = string.IsNullOrWhiteSpace(SettingData?.Value) ? new JObject() : JObject.Parse(SettingData.Value);

            string encoding = settings["Encoding"]?.ToString() ?? "Default";
            _messageEncoding = encoding switch
            {
               "ASCII" => Encoding.ASCII,
               "UTF-8" => Encoding.UTF8,
               "Unicode" => Encoding.Unicode,
               _ => Encoding.BigEndianUnicode
            };

            // A missing key means true; a present one goes through Convert.ToBoolean, so "False"
            // gives false. A value such as "yes" throws and lands in the catch.
            ImmunologyMode = settings["Dirui_Immunology_Mode"] == null ||
                             Convert.ToBoolean(settings["Dirui_Immunology_Mode"].ToString());
         }
         catch (Exception ex)
         {
            LogSystem("Error loading CM-180 settings: " + ex.Message, "ERROR");
            // On any failure both options are reset to defaults, even if the encoding had already
            // been parsed successfully.
            _messageEncoding = Encoding.BigEndianUnicode;
            ImmunologyMode = true;
         }
      }

      protected void Setting_OnSettingsUpdated(object sender, SettingsUpdatedEventArgs e)
      {
         // Updates to settings of other analyzers are ignored because only an exact name match
         // reloads.
         if (e.NewSetting.Name == SettingName)
         {
            SettingData = e.NewSetting;
            LoadSettings();
         }
      }

      protected override string GetOrderSampleNumber(string Message)
      {
         LogVerbose(PelreTo.Enums.Logging.VerboseCategory.OrderRequest, "CM-180 - Extracting sample number from OBR segment");

         // Every OBR is examined in order; an OBR whose fields 2 and 3 are both empty is skipped
         // and the search goes on to the next one.
         string[] recordsData = Message.Split(separator, StringSplitOptions.RemoveEmptyEntries);
         foreach (string record in recordsData)
         {
            if (GetRecordType(record) == ObservationRequestRecordType)
            {
               // Field 2 holds the sample barcode; field 3 is used as fallback when field 2 is empty.
               var fields = record.Split('|');
               // For example "OBR|1|S123^A|" gives "S123", since only the first component is kept.
               string sampleNumber = fields.Length > 2 ? FirstComponent(fields[2]) : "";
               if (string.IsNullOrEmpty(sampleNumber))
               {
                  sampleNumber = fields.Length > 3 ? FirstComponent(fields[3]) : "";
                  if (!string.IsNullOrEmpty(sampleNumber))
                     LogVerboseParsing(ObservationRequestRecordType, "Field3_SampleNumber_Fallback", sampleNumber);
               }
               else
               {
                  LogVerboseParsing(ObservationRequestRecordType, "Field2_SampleBarcode", sampleNumber);
               }
               if (!string.IsNullOrEmpty(sampleNumber))
               {
                  LogVerbose(PelreTo.Enums.Logging.VerboseCategory.OrderRequest, "Sample number extracted: " + sampleNumber);
                  return sampleNumber;
               }
            }
         }
         LogVerbose(PelreTo.Enums.Logging.VerboseCategory.ValidationCheck, "OBR segment not found or missing sample ID - returning empty");
         return "";
      }

      protected override Result GetResult(string segment)
      {
         LogVerbose(PelreTo.Enums.Logging.VerboseCategory.ResultProcessing, "CM-180 - Extracting result from OBX segment");

         // Both "NM" and "ST" observations are accepted.
         var fields = segment.Split('|');
         // Requiring at least five fields guards the reads of fields 3 and 4 below; here the value
         // type is read from field 1.
         if (fields.Length < 5 || (fields[1] != "NM" && fields[1] != "ST"))
         {
            var obxType = fields.Length > 1 ? fields[1] : "";
            LogVerbose(PelreTo.Enums.Logging.VerboseCategory.ValidationCheck, $"Result skipped: Type={obxType} (not 'NM'/'ST')");
            return new Result { CanSave = false };
         }

         // Only the first '^' component of field 3 is the code, e.g. "ALT^U/L" gives "ALT".
         string testCode = fields[3].Split('^')[0].Trim();
         string resultValue = fields[4].Trim();

         // Items sent without a value are skipped with their own reason.
         if (string.IsNullOrEmpty(resultValue))
         {
            LogVerbose(PelreTo.Enums.Logging.VerboseCategory.ValidationCheck, $"Result skipped: empty value for test '{testCode}'");
            // Unlike a wrong-type skip, this result keeps the code, value and reason.
            return new Result { CanSave = false, DeviceTestCode = testCode, ResultValue = resultValue, SkipReason = "empty value" };
         }

         LogVerboseParsing(ObservationResultRecordType, "Field3_ItemCode", testCode);
         LogVerboseParsing(ObservationResultRecordType, "Field4_ResultValue", resultValue);

         // Results are always passed as plain test codes, with an empty sub-test code; there is no
         // group mode here.
         var result = ProcessDeviceResult(testCode, resultValue, BarCode, "");

         LogVerbose(PelreTo.Enums.Logging.VerboseCategory.ResultProcessing, $"Result processed: TestCode={result.LisTestCode}, CanSave={result.CanSave}");

         return result;
      }

      /// <summary>
      /// CM-180 uses DSR^Q03 (Display Response) instead of ORR.
      /// Overrides HL7.SendOrder to build the DSP segments.
      /// </summary>
      protected override void SendOrder(string message, LisOrder order,
         List<TestData> orderTests)
      {
         LogVerbose(PelreTo.Enums.Logging.VerboseCategory.DataSending,
            $"CM-180 - Building DSR^Q03 order response for sample {BarCode} with {orderTests.Count} test(s)");

         // The header below echoes RequestMessageControlID, not this counter.
         MessageControlID++;

         // Rack position and dilution flag are taken from the QRD of this query and echoed back in DSP|2; empty when the message has no QRD segment.
         QueriedRackPosition = GetQRDFieldValue(message, 10);
         QueriedDilution = GetQRDFieldValue(message, 11);
         LogVerbose(PelreTo.Enums.Logging.VerboseCategory.OrderParsing,
            $"QRD echo captured: rack^position='{QueriedRackPosition}', dilution='{QueriedDilution}'");

         string dt = System.DateTime.Now.ToString("yyyyMMddHHmmss");
         // MSH is wrapped between vt and the closing fs+cr. It carries the device name and
         // DSR^Q03, echoes the request control ID, and ends with the character set followed by
         // empty fields.
         string orderMessage = $"{vt}MSH|^~\\&|PelreTo||{DeviceName}||{dt}||DSR^Q03|" +
            $"{RequestMessageControlID}|P|{VersionID}||||||{CharacterSet}|||{cr}";
         orderMessage += "MSA|OK|" + RequestMessageControlID + "|Data found, not errors|||0|" + cr;
         orderMessage += GetDSPRecord(order, orderTests);
         orderMessage += fs + cr;

         LogVerbose(PelreTo.Enums.Logging.VerboseCategory.DataSending,
            "DSR^Q03 order message constructed with MSH/MSA(OK)/DSP×3");

         // The extra "\r\n" is only in the logged copy; the sent message ends with fs+cr.
         LogDeviceMessage(orderMessage + "\r\n", PelreTo.Enums.Logging.LogDirection.Out, PelreTo.Enums.Logging.Participant.Device);
         LogOrderSentToDevice();

         SendMessage(new EvaluatorMessageEventArgs(orderMessage));
         Timer.Reset();
      }

      /// <summary>
      /// Only the first QRD segment is read, with index 0 being the segment name. If that segment
      /// is too short for the requested index, "" is returned, e.g. a QRD with eight fields asked
      /// for index 10.
      /// </summary>
      private string GetQRDFieldValue(string message, int fieldNumber)
      {
         string[] recordsData = message.Split(separator, StringSplitOptions.RemoveEmptyEntries);
         foreach (string record in recordsData)
         {
            if (GetRecordType(record) == QueryDefinitionSegmentRecordType)
            {
               var fields = record.Split('|');
               if (fields.Length <= fieldNumber) return "";
               return fields[fieldNumber].Trim();
            }
         }
         return "";
      }

      /// <summary>
      /// Builds DSR^Q03 triple: DSP|1 (patient) + DSP|2 (order) + DSP|3 (item list).
      /// </summary>
      protected override string GetDSPRecord(LisOrder order, List<TestData> orderTests)
      {
         PelreTo.LisLayer.Models.LIS.Patient patient = order.Patient;
         // Stat if the order priority is "S" or any single test has priority "Stat".
         bool isStat = order.Priority == "S" || orderTests.Any(t => t.Priority == "Stat");

         // Sample type from order or first test
         string sampleType = order.SampleType;
         if (string.IsNullOrEmpty(sampleType))
            sampleType = orderTests.FirstOrDefault(t => !string.IsNullOrEmpty(t.SampleType))?.SampleType ?? "";

         // DSP|1: Specimen/Patient Information
         string[] dsp1 = new string[32];
         dsp1[0] = "DSP";
         dsp1[1] = "1";
         dsp1[3] = patient.ID;                                              // F3: Patient ID
         // Names longer than 30 characters are cut to their first 30.
         dsp1[5] = patient.Name.Length <= 30 ? patient.Name : patient.Name[..30]; // F5: Patient name (30 max)
         dsp1[8] = patient.Sex is 'M' or 'F' ? patient.Sex.ToString() : "O"; // F8: Sex
         // Any age unit other than D, H, M or Y is sent as Y; age 45 with unit 'X' becomes "45^Y".
         char ageUnit = patient.AgeUnit is 'D' or 'H' or 'M' or 'Y' ? patient.AgeUnit : 'Y';
         dsp1[31] = $"{patient.Age}^{ageUnit}";                              // F31: Age^AgeUnits

         // DSP|2: Order Information
         string[] dsp2 = new string[48];
         dsp2[0] = "DSP";
         dsp2[1] = "2";
         dsp2[2] = BarCode;                                                 // F2: Sample barcode
         dsp2[5] = isStat ? "Y" : "N";                                     // F5: Stat flag Y/N
         dsp2[7] = System.DateTime.Now.ToString("yyyyMMddHHmmss");          // F7: Time stamp
         dsp2[10] = QueriedRackPosition;                                    // F10: Rack^position from QRD (empty when QRD absent)
         dsp2[12] = QueriedDilution;                                       // F12: Dilution flag from QRD (empty when QRD absent)
         dsp2[15] = GetSampleTypeCode(sampleType);                          // F15: Sample type

         // DSP|3: Analysis Item Information — '^'-separated item codes, each with the "&5" suffix when ImmunologyMode is enabled.
         string itemCodes = string.Join('^', orderTests.Select(t => ImmunologyMode ? $"{t.Code}&5" : t.Code));
         string dsp3 = $"DSP|3|{orderTests.Count}|{itemCodes}";

         LogVerbose(PelreTo.Enums.Logging.VerboseCategory.DataSending,
            $"CM-180 - DSP triple built: patient block, order block (rack='{QueriedRackPosition}', dilution='{QueriedDilution}'), {orderTests.Count} item(s), immunology suffix {(ImmunologyMode ? "ON" : "OFF")}");

         return string.Join('|', dsp1) + cr +
                string.Join('|', dsp2) + cr +
                dsp3 + cr;
      }

      /// <summary>
      /// Maps sample type name to CM-180 code.
      /// </summary>
      private static string GetSampleTypeCode(string? sampleType)
      {
         // Input is trimmed and lowercased, so " Serum" gives "0". Null, empty or whitespace-only
         // also give "0", and any unlisted name, e.g. "saliva", gives "6", the same as "other".
         return sampleType?.Trim().ToLowerInvariant() switch
         {
            "serum" => "0",
            "urine" => "1",
            "plasma" => "2",
            "cerebrospinal fluid" or "csf" => "3",
            "gastric juice" => "4",
            "ascites" => "5",
            "other" => "6",
            "whole blood" => "7",
            null or "" => "0",
            _ => "6"
         };
      }

      /// <summary>
      /// CM-180 uses DSR^Q03 instead of ACK^R01 for queries.
      /// For "no data found" response, builds minimal DSR^Q03 with MSA NF.
      /// </summary>
      protected override void SendAck(bool isOk = true)
      {
         LogVerbose(PelreTo.Enums.Logging.VerboseCategory.DataSending,
            $"CM-180 - Building acknowledgment (IsOk={isOk}, Type={RequestType})");

         // Used only in the query branch; result acknowledgements use ACK^R01.
         const string msgType = "DSR^Q03";
         string dt = System.DateTime.Now.ToString("yyyyMMddHHmmss");

         if (RequestType == RequestType.Result)
         {
            // Result acknowledgment: MSH/MSA only
            string resultAck = $"{vt}MSH|^~\\&|PelreTo||{DeviceName}||{dt}||ACK^R01|" +
               $"{RequestMessageControlID}|P|{VersionID}||||||{CharacterSet}{cr}";

            if (isOk)
            {
               resultAck += "MSA|AA|" + RequestMessageControlID + "|Message accepted|||0|" + cr + fs + cr;
               LogVerbose(PelreTo.Enums.Logging.VerboseCategory.DataSending,
                  "ACK^R01 message constructed with MSA|AA (accepted)");
            }
            else
            {
               // The error acknowledgement uses MSA|AE with code 100 in MSA-6, where success uses
               // 0.
               resultAck += "MSA|AE|" + RequestMessageControlID + "|Segment sequence error|||100|" + cr + fs + cr;
               LogVerbose(PelreTo.Enums.Logging.VerboseCategory.DataSending,
                  "ACK^R01 message constructed with MSA|AE (error)");
            }

            LogDeviceMessage(resultAck, PelreTo.Enums.Logging.LogDirection.Out, PelreTo.Enums.Logging.Participant.Device);
            SendMessage(new EvaluatorMessageEventArgs(resultAck));
         }
         else
         {
            // Query branch: the DSR^Q03 order response is the only answer to a query, so nothing is sent when the query is OK; otherwise a DSR^Q03 with MSA NF (no data found) is sent.
            if (isOk)
            {
               LogVerbose(PelreTo.Enums.Logging.VerboseCategory.DataSending,
                  "CM-180 - Query ACK skipped (DSR^Q03 is the sole response per protocol)");
               // Returning here sends nothing, because for a successful query SendOrder has
               // already produced the response.
               return;
            }

            string dataAck = $"{vt}MSH|^~\\&|PelreTo||{DeviceName}||{dt}||{msgType}|" +
               $"{RequestMessageControlID}|P|{VersionID}||||||{CharacterSet}|||{cr}";

            dataAck += "MSA|NF|" + RequestMessageControlID + "|No data found, not errors|||0|" + cr + fs + cr;

            LogVerbose(PelreTo.Enums.Logging.VerboseCategory.DataSending,
               "DSR^Q03 message constructed with MSA|NF (no data found)");

            LogDeviceMessage(dataAck, PelreTo.Enums.Logging.LogDirection.Out, PelreTo.Enums.Logging.Participant.Device);
            SendMessage(new EvaluatorMessageEventArgs(dataAck));
         }
      }

      /// <summary>
      /// Returns the first '^'-delimited component of a field, trimmed.
      /// </summary>
      private static string FirstComponent(string field)
      {
         // " S1^x " gives "S1"; a field without '^' is returned whole after trimming.
         string trimmed = field.Trim();
         if (trimmed.Contains('^'))
            trimmed = trimmed.Split('^')[0].Trim();
         return trimmed;
      }
   }
}
