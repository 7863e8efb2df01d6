/*
 * Implements the Liaison analyzer's side of the shared ASTM evaluator by overriding its parsing
 * and record-building hooks. Incoming order (O) and query (Q) records both yield the sample number
 * from pipe field 2. Outgoing messages consist of a header carrying HostName and DeviceName, a
 * patient record, and one O record per resolved test, produced through the inherited
 * BuildMultiRecordOutput. Test resolution runs without the test-list-ID filter, and specimen and
 * sample type are not parsed from order records.
 */
using System;
using System.Text;
using PelreTo.Models;
using PelreTo.DatabaseLayer.Models;
using PelreTo.Enums.Logging;
using PelreTo.LisLayer.Models;
using PelreTo.LisLayer.Models.LIS;
using PelreTo.StaticData.Constants;

namespace PelreTo.Evaluators.ASTM.Liaison
{
    /// <summary>
    /// DiaSorin Liaison Analyzer - ASTM Protocol Evaluator
    /// Supports multi-record order output (one O|N record per test).
    /// </summary>
    public class Liaison : ASTM
    {
        /// <summary>
        /// Sets the device name written into the header and the two framing switches inherited from
        /// ASTM: this analyzer uses record-level splitting but not ETX on every frame.
        /// </summary>
        public Liaison(Analyzer analyzer) : base(analyzer)
        {
            DeviceName = "Liaison";
            UseRecordLevelSplitting = true;
            UseEtxOnlyForAllFrames = false;
            LogVerbose(VerboseCategory.SessionLifecycle, 
                "Liaison evaluator initialized (ASTM protocol)");
        }

        protected override string GetOrderSampleNumber(string message)
        {
            //  O|1|180003||^^^TFT1||R|||||A||||||||||||||||||||||Q
            LogVerbose(VerboseCategory.OrderRequest, 
                "Liaison - Extracting sample number from order record");
            
            // Splitting on '|' puts the record type at index 0, so for the sample line above index
            // 2 is 180003. A record with fewer than three fields throws IndexOutOfRangeException.
            var parts = message.Split('|');
            string sampleNumber = parts[2].Trim();
            
            LogVerboseParsing("O", "Field2_SampleNumber", sampleNumber);
            
            LogVerbose(VerboseCategory.OrderRequest, 
                $"Sample number extracted: {sampleNumber}");
            
            return sampleNumber;
        }

        protected override string GetHeaderRecord()
        {
            LogVerbose(VerboseCategory.DataSending, 
                "Liaison - Building header record");
            
            string recordtype = "H";
            StringBuilder sb = new StringBuilder();
            // The local is named DateTime, which hides the type inside this method, so the clock
            // is reached through System.DateTime. The format gives 14 digits in local time, from
            // year down to second.
            string DateTime = System.DateTime.Now.ToString("yyyyMMddHHmmss");
            
            // Yields H|\^&|||HostName|||||DeviceName|||1|timestamp followed by CR. The pipe runs
            // leave the unused fields empty, so HostName lands in field 4, DeviceName in field 9,
            // 1 in field 12 and the timestamp in field 13.
            sb.Append(recordtype + "|" + SpecialCharacters.BackSlashSym + "^&" + new string(SpecialCharacters.PipeSym, 3) + HostName + new string(SpecialCharacters.PipeSym, 5) + DeviceName + new string(SpecialCharacters.PipeSym, 3) + "1" + "|" + DateTime + SpecialCharacters.cr);
            // ASTM 1381-95 H segment
            LogVerbose(VerboseCategory.DataSending, 
                "Header record constructed with timestamp: " + DateTime);
            
            return (sb.ToString());
        }

        protected override string GetQuerySampleNumber(string message)
        {
            // Q|1|180012|^180012||0^ALL||||||||||O
            LogVerbose(VerboseCategory.OrderRequest, 
                "Liaison - Extracting sample number from query record");
            
            var parts = message.Split('|');
            // This is the same field index as in the order record, so the line above gives 180012.
            // Only whitespace is trimmed; any '^' components inside the field are kept.
            string sampleNumber = parts[2].Trim();
            
            LogVerboseParsing("Q", "Field2_SampleNumber", sampleNumber);
            
            LogVerbose(VerboseCategory.OrderRequest, 
                $"Sample number extracted: {sampleNumber}");
            
            return sampleNumber;
        }

        protected override OrderTestResolutionOptions GetResolutionOptions(LisOrder order)
        {
            // With IncludeTestListIdFilter off, the order's tests are resolved without narrowing
            // them by the analyzer's test list ID.
            return new OrderTestResolutionOptions { IncludeTestListIdFilter = false };
        }

        protected override string BuildOrderRecords(OrderTestResolutionResult resolution, LisOrder order)
        {
            // The multi-record builder does the assembly, so the count logged below equals the
            // number of O records produced.
            string output = BuildMultiRecordOutput(resolution, order);
            LogVerbose(VerboseCategory.DataSending, 
                $"Liaison - Order record constructed with {resolution.TestsToSend.Count} test(s)");
            return output;
        }

        protected override string BuildSingleTestRecord(TestData test, OrderTestResolutionResult resolution, LisOrder order, int sequenceNumber)
        {
            // For sequence 1, sample 180003, code TFT1 and priority R, this gives
            // O|1|180003||^^^TFT1|R|TransactionDate, then nine pipes, S, ten pipes, O and a
            // trailing pipe before CR. The code is therefore the fourth component of field 4, S
            // falls in field 15, and O in field 25.
            return "O|" + sequenceNumber.ToString() + "|" +
                order.SampleNumber + "||" + 
                new string(SpecialCharacters.CaretSym, 3) + test.Code + "|" + 
                resolution.Priority + "|" +
                order.TransactionDate + new string(SpecialCharacters.PipeSym, 9) + 
                "S" + new string(SpecialCharacters.PipeSym, 10) + 
                "O" + "|" + SpecialCharacters.cr;
        }
        
        protected override string GetPatientRecord(Patient patient)
        {
            LogVerbose(VerboseCategory.DataSending, 
                $"Liaison - Building patient record for ID: {patient.ID}");
            
            string recordType = "P";
            // Names longer than 20 characters are cut to their first 20 before Trim runs, so
            // leading spaces count toward the limit. A null Name throws here.
            string name = patient.Name.Length <= 20 ? patient.Name : patient.Name.Substring(0, 20);
            
            // Layout: ID goes in field 3, the trimmed name in field 5, DateOfBirth in field 7 and
            // Sex in field 8, followed by 18 pipes of empty trailing fields.
            string result = recordType + "|1" + new string(SpecialCharacters.PipeSym, 2) + patient.ID + new string(SpecialCharacters.PipeSym, 2) + name.Trim() + new string(SpecialCharacters.PipeSym, 2) + patient.DateOfBirth + SpecialCharacters.PipeSym + patient.Sex + new string(SpecialCharacters.PipeSym, 18) + SpecialCharacters.cr + "";
            
            LogVerbose(VerboseCategory.DataSending, 
                $"Patient info: ID={patient.ID}, Name={name.Trim()}, DOB={patient.DateOfBirth}, Sex={patient.Sex}");

            return (result);
        }

        protected override string GetOrderInstrumentSpecimen(string message)
        {
            // Specimen is not read from this analyzer's order records; the hook always returns an
            // empty string.
            return "";
        }

        protected override string GetOrderSampleType(string message)
        {
            // Sample type is likewise not read and comes back empty.
            return "";
        }
    }
}
