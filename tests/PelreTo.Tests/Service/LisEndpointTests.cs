/*
 * Drives the LIS and mapping-diagnostics endpoints against a local Python HTTP LIS. That LIS
 * starts for each test with a fresh copy of its example data. Each test signs in through
 * ConfiguredClient, which stores the HTTP connection settings and the LabDataStructure setting. It
 * then calls the endpoints and checks the JSON answers. Where the service writes to the LIS, the
 * test also reads the LIS data file on disk.
 */
using System.Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PelreTo.LisLayer.Models.Settings;

namespace PelreTo.Tests.Service;

/// <summary>
/// The LIS and mapping-diagnostics endpoints against the HTTP LIS stand-in stubs/lis_http.py,
/// started per test with a copy of its example data.
/// </summary>
[Collection("service")]
public sealed class LisEndpointTests : IDisposable
{
    private readonly ServiceHost host;
    /// <summary>
    /// xUnit creates a new class instance for each test, so each test gets its own LocalServer,
    /// with its own directory, port and data file.
    /// </summary>
    private readonly LocalServer lis = new();
    private string DataFile => Path.Combine(lis.Dir, "lis.json");

    public LisEndpointTests(ServiceHost host)
    {
        this.host = host;
        // The example data is copied into the server's directory before the process starts, so a
        // test can change it and read the changes back.
        File.Copy(Path.Combine(LocalServer.RepoRoot, "stubs", "lis_http_data.json"), DataFile);
        lis.StartStub("lis_http.py", DataFile);
    }

    public void Dispose() => lis.Dispose();

    /// <summary>Points the production and test LIS settings and the LabDataStructure setting at the stand-in.</summary>
    private async Task<HttpClient> ConfiguredClient()
    {
        var client = await host.LoginAsync();
        var url = $"http://127.0.0.1:{lis.Port}";
        // connection is itself a JSON string: the Newtonsoft-serialized HttpConnectionSettings,
        // with one URL for each LIS operation and a bearer token.
        var settings = new
        {
            type = "HTTP",
            connection = JsonConvert.SerializeObject(new HttpConnectionSettings
            {
                TransactionInfoAPI = url + "/orders", ResultAPI = url + "/results", OrderCompletedAPI = url + "/orders/completed",
                LabTestsAPI = url + "/tests", BearerToken = "lis-token",
            }),
        };
        await client.PutSetting("LabDataStructure", JsonConvert.SerializeObject(LocalServer.LisHttpStructure()));
        await client.PutJson("/api/lis/settings", settings);
        // The same settings are stored for the production LIS and the test LIS, so the catalogue
        // reads from either environment reach the same server.
        await client.PutJson("/api/lis/settings/test", settings);
        return client;
    }

    [Fact]
    public async Task OrdersResultsAndProcessedOrdersGoThroughTheLis()
    {
        using var client = await ConfiguredClient();

        // runFieldDiagnostics asks for fieldDiagnostics in the answer; the response also carries
        // the raw LIS body and a summary covering the order's two tests.
        var order = await client.PostJson("/api/lis/order", new { sampleNumber = "S1001", allTests = true, deviceName = "LabPro 1", sessionId = "s-1", runFieldDiagnostics = true });
        // Posting a result and then marking the order processed both write to the LIS, and the
        // assertions read S1002 back from the data file to check them.
        await client.PostJson("/api/lis/results", new { results = new[] { new { sampleNumber = "S1002", testCode = "GLU", result = "5.4" } }, deviceName = "LabPro 1", sessionId = "s-2" });
        await client.PostJson("/api/lis/order/processed", new { sampleNumber = "S1002", tests = new[] { "201", "101" }, deviceName = "LabPro 1", sessionId = "s-2" });
        // An unknown sample makes the service answer 502, with the LIS's not-found text passed
        // through in the error.
        var unknown = await client.PostJson("/api/lis/order", new { sampleNumber = "S9999", allTests = true }, HttpStatusCode.BadGateway);

        Assert.Equal("Ann Smith", (string)order["order"]["patient"]["name"]);
        // The raw body keeps the LIS field name full_name, while the parsed order exposes it as
        // patient.name.
        Assert.Contains("\"full_name\"", (string)order["rawResponseBody"]);
        Assert.Equal(2, (int)order["testMappingSummary"]["total"]);
        Assert.NotEmpty(order["fieldDiagnostics"].AsArray());
        // The data file holds the LIS's own state, so S1002 must now have the posted result 5.4
        // and its processed flag set.
        var stored = JObject.Parse(File.ReadAllText(DataFile))["orders"]!.Single(o => (string)o["sample_no"]! == "S1002");
        Assert.Equal("5.4", (string)stored["results"]![0]!["Result"]!);
        Assert.True((bool)stored["processed"]!);
        Assert.Contains("S9999 not found", (string)unknown["error"]);
        Assert.Equal("HTTP", (string)(await client.GetJson("/api/lis/settings"))["type"]);
    }

    [Fact]
    public async Task TheTestCatalogueIsReadFilteredAndCached()
    {
        using var client = await ConfiguredClient();

        var all = await client.GetJson("/api/lis/tests");
        var fromTestLis = await client.GetJson("/api/lis/tests?useTestEnvironment=true");
        // The partial, lower-case name gluc must match exactly one test, Glucose.
        var filtered = await client.PostJson("/api/lis/tests/filter", new { name = "gluc" });
        var mode = await client.GetJson("/api/lis/tests/search-mode");
        // Refreshing the cache returns the catalogue again, with all three tests.
        var refreshed = await client.PostJson("/api/lis/tests/cache/refresh", null);

        // The catalogue keeps the LIS order GLU, CHOL, CBC.
        Assert.Equal(["GLU", "CHOL", "CBC"], all.AsArray().Select(t => (string)t["code"]));
        Assert.Equal(3, fromTestLis.AsArray().Count);
        Assert.Equal("Glucose", (string)Assert.Single(filtered.AsArray())["name"]);
        Assert.NotNull(mode["mode"]);
        Assert.Equal(3, refreshed.AsArray().Count);
        Assert.True((bool)(await client.GetJson("/api/lis/test-environment/available"))["availability"]);
    }

    [Fact]
    public async Task FieldAndTestMappingDiagnosticsWithTheirSummaries()
    {
        using var client = await ConfiguredClient();
        var list = await ConfigurationEndpointTests.TestList(client, "Diagnostics");
        // Only LIS test 101 is mapped in this list, so checking 101 and 102 below gives total 2,
        // mapped 1, unmapped 1.
        await client.PostJson("/api/tests", new { deviceID = ServiceHost.LabPro, testListID = list, lisTestID = "101", code = "GLU", name = "Glucose", priority = "" }, HttpStatusCode.Created);
        var order = await client.PostJson("/api/lis/order", new { sampleNumber = "S1001", allTests = true });

        // The order and raw body are posted back exactly as the order call returned them; each
        // standalone summary endpoint must agree with the summary embedded in its diagnostics
        // answer.
        var fields = await client.PostJson("/api/diagnostics/order-fields", new { order = order["order"], rawResponseBody = order["rawResponseBody"] });
        var fieldSummary = await client.PostJson("/api/diagnostics/order-fields/summary", new { diagnostics = fields["diagnostics"] });
        var tests = await client.PostJson("/api/diagnostics/test-mappings", new { lisTestIds = new[] { "101", "102" }, supportedDeviceId = ServiceHost.LabPro, testListId = list });
        var testSummary = await client.PostJson("/api/diagnostics/test-mappings/summary", new { diagnostics = tests["diagnostics"] });

        // The display rows join each LIS test name with the local test list that maps it.
        Assert.Contains(order["testDisplayRows"].AsArray(), r => (string)r["lisTestName"] == "Glucose" && (string)r["testListName"] == "Diagnostics");
        Assert.NotEmpty(fields["diagnostics"].AsArray());
        Assert.Equal((int)fields["summary"]["totalIssues"], (int)fieldSummary["totalIssues"]);
        Assert.Equal((2, 1, 1), ((int)tests["summary"]["total"], (int)tests["summary"]["mapped"], (int)tests["summary"]["unmapped"]));
        Assert.Equal((2, 1, 1), ((int)testSummary["total"], (int)testSummary["mapped"], (int)testSummary["unmapped"]));
    }
}
