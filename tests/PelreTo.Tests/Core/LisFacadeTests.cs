/*
 * Drives the LIS facade and the diagnostics facade against a local HTTP server process started for
 * each test. The constructor builds a fresh database and gives the server its own copy of the
 * example data. It saves HTTP settings that point the orders, results, completed-orders and tests
 * endpoints at that server, and stores the lab data structure from LocalServer. Dispose releases
 * the facade, then stops the server. The tests cover driver replacement on changed settings,
 * catalogue caching and search modes, failures once the server is gone, and field and test-mapping
 * diagnostics.
 */
using System.Diagnostics;
using System.Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PelreTo.DatabaseLayer.Models;
using PelreTo.Facades.Implementations;
using PelreTo.LisLayer.Exceptions;
using PelreTo.LisLayer.Models;
using PelreTo.LisLayer.Models.Settings;
using PelreTo.Models;

namespace PelreTo.Tests.Core;

/// <summary>
/// LIS jobs through ILISFacade and IDiagnosticsFacade against the stand-in stubs/lis_http.py,
/// started per test on a free port with a copy of its example data file.
/// </summary>
public sealed class LisFacadeTests : IDisposable
{
    /// <summary>
    /// This is the per-test copy of lis_http_data.json in the fresh data directory. Tests rewrite
    /// it to change what the server returns.
    /// </summary>
    private readonly string dataFile;
    private readonly LocalServer lis = new();
    private readonly LISFacade facade = new();

    public LisFacadeTests()
    {
        var dir = TestEnv.FreshDatabase();
        dataFile = Path.Combine(dir, "lis.json");
        File.Copy(Path.Combine(LocalServer.RepoRoot, "stubs", "lis_http_data.json"), dataFile);
        lis.StartStub("lis_http.py", dataFile);

        var url = $"http://127.0.0.1:{lis.Port}";
        facade.SaveDriverTypeSettings(new HttpConnectionSettings
        {
            TransactionInfoAPI = url + "/orders", ResultAPI = url + "/results", OrderCompletedAPI = url + "/orders/completed",
            LabTestsAPI = url + "/tests", BearerToken = "lis-token", LocalAPIAddress = "127.0.0.1",
        });
        Setting.SaveSettings(new Setting { Name = "LabDataStructure", Value = JsonConvert.SerializeObject(LocalServer.LisHttpStructure()) });
    }

    public void Dispose()
    {
        facade.Dispose();
        lis.Dispose();
    }

    [Fact]
    public async Task ChangedSettingsReplaceTheDriverWhichFreesItsLocalApiPort()
    {
        var settings = facade.GetDriverTypeSettings().HttpConnectionSettings;
        // Picks a free port for the local API that receives orders pushed to the driver.
        settings.LocalAPIPort = LocalServer.FreePort();
        facade.SaveDriverTypeSettings(settings);
        Assert.Equal("S1001", facade.GetOrderBySampleNumber("S1001")!.SampleNumber);

        // Another setting, the same local port: the new driver takes over the port.
        settings.LabTestsAPI += "/";
        facade.SaveDriverTypeSettings(settings);
        Assert.Equal("S1001", facade.GetOrderBySampleNumber("S1001")!.SampleNumber);
        var pushed = new TaskCompletionSource<string>();
        // TrySetResult keeps the first sample number if the event fires more than once.
        facade.OnLISAutomaticOrderMessage += (_, e) => pushed.TrySetResult(e.Order.SampleNumber);
        using var client = new HttpClient();
        var reply = await client.PostAsync($"http://127.0.0.1:{settings.LocalAPIPort}/order",
            new StringContent("""{"sample_no":"S2001","tests":["101"]}""", System.Text.Encoding.UTF8, "application/json"));
        Assert.Equal(HttpStatusCode.OK, reply.StatusCode);
        Assert.Equal("S2001", await pushed.Task.WaitAsync(TimeSpan.FromSeconds(10)));
    }

    [Fact]
    public void TestCatalogueIsCachedAndSearchedInBothModes()
    {
        // A 300-second TTL keeps the first catalogue read cached for the rest of the test.
        TestEnv.SetSetting("LisTestsCacheTtlSeconds", "300");
        Assert.Equal(3, facade.GetAllTests().Count);

        // This removes the third test from the server's data. The cached count stays at 3 until
        // RefreshTestsCache fetches again and returns 2.
        var data = JObject.Parse(File.ReadAllText(dataFile));
        ((JArray)data["tests"]!).RemoveAt(2);
        File.WriteAllText(dataFile, data.ToString());

        Assert.Equal(3, facade.GetAllTests().Count);
        Assert.Equal(2, facade.RefreshTestsCache().Count);

        // Local mode finds GLU from the name fragment "gluc". After switching to LisSide, a lookup
        // by code finds CHOL.
        Assert.Equal("Local", facade.GetLisTestSearchMode());
        Assert.Equal("GLU", Assert.Single(facade.GetLisTestDataByFilter(new TestWhere { Name = "gluc" })).Code);

        TestEnv.SetSetting("LisTestSearchMode", "LisSide");
        Assert.Equal("LisSide", facade.GetLisTestSearchMode());
        Assert.Equal("CHOL", Assert.Single(facade.GetLisTestDataByFilter(new TestWhere { Code = "CHOL" })).Code);
    }

    [Fact]
    public void AnUnreachableLisGivesTheFacadeErrorInBoundedTime()
    {
        // Stopping the server before any request makes the calls below fail to connect.
        lis.Dispose();

        var watch = Stopwatch.StartNew();
        // With a 2 s request timeout, the call must fail with a connection exception within 20 s.
        Assert.ThrowsAny<LISConnectionException>(() => facade.GetOrderBySampleNumber("S1001", requestTimeout: TimeSpan.FromSeconds(2)));
        Assert.True(watch.Elapsed < TimeSpan.FromSeconds(20), watch.Elapsed.ToString());
        // With useTestEnvironment set, the call raises a configuration error instead of a
        // connection error.
        Assert.Throws<LISConfigurationException>(() => facade.GetAllTests(useTestEnvironment: true));
    }

    [Fact]
    public void DiagnosticsCheckOrderFieldsAgainstTheRawBodyAndTestsAgainstTheMappings()
    {
        var data = new DataAccessFacade();
        // Maps LIS test 101 to GLU on a new device and test list. The order for S1001 also carries
        // Cholesterol, which gets no mapping.
        var device = data.SaveDevice(new SupportedDevice { Name = "Diag analyzer", Class = "PelreTo.Evaluators.Diag, PelreTo" })!;
        var list = data.SaveTestList(new TestList { Name = "Diag list", DeviceID = device.ID })!;
        data.SaveTestsData(new TestData
        {
            DeviceID = device.ID, TestListID = list.ID, LISTestID = "101", Name = "Glucose", Code = "GLU", Priority = "R",
        });
        var structure = LocalServer.LisHttpStructure();
        // Points Priority at the column "urgency", so that field reports MappedFieldNotFound while
        // Patient Name stays Ok.
        structure.Order!.Columns!.Priority = "urgency";
        // Passing the existing row's ID updates the LabDataStructure row saved in the constructor.
        Setting.SaveSettings(new Setting { ID = Setting.GetSettingsByName("LabDataStructure").ID, Name = "LabDataStructure", Value = JsonConvert.SerializeObject(structure) });
        var diagnostics = new DiagnosticsFacade();

        var (order, raw) = facade.GetOrderWithRawResponse("S1001");
        var fields = diagnostics.DiagnoseOrderFields(order!, raw);
        Assert.Equal(FieldDiagnosticStatus.MappedFieldNotFound, fields.Single(f => f.FieldName == "Priority").Status);
        Assert.Equal(FieldDiagnosticStatus.Ok, fields.Single(f => f.FieldName == "Patient Name").Status);
        var fieldSummary = diagnostics.GetFieldDiagnosticsSummary(fields);
        Assert.Equal((1, 0, 0, 1, 0), fieldSummary);

        // An empty string is appended to the order's tests, so the summary counts three entries.
        // tests[0] is mapped and tests[1] is unmapped.
        var tests = diagnostics.DiagnoseTestMappings([.. order!.Tests, ""], device.ID, list.ID);
        Assert.Equal(TestDiagnosticStatus.Mapped, tests[0].Status);
        Assert.Equal("Glucose", tests[0].LisTestName);
        Assert.Equal(TestDiagnosticStatus.Unmapped, tests[1].Status);
        Assert.Equal("Cholesterol", tests[1].LisTestName);
        Assert.Equal((3, 1, 1, 1), diagnostics.GetTestDiagnosticsSummary(tests));
    }
}
