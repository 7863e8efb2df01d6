using System;
using System.Linq;
using PelreTo.DatabaseLayer.Models;
using PelreTo.Enums.Logging;
using PelreTo.Helpers.Core;
using PelreTo.LisLayer.Models;
using PelreTo.Models;

namespace PelreTo.Evaluators.ASTM.ThermoFisher
{
    public class ThermoFisher : ASTM
    {
        public ThermoFisher(Analyzer analyzer) : base(analyzer) { }

        /// <summary>
        /// Passes a null analyzer to the base class, so DeviceName has to be set here rather than
        /// taken from the analyzer.
        /// </summary>
        public ThermoFisher() : this(null)
        {
            DeviceName = "Thermo Fisher";  // Set DeviceName manually (analyzer is null)
            LogVerbose(VerboseCategory.SessionLifecycle,
                $"ThermoFisher evaluator initialized (ASTM E1381-02: Message-level splitting with 200-byte chunks)");
        }

        #region Order Processing
        protected override string GetOrderInstrumentSpecimen(string message)
        {
            // Thermo Fisher doesn't include instrument specimen in orders
            return "";
        }

        protected override string GetOrderSampleType(string message)
        {
            // Sample type is handled in the main order record building
            return "";
        }

        protected override string GetOrderSampleNumber(string message)
        {
            LogVerbose(VerboseCategory.OrderRequest,
                $"Thermo Fisher - Extracting sample number from order request");

            string[] fields = message.Split('|');
            // The sample number is component 0 of field 2, trimmed. Field 2 must be present or
            // this throws.
            string[] sampleData = fields[2].Split('^');
            string sampleNumber = sampleData[0].Trim();

            LogVerboseParsing("O", "Field2_Component0_SampleNumber", sampleNumber);
            LogVerbose(VerboseCategory.OrderRequest,
                $"Sample number extracted: {sampleNumber}");

            return sampleNumber;
        }
        #endregion

        #region ASTM Standard Records
        /// <summary>
        /// Generates ASTM H (Header) record for Thermo Fisher
        /// </summary>
        protected override string GetHeaderRecord()
        {
            LogVerbose(VerboseCategory.DataSending,
                $"Thermo Fisher - Building ASTM header record");

            string sH = "H";
            
            // The sender field is "1^PelreTo^" followed by the application version. Seven pipes
            // then place "P" in field 12.
            string sHeader = sH + "|\\^&" + new string('|', 3) + "1^PelreTo^"  + PelreTo.Helpers.Core.Helper.GetApplicationVersion() + new string('|', 7) + "P" + cr;

            LogVerbose(VerboseCategory.DataSending,
                $"Header record built: H record with app PelreTo v{PelreTo.Helpers.Core.Helper.GetApplicationVersion()}");
                
            return sHeader;
        }

        /// <summary>
        /// Generates ASTM P (Patient) record for Thermo Fisher
        /// </summary>
        protected override string GetPatientRecord(LisLayer.Models.LIS.Patient patient)
        {
            LogVerbose(VerboseCategory.DataSending,
                $"Thermo Fisher - Building patient record (PatientID={patient.ID}, Name={patient.Name})");
            // iLDx1 patient ID fields
            string sP = "P";

            // Name is trimmed and throws if it is null; ID and date of birth are inserted as they
            // are. Eighteen trailing pipes fix the record length.
            string sPatient = sP + "|1|" + patient.ID + new string('|', 3) + patient.Name.Trim() + new string('|', 2) + patient.DateOfBirth + "|" + patient.Sex + new string('|', 18) + cr;

            LogVerbose(VerboseCategory.DataSending,
                $"Patient record built: P record with ID={patient.ID}, Sex={patient.Sex}, DOB={patient.DateOfBirth}");

            return sPatient;
        }
        #endregion

        #region Driver Hooks for OrderRecord templates
        /// <summary>
        /// Thermo Fisher requires numeric sample type codes:
        /// 1=Serum, 2=Plasma, 3=Urine, 4=CSF, 5=Oralf luid, 6=Whole blood, 7=Hemol. blood, 8=Other
        /// </summary>
        protected override OrderTestResolutionOptions GetResolutionOptions(LisOrder order)
        {
            return new OrderTestResolutionOptions
            {
                SampleTypeOverride = GetSampleTypeNumber(order.SampleType ?? "")
            };
        }

        protected override string FormatTestsForPayload(OrderTestResolutionResult resolution, LisOrder order)
        {
            string sTests = "";
            // Thermo Fisher wraps Test Code in nested '^' containers: ^^^TestCode
            foreach (TestData test in resolution.TestsToSend)
            {
                // Each test becomes "^^^code", joined by '\'. For codes A and B the result is
                // "^^^A\^^^B".
                sTests += new string('^', 3) + test.Code + "\\";
            }
            if (sTests != "")
            {
                sTests = sTests.Substring(0, sTests.Length - 1);
            }
            return sTests;
        }

        protected override string BuildOrderRecord(OrderTestResolutionResult resolution, LisOrder order, string formattedTestPayload)
        {
            // The field order is fixed: priority in field 5, transaction date in 7, action code
            // "N" in 11, sample type in 15 and report type "O" in 25.
            return "O|1|" + order.SampleNumber + "|" + InstrumentSpecimen + "|" + formattedTestPayload + "|" + resolution.Priority + new string('|', 2) + order.TransactionDate + new string('|', 4) + "N" + new string('|', 4) + resolution.SampleType + new string('|', 10) + "O" + cr;
        }

        protected override string GetTerminationRecord()
        {
            // Thermo Fisher specific termination (Normal end)
            return "L|1|F" + cr;
        }
        #endregion

        #region Static Helpers
        /// <summary>
        /// Maps sample type string to Thermo Fisher numeric code
        /// </summary>
        /// <remarks>
        /// Thermo Fisher iLDx1 Protocol:
        /// 1 = Serum
        /// 2 = Plasma
        /// 3 = Urine
        /// 4 = CSF
        /// 5 = Oralf luid
        /// 6 = Whole blood
        /// 7 = Hemol. blood
        /// 8 = Other
        /// </remarks>
        protected static string GetSampleTypeNumber(string sampleType)
        {
            // Normalize to lowercase for comparison
            string type = sampleType?.Trim().ToLower() ?? string.Empty;

            return type switch
            {
                "serum" => "1",
                "plasma" => "2",
                "urine" => "3",
                "csf" => "4",
                "oral fluid" or "oralf luid" => "5",
                "whole blood" => "6",
                "hemol blood" or "hemol. blood" or "hemolysed blood" => "7",
                "other" => "8",

                // Pass through if already numeric
                _ => type
            };
        }
        #endregion

    }
}
