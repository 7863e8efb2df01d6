/*
 * Parses one UriSed ASTM result record by splitting on '|' and then '^'. It takes the test code
 * from the fourth component of field 2, the value from field 3 and the unit from field 4, and
 * rejects any record whose unit is not "p/HPF". The code is resolved to a configured test for the
 * current BarCode and processed either as a subtest or as a direct test. A subtest value starting
 * with "+" is appended to a result already held in Results instead of producing a new one.
 */
using System.Linq;
using PelreTo.DatabaseLayer.Models;
using PelreTo.Enums;
using PelreTo.Enums.Logging;
using PelreTo.Models;

namespace PelreTo.Evaluators.ASTM.Elektronika;

public class UriSed : ASTM, IGroupResultSupport
{
	public UriSed(PelreTo.DatabaseLayer.Models.Analyzer analyzer) : base(analyzer)
	{
		DeviceName = "UriSed";
		LogVerbose(VerboseCategory.SessionLifecycle, "Elektronika UriSed evaluator initialized (ASTM protocol, group result support enabled)");
	}

	protected override Result GetResult(string record)
	{
		LogVerbose(VerboseCategory.ResultProcessing, "Elektronika UriSed - Extracting result from ASTM result record");
		var fields = record.Split('|');
		// For "R|1|^^^RBC|3|p/HPF", components are "", "", "", "RBC", so index 3 gives "RBC"; a
		// record with fewer fields or components throws here.
		var components = fields[2].Split('^');
		var DeviceCode = components[3];

		var value = fields[3];
		var unit = fields[4];

		LogVerboseParsing("R", "Field2_Component3_TestCode", DeviceCode);
		LogVerboseParsing("R", "Field3_ResultValue", value);
		LogVerboseParsing("R", "Field4_Unit", unit);

		// Exact, case-sensitive match, so units such as "P/HPF" or an empty unit are rejected
		// before any test lookup.
		if (unit != "p/HPF")
		{
			LogVerbose(VerboseCategory.ValidationCheck, $"Unit validation failed: '{unit}' is not 'p/HPF' - result rejected");
			return new Result { CanSave = false };
		}

		LogVerbose(VerboseCategory.ValidationCheck, "Unit validation passed: 'p/HPF' accepted");

		LogVerbose(VerboseCategory.TestMapping, $"Resolving test configuration for device code '{DeviceCode}' (group-capable device)");

		var LisTest = ResolveTestForGroupCapableDevice(DeviceCode, BarCode);

		if (LisTest is null)
		{
			LogVerbose(VerboseCategory.TestMapping, $"Test resolution failed: Device code '{DeviceCode}' not configured");
			LogTestIgnored(DeviceCode, "", "not configured", "", value);
			return new Result { CanSave = false };
		}

		LogVerbose(VerboseCategory.TestMapping, $"Test resolved: DeviceCode={DeviceCode} → Test={LisTest.Name} (ID={LisTest.ID})");

		// Group mode applies only when one of the resolved test's subtests has exactly this device
		// code as its SubTestCode.
		var HasSubTests = SubTest.GetSubTestsByTestID(LisTest.ID).Any(st => st.SubTestCode == DeviceCode);
		var processingMode = HasSubTests ? "Group mode (subtest processing)" : "Individual mode (direct test)";
		LogVerbose(VerboseCategory.ResultProcessing, $"Processing mode: {processingMode} (HasSubTests={HasSubTests})");

		// In group mode the test code argument is empty and the device code goes in the fourth
		// argument; otherwise the device code is passed as the test code.
		var result = HasSubTests
			? ProcessDeviceResult("", value, BarCode, DeviceCode)
			: ProcessDeviceResult(DeviceCode, value, BarCode);

		LogVerbose(VerboseCategory.ResultProcessing, $"Result processed: TestCode={result.LisTestCode}, SubTestCode={result.LisSubTestCode}, CanSave={result.CanSave}");

		// With a stored "5" for the same subtest and an incoming "+3", the stored result becomes
		// "5 +3".
		if (value.StartsWith("+") && !string.IsNullOrEmpty(result.LisSubTestCode))
		{
			LogVerbose(VerboseCategory.ValidationCheck, $"Result concatenation detected: Value starts with '+' for subtest {result.LisSubTestCode}");

			var StoredResultIndex = Results.FindIndex(r => r.SubTestCode == result.LisSubTestCode);
			if (StoredResultIndex != -1)
			{
				var originalResult = Results[StoredResultIndex].Result;
				Results[StoredResultIndex].Result += @" " + value;
				LogVerbose(VerboseCategory.ResultProcessing, $"Result concatenated: '{originalResult}' + '{value}' → '{Results[StoredResultIndex].Result}'");
				// Returns a default Result rather than the processed one, so the appended value
				// exists only in the stored entry.
				return new Result();
			}

			LogVerbose(VerboseCategory.ValidationCheck, "No existing result found for concatenation - processing as new result");
		}

		return result;
	}
}
