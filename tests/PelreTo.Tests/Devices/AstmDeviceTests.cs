using System.Text;
using PelreTo.DatabaseLayer.Models;
using PelreTo.Models.DeviceTypes;

namespace PelreTo.Tests.Devices;

/// <summary>
/// ASTM analyzers (E1381 link, E1394 records) over TCP: devices built with DeviceBase.CreateDevice
/// from an analyzer row, as MainTask builds them, and run by the test behind the licence check; the
/// test plays the analyzer on 127.0.0.1 and the results go to the stubs/ LIS.
/// </summary>
public class AstmDeviceTests
{
    private const string ENQ = "\x05", ACK = "\x06", NAK = "\x15", EOT = "\x04", STX = "\x02", ETX = "\x03";
    private const string PlainAstm = "PelreTo.Evaluators.ASTM.OPTI.CCA_TS2";
    private static readonly Dictionary<string, string> Glucose = new() { ["GLU"] = "101", ["CHOL"] = "102" };

    private static string Frame(int number, string text)
    {
        var body = number % 8 + text + ETX;
        return STX + body + Checksum(body) + "\r\n";
    }

    private static string Checksum(string body) => (Encoding.Latin1.GetBytes(body).Sum(b => b) % 256).ToString("X2");

    private static int Count(AnalyzerPeer peer, string control) => peer.Received.Count(c => c == control[0]);

    /// <summary>Sends the text and waits for one more of the control character in reply.</summary>
    private static void SendAndExpect(AnalyzerPeer peer, string text, string control)
    {
        var before = Count(peer, control);
        peer.Send(text);
        Assert.True(DeviceWorld.Until(() => Count(peer, control) > before, 10), $"no reply to {text.Replace(STX, "<STX>")}");
    }

    /// <summary>ENQ, one frame per record (each after the ACK of the one before), EOT.</summary>
    private static void SendMessage(AnalyzerPeer peer, IEnumerable<string> records)
    {
        SendAndExpect(peer, ENQ, ACK);
        var number = 1;
        foreach (var record in records)
            SendAndExpect(peer, Frame(number++, record + "\r"), ACK);
        peer.Send(EOT);
    }

    [Fact]
    public void AHostQueryIsAnsweredWithTheLisOrderAndMarkedProcessedWhenTheAnalyzerAcceptsIt()
    {
        using var world = new DeviceWorld(new() { ["S1002"] = ["101", "102", "999"] });
        using var peer = new AnalyzerPeer();
        var device = DeviceWorld.StartTcpDevice(peer, world.AddAnalyzer(PlainAstm, Glucose));

        SendMessage(peer, ["H|\\^&|||Analyzer|||||||P|1", "Q|1|^S1002||^^^ALL||||||||O", "L|1|N"]);

        // The order comes after the analyzer accepts the host's ENQ, one ACK per frame.
        Assert.True(peer.WaitFor(ENQ));
        var cursor = peer.Received.Length;
        peer.Send(ACK);
        var records = "";
        while (true)
        {
            Assert.True(DeviceWorld.Until(() => peer.Received.IndexOf("\r\n", cursor, StringComparison.Ordinal) > 0 || peer.Received.IndexOf(EOT, cursor, StringComparison.Ordinal) >= 0, 10));
            var text = peer.Received[cursor..];
            if (text[0] == EOT[0]) break;
            var frame = text[..(text.IndexOf("\r\n", StringComparison.Ordinal) + 2)];
            cursor += frame.Length;
            var end = frame.IndexOfAny(['\x03', '\x17']);
            Assert.Equal(Checksum(frame[1..(end + 1)]), frame.Substring(end + 1, 2));
            records += frame[2..end];
            // The order is marked processed only when the last frame is accepted.
            if (frame[end] == '\x03') Assert.Empty(world.ProcessedTests("S1002"));
            peer.Send(ACK);
        }

        var lines = records.Split('\r', StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal(["H", "P", "O", "L"], lines.Select(l => l[..1]));
        Assert.StartsWith("P|1|P-1|||Ann^Smith||19800402|F", lines[1]);
        Assert.StartsWith("O|1|S1002||^^^GLU\\^^^CHOL|R|", lines[2]);
        Assert.True(DeviceWorld.Until(() => world.ProcessedTests("S1002").Count == 2, 10));
        Assert.Equal(["101", "102"], world.ProcessedTests("S1002"));
        device.DisconnectDevice();
    }

    [Fact]
    public void AFrameWithAWrongChecksumIsRefusedItsResendAcceptedAndTheSessionTimesOutToIdle()
    {
        using var world = new DeviceWorld(new() { ["S1003"] = ["101"] });
        using var peer = new AnalyzerPeer();
        var device = DeviceWorld.StartTcpDevice(peer, world.AddAnalyzer(PlainAstm, Glucose));

        SendAndExpect(peer, ENQ, ACK);
        var header = Frame(1, "H|\\^&|||Analyzer|||||||P|1\r");
        SendAndExpect(peer, header[..^4] + (header[^4..^2] == "00" ? "01" : "00") + "\r\n", NAK);
        SendAndExpect(peer, header, ACK);
        // Busy: a new ENQ during the transfer is refused.
        SendAndExpect(peer, ENQ, NAK);

        // The analyzer goes silent: after the 15 s timeout the host is idle and takes an ENQ again.
        Thread.Sleep(16_000);
        SendAndExpect(peer, ENQ, ACK);
        Assert.Empty(world.Results("S1003"));
        device.DisconnectDevice();
    }

    [Fact]
    public void AMergedMessageIsRefusedAndAQueryWhileTheLisIsDownGetsAnEmptyOrder()
    {
        using var world = new DeviceWorld(new() { ["S1004"] = ["101"] });
        using var peer = new AnalyzerPeer();
        var device = DeviceWorld.StartTcpDevice(peer, world.AddAnalyzer(PlainAstm, Glucose));

        // A second header before the terminator: two messages merged into one, refused.
        SendAndExpect(peer, ENQ, ACK);
        SendAndExpect(peer, Frame(1, "H|\\^&|||Analyzer|||||||P|1\r"), ACK);
        SendAndExpect(peer, Frame(2, "O|1|S1004||^^^GLU|R\rR|1|^^^GLU|5.4|mmol/L||N||F\r"), ACK);
        SendAndExpect(peer, Frame(3, "H|\\^&|||Analyzer|||||||P|1\r"), NAK);
        peer.Send(EOT);

        // With the LIS gone the query is still answered: an order without tests (H, L).
        world.Dispose();
        SendMessage(peer, ["H|\\^&|||Analyzer|||||||P|1", "Q|1|^S1004||^^^ALL||||||||O", "L|1|N"]);
        Assert.True(peer.WaitFor(ENQ, 30));
        SendAndExpect(peer, ACK, ETX);
        Assert.Matches("\x02" + "1H\\|[^\r]*\rL\\|1\\|N\r\x03", peer.Received);
        SendAndExpect(peer, ACK, EOT);
        Assert.Empty(world.Results("S1004"));
        device.DisconnectDevice();
    }
}
