/*
 * Builds the XL-200's outgoing ASTM order messages: a header stamped with local time, an order
 * record, and a test list joined for its test field. Specimen and sample-type extraction from
 * incoming messages always yields an empty string.
 */
using PelreTo.DatabaseLayer.Models;
using PelreTo.Enums.Logging;
using PelreTo.LisLayer.Models;
using PelreTo.Models;

namespace PelreTo.Evaluators.ASTM.Erba;

public class XL200 : ASTM
{
	public XL200(Analyzer analyzer) : base(analyzer)
	{
		DeviceName = "XL-200";
		LogVerbose(VerboseCategory.SessionLifecycle, "XL200 evaluator initialized (ASTM protocol)");
	}

	protected override string GetOrderInstrumentSpecimen(string message)
	{
		return "";
	}

	protected override string GetOrderSampleType(string message)
	{
		return "";
	}

	protected override string GetHeaderRecord()
	{
		LogVerbose(VerboseCategory.DataSending, "XL200 - Building header record for order message");
		string H = "H";

		string DateTime = System.DateTime.Now.ToString("yyyyMMddHHmmss");
		// Lays out "H|`^&", three pipes, the host name, five pipes, the device name, two pipes,
		// then "P|1394-97|" and the timestamp, ending with cr.
		var ASTMHeaderRecord = H + @"|`^&" + new string('|', 3)
									+ HostName
									+ new string('|', 5)
									+ DeviceName
									+ new string('|', 2)
									+ "P" + "|"
									+ "1394-97|"
									+ DateTime + cr;

		LogVerbose(VerboseCategory.DataSending, $"Header record created - DateTime: {DateTime}");
		return ASTMHeaderRecord;
	}

	protected override string FormatTestsForPayload(OrderTestResolutionResult resolution, LisOrder order)
	{
		string testsPayload = "";

		// Codes GLU and ALB give "^^^GLU`^^^ALB`", and the trailing backtick is then cut to
		// "^^^GLU`^^^ALB"; no tests give "".
		foreach (var test in resolution.TestsToSend)
			testsPayload += new string('^', 3) + test.Code + @"`";

		if (testsPayload != "")
			testsPayload = testsPayload[..^1];

		return testsPayload;
	}

	protected override string BuildOrderRecord(OrderTestResolutionResult resolution, LisOrder order, string formattedTestPayload)
	{
		// The fixed pipe runs place "N", the resolved sample type and the closing "O" at set field
		// positions after the transaction date.
		return $"O|1|{order.SampleNumber}|{InstrumentSpecimen}|{formattedTestPayload}|{resolution.Priority}||{order.TransactionDate}" +
								 new string('|', 4) + "N" + new string('|', 4) + resolution.SampleType +
								 new string('|', 10) + "O" + cr;
	}
}
