/*
 * Runs device runtimes end to end over loopback TCP. Each test builds a DeviceWorld whose LIS
 * orders are keyed by sample number and registers an analyzer row that names an evaluator class
 * and maps device test codes to LIS codes. An AnalyzerPeer then plays the instrument: it sends raw
 * frames, waits for substrings of the replies, and the test checks what the LIS recorded as
 * results or processed tests. MainTask and the evaluator monitor facade are static, so the tests
 * that touch them undo their changes before returning.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using PelreTo.DatabaseLayer.Models;
using PelreTo.Evaluators;
using PelreTo.Facades;
using PelreTo.Facades.Implementations;
using PelreTo.Models.DeviceTypes;
using PelreTo.Models.Monitoring;

namespace PelreTo.Tests.Devices;

/// <summary>
/// Devices built with DeviceBase.CreateDevice from an analyzer row, as MainTask builds them, and run
/// by the test behind the licence check; the test plays the analyzer on 127.0.0.1 and the results
/// go to the stubs/ LIS.
/// </summary>
public class DeviceRuntimeTests
{
    /// <summary>
    /// VT opens each HL7 block and FS followed by CR closes it. FS is also the field separator in
    /// the Dimension frames further down.
    /// </summary>
    private const string VT = "\x0b", FS = "\x1c", CR = "\r";
    /// <summary>
    /// Maps device codes to LIS codes: a GLU result is stored under LIS test 101, and an order for
    /// 101 goes to the device as GLU.
    /// </summary>
    private static readonly Dictionary<string, string> Glucose = new() { ["GLU"] = "101", ["CHOL"] = "102" };

    /// <summary>
    /// For example, Hl7("ACK^Q03", "1003", "MSA|AA|1002") gives VT, the MSH line, CR,
    /// "MSA|AA|1002", CR, then FS and CR.
    /// </summary>
    private static string Hl7(string type, string id, params string[] segments) =>
        VT + $"MSH|^~\\&|Analyzer|Lab|||20260105083000||{type}|{id}|P|2.3.1||||0||ASCII|||" + CR + string.Concat(segments.Select(s => s + CR)) + FS + CR;

    [Fact]
    public void Hl7OverTcpAnswersAQueryWithTheOrderStampedOnThe24HourClock()
    {
        using var world = new DeviceWorld(new() { ["S1002"] = ["101", "102"] });
        using var peer = new AnalyzerPeer();
        var device = DeviceWorld.StartTcpDevice(peer, world.AddAnalyzer("PelreTo.Evaluators.HL7.HL7", Glucose));
        Assert.IsType<TCPDevice>(device);

        // The hour is read before the query and again after the reply, so the assertion still
        // holds if the clock passes an hour boundary in between.
        var hour = DateTime.Now.ToString("HH");
        peer.Send(Hl7("QRY^Q02", "1002", "QRD|20260105083000|R|D|1|||RD|S1002|OTH|||T|", "QRF|Analyzer|||||RCT|COR|ALL||"));
        Assert.True(peer.WaitFor("DSC||"));
        var reply = peer.Received;
        // MSH-7 of the reply, yyyyMMddHHmmss.
        Assert.Contains(reply.Split(CR)[0].Split('|')[6][8..10], new[] { hour, DateTime.Now.ToString("HH") });
        Assert.Contains("QCK^Q02|1002", reply);
        Assert.Contains("QAK|SR|OK|", reply);
        Assert.Contains("DSR^Q03|1002", reply);
        // The order goes back as DSP segments carrying the sample number and the device codes of
        // both ordered LIS tests.
        Assert.Contains("DSP|21||S1002|||", reply);
        Assert.Contains("DSP|29||GLU^^^|||", reply);
        Assert.Contains("DSP|30||CHOL^^^|||", reply);

        // The order is marked processed once the analyzer acknowledges it.
        Assert.Empty(world.ProcessedTests("S1002"));
        // The MSA refers to control id 1002 of the query, and that is what closes the order.
        peer.Send(Hl7("ACK^Q03", "1003", "MSA|AA|1002"));
        // A count of 2 means both tests of the order, 101 and 102, were marked processed.
        Assert.True(DeviceWorld.Until(() => world.ProcessedTests("S1002").Count == 2, 10));
        device.DisconnectDevice();
    }

    [Fact]
    public void MainTaskStartsNoDeviceWithoutALicenceAndTheRuntimeFacadeActsOnARunningDevice()
    {
        using var world = new DeviceWorld(new());
        using var peer = new AnalyzerPeer();
        var analyzer = world.AddAnalyzer("PelreTo.Evaluators.HL7.HL7", Glucose, a => a.Port = peer.Port.ToString());

        new Thread(MainTask.Run) { IsBackground = true }.Start();
        // The supervisor loop counts as alive once its heartbeat is within one second of the
        // current time.
        Assert.True(DeviceWorld.Until(() => DateTimeOffset.Now.ToUnixTimeSeconds() - MainTask.LastAliveTimestamp <= 1, 10));
        // The port points at the peer, so any device MainTask started would connect to it. No
        // connection within two seconds shows that none was started.
        Assert.False(peer.Accept(2));
        Assert.Empty(MainTask.RunningDevices);

        // The test starts the device itself and lets the runtime list it.
        var device = DeviceBase.CreateDevice(analyzer);
        // The device's Run is started on the thread pool; the peer accepting a connection confirms
        // it connected.
        Task.Run(device.Run);
        Assert.True(peer.Accept());
        // The facade below sees only devices that have been tracked with MainTask.
        MainTask.TrackRunningDevice(device);
        using var runtime = new DeviceRuntimeFacade();
        var changes = new List<ConnectionStatus>();
        // The event can fire on another thread, so the list is only read or written under its
        // lock.
        runtime.OnDeviceConnectionChanged += (_, e) => { lock (changes) changes.Add(e.State); };
        Assert.Same(device, Assert.Single(runtime.GetRunningDevices()));
        Assert.Equal(ConnectionStatus.Connected, runtime.GetDeviceStatus(analyzer.ID));

        runtime.DisconnectDevice(analyzer.ID);
        Assert.Equal(ConnectionStatus.NotConnected, runtime.GetDeviceStatus(analyzer.ID));
        Assert.True(DeviceWorld.Until(() => peer.Closed, 5));

        runtime.RequestDeviceRetry(analyzer.ID);
        Assert.True(peer.Accept());
        Assert.True(DeviceWorld.Until(() => runtime.GetDeviceStatus(analyzer.ID) == ConnectionStatus.Connected, 5));
        // The handler was attached after the first connection, so only the disconnect and the
        // reconnect are recorded.
        lock (changes) Assert.Equal([ConnectionStatus.NotConnected, ConnectionStatus.Connected], changes);

        runtime.RemoveDeviceFromRuntime(analyzer.ID);
        Assert.Empty(runtime.GetRunningDevices());
        Assert.Null(runtime.GetDeviceStatus(analyzer.ID));
        // The facade no longer knows the device, but the device object itself reports
        // NotConnected.
        Assert.Equal(ConnectionStatus.NotConnected, device.Status);

        // The supervisor runs until cancelled: left running, it would create the licence key and
        // database as root in later tests' data folders (the install test's service can't write them).
        ((CancellationTokenSource)typeof(MainTask).GetField("_run", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!).Cancel();
    }

    [Fact]
    public void AListeningDeviceWhosePortIsTakenReportsAnErrorAndListensOnceItIsFree()
    {
        using var world = new DeviceWorld(new());
        // Port 0 lets the OS choose a free port. The listener keeps holding it, so the device
        // cannot bind it.
        var taken = new TcpListener(IPAddress.Any, 0);
        taken.Start();
        var port = ((IPEndPoint)taken.LocalEndpoint).Port;
        var device = (TCPDevice)DeviceBase.CreateDevice(world.AddAnalyzer("PelreTo.Evaluators.HL7.HL7", Glucose, a =>
        {
            a.TcpIPType = "Client";
            a.Port = port.ToString();
        }));

        // Run returns here with the status already set to Error.
        device.Run();
        Assert.Equal(ConnectionStatus.Error, device.Status);

        taken.Stop();
        device.RequestImmediateRetry();
        Assert.True(DeviceWorld.Until(() => device.Status == ConnectionStatus.Listening, 10));
        device.DisconnectDevice();
    }

    [Fact]
    public void ADimensionQueryAfterALoneEnqIsAnsweredAndMarkedProcessedWhenTheAnalyzerAcceptsIt()
    {
        using var world = new DeviceWorld(new() { ["S7001"] = ["101", "102"] });
        using var peer = new AnalyzerPeer();
        var device = DeviceWorld.StartTcpDevice(peer, world.AddAnalyzer("PelreTo.Evaluators.Siemens.Dimension", Glucose));

        // Dimension strips the trailing ENQ, is left with an empty message and answers with ACK
        // alone.
        peer.Send("\x05");
        Assert.True(peer.WaitFor("\x06"));
        // The sample number is the second FS field, after the type letter "I".
        peer.Send("\x02I" + FS + "S7001" + FS + "\x03");
        // In the D frame every device code is followed by FS, and the checksum comes right after
        // the last one.
        Assert.True(peer.WaitFor(FS + "GLU" + FS + "CHOL" + FS));
        // The tests gathered for the query wait until the "M" frame, since a Query frame does not
        // clear them.
        Assert.Empty(world.ProcessedTests("S7001"));
        // The "M" frame is dispatched as RequestAcceptance, which marks the held tests processed
        // for S7001.
        peer.Send("\x02M" + FS + "A" + FS + FS + "E2\x03");
        Assert.True(DeviceWorld.Until(() => world.ProcessedTests("S7001").Count == 2, 10));
        device.DisconnectDevice();
    }

    [Fact]
    public void AnHlc723G8MarksEachQueriedSampleProcessedByItsOwnResult()
    {
        using var world = new DeviceWorld(new() { ["S8001"] = ["301"], ["S8002"] = ["301"] });
        using var peer = new AnalyzerPeer();
        var analyzer = world.AddAnalyzer("PelreTo.Evaluators.Tosoh.HLC_723G8", new Dictionary<string, string> { ["SA1c"] = "301" });
        // The option is saved per analyzer ID before the device starts.
        var setting = Setting.GetSettingsByName("HLC723G8ExtraOptions_" + analyzer.ID);
        setting.Value = "{\"CommunicationMode\":\"Basic\"}";
        Setting.SaveSettings(setting);
        var device = DeviceWorld.StartTcpDevice(peer, analyzer);

        // Both samples are queried before either result comes.
        peer.Send("G,S8001\r");
        Assert.True(peer.WaitFor("A,S8001"));
        peer.Send("G,S8002\r");
        Assert.True(peer.WaitFor("A,S8002"));
        foreach (var sample in new[] { "S8001", "S8002" })
        {
            // The line ends with the sample number. Each sample's own processed list must hold
            // only 301, so one sample's result does not mark the other.
            peer.Send("01021  0.8  0.7  0.9  0.4  1.6  5.6 85.3  0.0  0.0  7.2  " + sample + "\r");
            Assert.True(DeviceWorld.Until(() => world.ProcessedTests(sample).Count > 0, 10));
            Assert.Equal(["301"], world.ProcessedTests(sample));
        }
        device.DisconnectDevice();
    }

    [Fact]
    public void AnOrderSessionRefusesOtherMessagesUntilItTimesOut()
    {
        using var world = new DeviceWorld(new() { ["S6001"] = ["101"], ["S6002"] = ["101"] });
        using var peer = new AnalyzerPeer();
        var device = DeviceWorld.StartTcpDevice(peer, world.AddAnalyzer("PelreTo.Evaluators.HL7.HL7", Glucose));

        // The order is sent, but the analyzer never acknowledges it.
        peer.Send(Hl7("QRY^Q02", "3001", "QRD|20260105083000|R|D|1|||RD|S6001|OTH|||T|"));
        Assert.True(peer.WaitFor("DSC||"));
        // While the order session for S6001 is open, a result for a different sample is refused
        // with AR.
        peer.Send(Hl7("ORU^R01", "3002", "OBR|1|||^^^^S6002", "OBX|1|NM|GLU||5.2"));
        Assert.True(peer.WaitFor("MSA|AR|3002|Application record locked"));

        // After the 15 s session timeout the evaluator is idle again and the order stays unprocessed.
        Thread.Sleep(16000);
        peer.Send(Hl7("ORU^R01", "3003", "OBR|1|||^^^^S6002", "OBX|1|NM|GLU||5.3"));
        Assert.True(peer.WaitFor("MSA|AA|3003|Message accepted"));
        // Only the retried value 5.3 is stored; the refused 5.2 never was.
        Assert.Equal([("101", "", "5.3")], world.Results("S6002"));
        Assert.Empty(world.ProcessedTests("S6001"));
        device.DisconnectDevice();
    }

    [Fact]
    public void ABrokenFrameIsRefusedAnUnknownCodeIgnoredAndALisFailureStillAcknowledged()
    {
        using var world = new DeviceWorld(new() { ["S5001"] = ["101"] });
        using var peer = new AnalyzerPeer();
        using var monitor = new MonitorFacade();
        var messages = new List<MonitorMessage>();
        monitor.OnMonitorMessageBatch += (_, e) => { lock (messages) messages.AddRange(e.Messages); };
        // The facade is set statically on Evaluator, so the evaluator started below reports to it.
        // The finally block resets it.
        Evaluator.SetMonitorFacade(monitor);
        try
        {
            var device = DeviceWorld.StartTcpDevice(peer, world.AddAnalyzer("PelreTo.Evaluators.HL7.HL7", Glucose));

            // A second message start inside one frame: refused, nothing saved.
            peer.Send(VT + "MSH|^~\\&|Analyzer|Lab|||20260105083000||ORU^R01|2001|P|2.3.1||||0||ASCII|||" + CR + VT + "OBX|1|NM|GLU||5.2" + CR + FS + CR);
            Assert.True(peer.WaitFor("|Segment sequence error|"));
            Assert.Contains("MSA|AE|", peer.Received);
            Assert.Empty(world.Results("S5001"));

            // XYZ has no mapping and is only logged as ignored, while GLU in the same message is
            // still saved.
            peer.Send(Hl7("ORU^R01", "2002", "OBR|1|||^^^^S5001", "OBX|1|NM|XYZ||9.9", "OBX|2|NM|GLU||5.5"));
            Assert.True(peer.WaitFor("MSA|AA|2002|Message accepted"));
            Assert.Equal([("101", "", "5.5")], world.Results("S5001"));
            Assert.True(DeviceWorld.Until(() => { lock (messages) return messages.Any(m => m.Message == "XYZ = 9.9 - IGNORED: not mapped"); }, 5));

            // With the LIS gone the results are still acknowledged, and the failure is reported.
            world.Dispose();
            peer.Send(Hl7("ORU^R01", "2003", "OBR|1|||^^^^S5001", "OBX|1|NM|GLU||5.6"));
            Assert.True(peer.WaitFor("MSA|AA|2003|Message accepted", 30));
            Assert.True(DeviceWorld.Until(() => { lock (messages) return messages.Any(m => m.Message == "LIS connection failed - results not saved"); }, 5));
            device.DisconnectDevice();
        }
        finally
        {
            Evaluator.SetMonitorFacade(null!);
        }
    }
}
