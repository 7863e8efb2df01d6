using System.Net;
using System.Text;
using PelreTo.LisHttpDriver;
using PelreTo.LisLayer.Exceptions;
using PelreTo.LisLayer.LisEventArgs;
using PelreTo.LisLayer.Models;
using PelreTo.LisLayer.Models.Settings;

namespace PelreTo.Tests.Lis;

/// <summary>
/// The HTTP LIS driver against the stand-in stubs/lis_http.py, started per test on a free port
/// with a copy of its example data file.
/// </summary>
public sealed class LisHttpDriverTests : IDisposable
{
    private readonly string dataFile;
    private readonly LocalServer lis = new();
    private readonly string baseUrl;

    public LisHttpDriverTests()
    {
        // Each test gets a copy under a fresh data folder, so the stub never runs against the
        // repository's example file itself.
        dataFile = Path.Combine(TestEnv.FreshDataDir(), "lis.json");
        File.Copy(Path.Combine(LocalServer.RepoRoot, "stubs", "lis_http_data.json"), dataFile);
        // StartStub passes the port and then the data file path, and returns only once the port
        // accepts connections.
        lis.StartStub("lis_http.py", dataFile);
        baseUrl = $"http://127.0.0.1:{lis.Port}";
    }

    public void Dispose() => lis.Dispose();

    private LISHttpDriverService Driver(string token = "lis-token", int? localPort = null) => new(new HttpConnectionSettings
    {
        TransactionInfoAPI = baseUrl + "/orders",
        ResultAPI = baseUrl + "/results",
        OrderCompletedAPI = baseUrl + "/orders/completed",
        LabTestsAPI = baseUrl + "/tests",
        BearerToken = token,
        LocalAPIAddress = "127.0.0.1",
        LocalAPIPort = localPort,
    }, LocalServer.LisHttpStructure());

    [Fact]
    public async Task GetsAnOrderMappedThroughTheLabDataStructureAndReportsAnUnknownSample()
    {
        var driver = Driver();
        var log = new List<LISLogMessageEventArgs>();
        driver.OnLISDriverLogMessage += (_, e) => log.Add(e);

        var order = await driver.GetOrderBySampleNumberAsync("S1001", true, "BS600M", "session-1");

        Assert.Equal("S1001", order.SampleNumber);
        Assert.Equal("Serum", order.SampleType);
        Assert.Equal(["101", "102"], order.Tests);
        Assert.Equal(("P-17", "Ann Smith", 'F', 45, 'Y'), (order.Patient.ID, order.Patient.Name, order.Patient.Sex, order.Patient.Age, order.Patient.AgeUnit));
        // Exactly two events are expected in order: the outgoing GET for the barcode, then the
        // incoming 200. The incoming event keeps the raw JSON, shares the RequestId of the first
        // event and carries the session ID given to the call.
        Assert.Collection(log,
            sent => Assert.True(sent.IsOut && sent.Location == Location.Order && sent.BarCode == "S1001" && sent.HttpMethod == "GET"),
            received => Assert.True(!received.IsOut && received.HttpStatusCode == 200 && received.Data.Contains("\"full_name\": \"Ann Smith\"")
                                    && received.RequestId == log[0].RequestId && received.SessionId == "session-1"));

        var error = await Assert.ThrowsAsync<LISHttpException>(() => driver.GetOrderBySampleNumberAsync("S9999", true));
        Assert.Equal(404, error.HttpStatusCode);
        Assert.Equal("Sample S9999 not found", error.Message);
    }

    [Fact]
    public async Task AnOrderPushedToTheLocalApiIsRaisedAndOneWithoutSampleNumberIsRefused()
    {
        // The port is released by FreePort so that the driver's local API can bind it.
        var port = LocalServer.FreePort();
        var driver = Driver(localPort: port);
        // TrySetResult keeps the first order raised and ignores any later one without throwing.
        var pushed = new TaskCompletionSource<LISAutomaticOrderMessageEventArgs>();
        driver.OnLISDriverOrderMessage += (_, e) => pushed.TrySetResult(e);
        using var client = new HttpClient();

        var body = """{"sample_no":"S2001","device":"XN350","patient":{"full_name":"Cleo Ray"},"tests":["201"]}""";
        // The valid order is posted first, so the awaited event is for S2001; the second body has
        // no sample_no.
        var accepted = await client.PostAsync($"http://127.0.0.1:{port}/order", new StringContent(body, Encoding.UTF8, "application/json"));
        var refused = await client.PostAsync($"http://127.0.0.1:{port}/order", new StringContent("""{"device":"XN350"}""", Encoding.UTF8, "application/json"));

        var e = await pushed.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(HttpStatusCode.OK, accepted.StatusCode);
        Assert.Equal(("S2001", "XN350", "Cleo Ray", "201"), (e.Order.SampleNumber, e.DeviceName, e.Order.Patient.Name, e.Order.Tests.Single()));
        // The order without a sample number gets 422 from the local API instead of being accepted.
        Assert.Equal(422, (int)refused.StatusCode);
    }

    [Fact]
    public async Task AWrongBearerTokenIsRefusedAsTheLisError()
    {
        var error = await Assert.ThrowsAsync<LISHttpException>(() => Driver("wrong-token").GetAllTestsAsync());

        Assert.Equal(401, error.HttpStatusCode);
        Assert.Equal("Invalid bearer token", error.Message);
    }
}
