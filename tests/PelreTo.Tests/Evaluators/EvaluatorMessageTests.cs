using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using PelreTo.DatabaseLayer.Models;
using PelreTo.Models.DeviceTypes;
using PelreTo.Tests.Devices;

namespace PelreTo.Tests.Evaluators;

/// <summary>
/// Each evaluator parses one result message in its own format, through the device path: a case is
/// Messages/&lt;Class&gt;.json plus Messages/&lt;Class&gt;.txt (more cases of a class add a suffix:
/// &lt;Class&gt;_&lt;what they show&gt;).
/// <para>The .txt file is what the analyzer sends: each line is one chunk, sent on its own over
/// TCP (or, with "folder": true, all lines together as one result file); control characters are
/// written as &lt;STX&gt;, &lt;ETX&gt;, &lt;ETB&gt;, &lt;EOT&gt;, &lt;ENQ&gt;, &lt;ACK&gt;, &lt;NAK&gt;,
/// &lt;VT&gt;, &lt;FS&gt;, &lt;GS&gt;, &lt;RS&gt;, &lt;HT&gt;, &lt;CR&gt;, &lt;LF&gt; or &lt;xHH&gt;. A line that starts
/// with &lt;&lt; is not sent: the analyzer waits until the device has sent the rest of the line
/// (after what the previous such line awaited), as in protocols where the analyzer answers polls.</para>
/// <para>The .json file: "class" (evaluator type name), "sample", "tests" (device code → LIS
/// test ID), optional "subTests" ([parent code, device sub code, LIS sub code]), "settings"
/// (setting name → value; {id} stands for the analyzer ID), "folder", "reply" (text the device
/// must send back), "ack" (a reply the analyzer waits for after each chunk but the last, as an
/// E1381 sender waits for ACK), and "results": the [TestCode, SubTestCode, Result] rows the LIS must get.</para>
/// </summary>
public class EvaluatorMessageTests
{
    private static readonly Dictionary<string, int> Controls = new()
    {
        ["STX"] = 2, ["ETX"] = 3, ["EOT"] = 4, ["ENQ"] = 5, ["ACK"] = 6, ["HT"] = 9, ["LF"] = 10, ["VT"] = 11,
        ["CR"] = 13, ["NAK"] = 21, ["ETB"] = 23, ["FS"] = 28, ["GS"] = 29, ["RS"] = 30,
    };

    private static string MessagesDir()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(dir.FullName, "tests", "PelreTo.Tests", "Evaluators", "Messages"))) dir = dir.Parent!;
        return Path.Combine(dir.FullName, "tests", "PelreTo.Tests", "Evaluators", "Messages");
    }

    public static TheoryData<string> Cases() => new(Directory.GetFiles(MessagesDir(), "*.json").Select(Path.GetFileNameWithoutExtension).Order()!);

    private static string Decode(string line) => Regex.Replace(line, "<(x[0-9A-Fa-f]{2}|[A-Z]{2,3})>", m =>
        m.Groups[1].Value[0] == 'x' ? ((char)Convert.ToInt32(m.Groups[1].Value[1..], 16)).ToString()
        : Controls.TryGetValue(m.Groups[1].Value, out var c) ? ((char)c).ToString() : m.Value);

    [Theory]
    [MemberData(nameof(Cases))]
    public void ParsesItsResultMessage(string name)
    {
        var spec = JObject.Parse(File.ReadAllText(Path.Combine(MessagesDir(), name + ".json")));
        var lines = File.ReadAllLines(Path.Combine(MessagesDir(), name + ".txt"));
        var chunks = lines.Where(l => !l.StartsWith("<<")).Select(Decode).ToList();
        var sample = (string)spec["sample"]!;
        var tests = spec["tests"]!.ToObject<Dictionary<string, string>>()!;
        var expected = spec["results"]!.Select(r => ((string)r[0]!, (string)r[1]!, (string)r[2]!)).Order().ToList();
        var subTests = (spec["subTests"] ?? new JArray()).Select(s => ((string)s[0]!, (string)s[1]!, (string)s[2]!));
        var folder = (bool?)spec["folder"] == true
            ? Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "pelreto-tests", Guid.NewGuid().ToString("N"))).FullName
            : null;

        using var world = new DeviceWorld(new() { [sample] = tests.Values.Distinct().ToArray() });
        using var peer = new AnalyzerPeer();
        var analyzer = world.AddAnalyzer((string)spec["class"]!, tests, a =>
        {
            a.Port = peer.Port.ToString();
            if (folder != null) { a.ConnectionType = "File Monitor"; a.ResultFolder = folder; }
        }, subTests);
        foreach (var (key, value) in (JObject?)spec["settings"] ?? new JObject())
        {
            var setting = Setting.GetSettingsByName(key.Replace("{id}", analyzer.ID.ToString()));
            setting.Value = value!.Type == JTokenType.String ? (string)value! : value.ToString(Newtonsoft.Json.Formatting.None);
            Setting.SaveSettings(setting);
        }

        var device = DeviceBase.CreateDevice(analyzer);
        try
        {
            if (folder != null)
            {
                device.Run();
                // One write: File.WriteAllText first preallocates, and the watcher can take the
                // still empty file on that change.
                using (var file = new FileStream(Path.Combine(folder, name + ".txt"), FileMode.CreateNew))
                    file.Write(System.Text.Encoding.UTF8.GetBytes(string.Concat(chunks)));
            }
            else
            {
                Task.Run(device.Run);
                Assert.True(peer.Accept());
                var ack = (string?)spec["ack"] is { } a ? Decode(a) : null;
                var seen = 0;
                var sent = 0;
                foreach (var line in lines)
                {
                    if (line.StartsWith("<<"))
                    {
                        var awaited = Decode(line[2..]);
                        Assert.True(DeviceWorld.Until(() => peer.Received.IndexOf(awaited, seen, StringComparison.Ordinal) >= 0, 10), "no " + line);
                        seen = peer.Received.IndexOf(awaited, seen, StringComparison.Ordinal) + awaited.Length;
                        continue;
                    }
                    var acks = ack == null ? 0 : peer.Received.Split(ack).Length;
                    peer.Send(Decode(line));
                    if (ack != null && ++sent < chunks.Count)
                        Assert.True(DeviceWorld.Until(() => peer.Received.Split(ack).Length > acks, 10), "no " + spec["ack"] + " to chunk " + sent);
                    else
                        Thread.Sleep(100);
                }
            }

            if ((string?)spec["reply"] is { } reply) Assert.True(peer.WaitFor(Decode(reply)), "no reply " + reply);
            DeviceWorld.Until(() => world.Results(sample).Count >= expected.Count, 10);
            Thread.Sleep(expected.Count == 0 ? 1000 : 200);
            Assert.Equal(expected, world.Results(sample).Order().ToList());
        }
        finally
        {
            device.DisconnectDevice();
        }
    }
}
