using System.Net;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PelreTo.DatabaseLayer.Models;
using PelreTo.LisLayer.Models.Settings;
using PelreTo.LisLayer.Services;
using PelreTo.Models.DeviceTypes;

namespace PelreTo.Tests.Devices;

/// <summary>
/// What a device test runs in: a fresh database whose LIS settings point at the stubs/lis_http.py
/// stand-in (started on a free port with the test's orders), and the rows MainTask reads to build a
/// device (supported device with its evaluator class, test list, test mappings, analyzer).
/// </summary>
public sealed class DeviceWorld : IDisposable
{
    private const string Token = "device-tests";
    private readonly string dataFile;
    private readonly LocalServer lis = new();
    private static int nextDeviceId = 9000, nextTestId = 90000;

    /// <param name="orders">sample number → ordered LIS test IDs</param>
    public DeviceWorld(Dictionary<string, string[]> orders)
    {
        var dir = TestEnv.FreshDatabase();
        dataFile = Path.Combine(dir, "lis.json");
        File.WriteAllText(dataFile, JsonConvert.SerializeObject(new
        {
            token = Token,
            tests = Array.Empty<object>(),
            orders = orders.Select(o => new
            {
                sample_no = o.Key, device = "", received_at = "2026-01-05 08:30", sample_type = "Serum", priority = "R",
                patient = new { patient_id = "P-1", full_name = "Ann Smith", sex = "F", birth_date = "19800402", age = 45, age_unit = "Y" },
                tests = o.Value,
            }),
        }));

        lis.StartStub("lis_http.py", dataFile);

        var url = $"http://127.0.0.1:{lis.Port}";
        LISSettingsService.SaveDriverTypeSettings(new HttpConnectionSettings
        {
            TransactionInfoAPI = url + "/orders", ResultAPI = url + "/results", OrderCompletedAPI = url + "/orders/completed",
            LabTestsAPI = url + "/tests", BearerToken = Token,
        });
        var structure = Setting.GetSettingsByName("LabDataStructure");
        structure.Value = JsonConvert.SerializeObject(LocalServer.LisHttpStructure());
        Setting.SaveSettings(structure);
    }

    public void Dispose() => lis.Dispose();

    /// <summary>
    /// A supported device of the evaluator class, its test list with the mappings (device code →
    /// LIS test ID; sub-tests as parent code → (device sub code, LIS sub code)), and an active
    /// analyzer on 127.0.0.1 in "Server" mode (the device dials the analyzer) unless changed.
    /// </summary>
    public Analyzer AddAnalyzer(string evaluatorClass, IDictionary<string, string> tests, Action<Analyzer>? configure = null,
        IEnumerable<(string Parent, string Code, string LisCode)>? subTests = null)
    {
        var deviceId = Interlocked.Increment(ref nextDeviceId);
        SupportedDevice.SaveDevice(new SupportedDevice { ID = deviceId, Name = "Device" + deviceId, Class = evaluatorClass + ", PelreTo" });
        var list = TestList.SaveTestList(new TestList { Name = "List" + deviceId, DeviceID = deviceId });
        // IDs unique across the tests' databases: the sub-test cache is keyed by test ID.
        var saved = tests.ToDictionary(t => t.Key, t => TestData.SaveTestsData(new TestData
        {
            ID = Interlocked.Increment(ref nextTestId), DeviceID = deviceId, TestListID = list.ID, Code = t.Key, LISTestID = t.Value, Name = "Test " + t.Key, Priority = "Routine",
            SampleType = "Serum", SendToDevice = true, ReceiveFromDevice = true, ExtraOptions = "",
        }, forceInsert: true));
        foreach (var (parent, code, lisCode) in subTests ?? [])
            SubTest.SaveSubTest(new SubTest { TestID = saved[parent].ID, SubTestCode = code, LisSubTestCode = lisCode, Name = code, Precision = "" });

        var analyzer = new Analyzer
        {
            SupportedDeviceID = deviceId, Name = "Analyzer" + deviceId, TestListID = list.ID, ConnectionType = "TCP/IP", TcpIPType = "Server",
            IPAddress = "127.0.0.1", Port = "1", Active = true,
        };
        configure?.Invoke(analyzer);
        return Analyzer.SaveAnalyzer(analyzer);
    }

    private JObject Order(string sample)
    {
        // The stand-in rewrites its file in place, so a read can catch it half written.
        JObject? data = null;
        Until(() => { try { data = JObject.Parse(File.ReadAllText(dataFile)); return true; } catch (JsonReaderException) { return false; } }, 5);
        return (JObject)data!["orders"]!.First(o => (string?)o["sample_no"] == sample);
    }

    /// <summary>(TestCode, SubTestCode, Result) of every result the LIS stored for the sample.</summary>
    public List<(string, string, string)> Results(string sample) =>
        (Order(sample)["results"] ?? new JArray()).Select(r => ((string)r["TestCode"]!, (string)r["SubTestCode"]!, (string)r["Result"]!)).ToList();

    public List<string> ProcessedTests(string sample) => (Order(sample)["processed_tests"] ?? new JArray()).Select(t => (string)t!).ToList();

    /// <summary>Builds the analyzer's device on the peer's port, as MainTask builds it, runs it and waits for it to dial in.</summary>
    public static DeviceBase StartTcpDevice(AnalyzerPeer peer, Analyzer analyzer)
    {
        analyzer.Port = peer.Port.ToString();
        Analyzer.SaveAnalyzer(analyzer);
        var device = DeviceBase.CreateDevice(Analyzer.GetAnalyzersByID(analyzer.ID));
        Task.Run(device.Run);
        Assert.True(peer.Accept());
        return device;
    }

    public static bool Until(Func<bool> condition, double seconds) => SpinWait.SpinUntil(condition, TimeSpan.FromSeconds(seconds));
}

/// <summary>
/// The analyzer's end of a TCP device in "Server" mode: listens on 127.0.0.1, the device dials in.
/// Text goes both ways byte for byte (Latin-1).
/// </summary>
public sealed class AnalyzerPeer : IDisposable
{
    private readonly TcpListener listener = new(IPAddress.Loopback, 0);
    private readonly StringBuilder received = new();
    private Socket? socket;
    private Task<Socket>? accept;

    public AnalyzerPeer()
    {
        listener.Start();
    }

    public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

    /// <summary>Waits for the device to connect; true when it did.</summary>
    public bool Accept(double seconds = 10)
    {
        accept ??= listener.AcceptSocketAsync();
        if (!accept.Wait(TimeSpan.FromSeconds(seconds))) return false;
        socket?.Dispose();
        socket = accept.Result;
        accept = null;
        Closed = false;
        lock (received) received.Clear();
        _ = Task.Run(ReadLoop);
        return true;
    }

    private void ReadLoop()
    {
        var buffer = new byte[8192];
        try
        {
            int read;
            while ((read = socket!.Receive(buffer)) > 0)
                lock (received) received.Append(Encoding.Latin1.GetString(buffer, 0, read));
        }
        catch (Exception) { }
        Closed = true;
    }

    /// <summary>True once the device closed the connection.</summary>
    public volatile bool Closed;

    public void Send(string text) => socket!.Send(Encoding.Latin1.GetBytes(text));

    public string Received { get { lock (received) return received.ToString(); } }

    /// <summary>Waits until the text received so far contains the given text.</summary>
    public bool WaitFor(string text, double seconds = 10) => DeviceWorld.Until(() => Received.Contains(text), seconds);

    public void Dispose()
    {
        socket?.Dispose();
        listener.Stop();
    }
}
