using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using PelreTo.DatabaseLayer.Models;
using PelreTo.Tests.LicenseServer;

namespace PelreTo.Tests.Service;

/// <summary>
/// The service started as users start it: `dotnet PelreTo.Service.dll` from its build output, with
/// its own data folder (PELRETO_DATA_DIR) whose shared appsettings.json points WebApi:Url at a free
/// 127.0.0.1 port and LicenseServer:Url at the licence-server stand-in (which refuses every key, so
/// the service stays paused behind the licence check). One instance serves a test class.
/// </summary>
public sealed class ServiceHost : IDisposable
{
    public const string ApiKey = "test-api-key-0123456789";
    private readonly LicenseServerStandIn _licenseServer = new();
    private readonly StringBuilder _output = new();
    public Process Process { get; private set; } = null!;
    public string DataDir { get; }
    public string Url { get; }

    public ServiceHost() : this(null) { }

    /// <param name="prepare">Runs on the data folder before the service starts.</param>
    internal ServiceHost(Action<string>? prepare)
    {
        DataDir = Path.Combine(Path.GetTempPath(), "pelreto-tests", Guid.NewGuid().ToString("N"));
        Url = $"http://127.0.0.1:{LocalServer.FreePort()}";
        Directory.CreateDirectory(Path.Combine(DataDir, "PelreTo"));
        // The shared config of the data folder, as the installer and the CLI write it.
        File.WriteAllText(Path.Combine(DataDir, "PelreTo", "appsettings.json"), new JsonObject
        {
            ["WebApi"] = new JsonObject { ["Url"] = Url, ["ApiKey"] = ApiKey },
            ["LicenseServer"] = new JsonObject { ["Url"] = _licenseServer.Url },
        }.ToJsonString());
        try
        {
            if (prepare != null) InDataDir(() => prepare(DataDir));

            var dll = ServiceDll();
            var start = new ProcessStartInfo("dotnet")
            {
                ArgumentList = { dll },
                WorkingDirectory = Path.GetDirectoryName(dll)!,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            start.Environment["PELRETO_DATA_DIR"] = DataDir;
            start.Environment.Remove("ASPNETCORE_ENVIRONMENT");
            start.Environment.Remove("DOTNET_ENVIRONMENT");
            Process = Process.Start(start)!;
            Process.OutputDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
            Process.ErrorDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
            Process.BeginOutputReadLine();
            Process.BeginErrorReadLine();

            using var probe = new HttpClient { BaseAddress = new Uri(Url), Timeout = TimeSpan.FromSeconds(5) };
            var deadline = DateTime.UtcNow.AddSeconds(90);
            while (true)
            {
                if (Process.HasExited)
                    throw new InvalidOperationException("The service exited at its start:\n" + Output);
                try
                {
                    if (probe.GetAsync("/health/ready").Result.IsSuccessStatusCode) break;
                }
                catch (AggregateException) when (DateTime.UtcNow < deadline) { }
                if (DateTime.UtcNow > deadline)
                    throw new TimeoutException("The service did not answer /health/ready:\n" + Output);
                Thread.Sleep(200);
            }
        }
        catch
        {
            Dispose();
            throw;
        }
        // The licence server delivers the analyzer types a licence covers; none passes here, so
        // the test stands in for it with one type.
        InDataDir(() => SupportedDevice.SaveDevice(new SupportedDevice { ID = LabPro, Name = "Beckman LabPro", Class = "PelreTo.Evaluators.Beckman.LabPro.LabPro, PelreTo" }));
    }

    /// <summary>The id of the analyzer type the tests use (an evaluator with extra options and per-test options).</summary>
    public const int LabPro = 1;

    /// <summary>Runs project code of the test process against this service's data folder.</summary>
    public void InDataDir(Action action)
    {
        var previous = Environment.GetEnvironmentVariable("PELRETO_DATA_DIR");
        Environment.SetEnvironmentVariable("PELRETO_DATA_DIR", DataDir);
        try { action(); }
        finally { Environment.SetEnvironmentVariable("PELRETO_DATA_DIR", previous); }
    }

    public string Output { get { lock (_output) return _output.ToString(); } }

    /// <summary>The build output of PelreTo.Service in the configuration the tests were built in.</summary>
    private static string ServiceDll()
    {
        var testOutput = new DirectoryInfo(AppContext.BaseDirectory); // tests/PelreTo.Tests/bin/<cfg>/net10.0
        return Path.Combine(LocalServer.RepoRoot, "PelreTo.Service", "bin", testOutput.Parent!.Name, testOutput.Name, "PelreTo.Service.dll");
    }

    /// <summary>A client without credentials; the cookie it is given is kept.</summary>
    public HttpClient Anonymous() => new(new HttpClientHandler { CookieContainer = new CookieContainer() })
    {
        BaseAddress = new Uri(Url),
        Timeout = TimeSpan.FromSeconds(60),
    };

    /// <summary>A client that sends the CLI's X-API-Key header.</summary>
    public HttpClient WithApiKey(string key = ApiKey)
    {
        var client = Anonymous();
        client.DefaultRequestHeaders.Add("X-API-Key", key);
        return client;
    }

    /// <summary>A client signed in through api/auth/login (the seeded `user` has every permission).</summary>
    public async Task<HttpClient> LoginAsync(string userName = "user", string password = "123456")
    {
        var client = Anonymous();
        var response = await client.PostAsJsonAsync("/api/auth/login", new { username = userName, password });
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return client;
    }

    public void Dispose()
    {
        if (Process is { HasExited: false })
        {
            Process.Kill(entireProcessTree: true);
            Process.WaitForExit(10_000);
        }
        Process?.Dispose();
        _licenseServer.Dispose();
    }
}

/// <summary>The test classes that share one running service.</summary>
[CollectionDefinition("service")]
public class ServiceCollection : ICollectionFixture<ServiceHost> { }

/// <summary>Short JSON helpers for the service tests.</summary>
public static class Http
{
    public static async Task<JsonNode?> Json(this HttpResponseMessage response, HttpStatusCode expected = HttpStatusCode.OK)
    {
        var body = await response.Content.ReadAsStringAsync();
        Assert.True(response.StatusCode == expected, $"{(int)response.StatusCode} {response.RequestMessage?.RequestUri}: {body}");
        return body.Length == 0 ? null : JsonNode.Parse(body);
    }

    public static async Task<JsonNode?> GetJson(this HttpClient client, string url, HttpStatusCode expected = HttpStatusCode.OK)
        => await (await client.GetAsync(url)).Json(expected);

    public static async Task<JsonNode?> PostJson(this HttpClient client, string url, object? body, HttpStatusCode expected = HttpStatusCode.OK)
        => await (await client.PostAsJsonAsync(url, body)).Json(expected);

    public static async Task<JsonNode?> PutJson(this HttpClient client, string url, object? body, HttpStatusCode expected = HttpStatusCode.OK)
        => await (await client.PutAsJsonAsync(url, body)).Json(expected);

    public static async Task<JsonNode?> PatchJson(this HttpClient client, string url, object? body, HttpStatusCode expected = HttpStatusCode.OK)
        => await (await client.PatchAsJsonAsync(url, body)).Json(expected);

    /// <summary>Writes a setting as a client does: the stored row's id (if any) with the new value.</summary>
    public static async Task PutSetting(this HttpClient client, string name, string value)
    {
        var stored = await client.GetAsync($"/api/settings/{name}");
        var id = stored.IsSuccessStatusCode ? (int)(await stored.Json())["id"] : 0;
        await client.PutJson($"/api/settings/{name}", new { id, value });
    }

    public static async Task<JsonNode?> DeleteJson(this HttpClient client, string url, HttpStatusCode expected = HttpStatusCode.NoContent)
        => await (await client.DeleteAsync(url)).Json(expected);
}
