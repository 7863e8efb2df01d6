/*
 * Checks the log viewer, retention, cleanup and verbose-flag endpoints on the shared service. The
 * paused service does not set up its log database on its own, so LogViewer signs in and calls
 * api/logs/initialize first. Log writes and cleanups finish in the background. Reads that depend
 * on them therefore go through Until, which polls every 250 ms for up to 20 seconds and hands the
 * last reading to the assertions.
 */
using System.Net;
using System.Text.Json.Nodes;

namespace PelreTo.Tests.Service;

/// <summary>The log viewer and log maintenance endpoints.</summary>
[Collection("service")]
public class LogsEndpointTests(ServiceHost host)
{
    [Fact]
    public async Task LogsAreQueriedCountedAndSummarised()
    {
        using var client = await LogViewer();
        await client.PostJson("/api/logs/prepare", null);

        // The start-up warning of the licence check reaches the log database through its writer queue.
        var system = await Until(() => client.GetJson("/api/logs/system?searchText=license"), logs => logs.AsArray().Count > 0);
        // The count endpoint takes the same search filter, so it must equal the number of rows the
        // list query returned.
        var count = (int)await client.GetJson("/api/logs/system/count?searchText=license");
        var statistics = await client.GetJson("/api/logs/statistics");

        Assert.Equal(system.AsArray().Count, count);
        Assert.Contains("SYSTEM", (await client.GetJson("/api/logs/components")).AsArray().Select(c => (string)c));
        Assert.NotNull(statistics);
        // These lists may be empty on a fresh service, so the loop only checks that each endpoint
        // answers 200 with a JSON array.
        foreach (var list in new[] { "device", "raw", "device-sessions", "devices", "entities" })
            Assert.NotNull((await client.GetJson($"/api/logs/{list}")).AsArray());
        foreach (var counted in new[] { "device", "raw", "device-sessions" })
            Assert.True((int)await client.GetJson($"/api/logs/{counted}/count") >= 0);
    }

    [Fact]
    public async Task RetentionSettingsAndACleanupFromPreviewToItsResult()
    {
        using var client = await LogViewer();

        var settings = await client.GetJson("/api/logs/retention-settings");
        // Writing back the settings just read must succeed; a timeRetentionDays of 1 is then
        // refused with 400, and the error contains at least.
        await client.PutJson("/api/logs/retention-settings", settings);
        settings["timeRetentionDays"] = 1;
        var refused = await client.PutJson("/api/logs/retention-settings", settings, HttpStatusCode.BadRequest);
        // A preview with keepHours=1 for system logs is accepted, while keepHours=0 is refused
        // with 400.
        var preview = await client.GetJson("/api/logs/cleanup/preview?keepHours=1&types=system");
        await client.GetJson("/api/logs/cleanup/preview?keepHours=0", HttpStatusCode.BadRequest);
        await client.PostJson("/api/logs/cleanup", new { keepHours = 1, types = new[] { "system" } });
        // The cleanup runs in the background, so polling waits until a lastResult exists and
        // running is false.
        var status = await Until(() => client.GetJson("/api/logs/maintenance-status"), s => s["lastResult"] is not null && !(bool)s["running"]);

        Assert.Contains("at least", (string)refused["errors"][0]);
        Assert.True((int)preview["total"] >= 0);
        Assert.Equal("manual-cleanup", (string)status["lastResult"]["kind"]);
        // The last result's error text is the assertion message, so a failed cleanup shows its
        // reason.
        Assert.True((bool)status["lastResult"]["success"], (string)status["lastResult"]["error"]);
    }

    [Fact]
    public async Task TheVerboseFlagOfADevice()
    {
        using var client = await host.LoginAsync();

        await client.PutJson("/api/logs/verbose/LabPro%20verbose?enabled=true", null);
        // The GET returns the device's flag as a bare boolean.
        var enabled = (bool)await client.GetJson("/api/logs/verbose/LabPro%20verbose");
        // Clearing the verbose cache answers 200, so the NoContent default of DeleteJson is
        // overridden.
        await client.DeleteJson("/api/logs/verbose/cache", HttpStatusCode.OK);
        await client.PutJson("/api/logs/verbose/LabPro%20verbose?enabled=false", null);

        Assert.True(enabled);
        Assert.False((bool)await client.GetJson("/api/logs/verbose/LabPro%20verbose"));
    }

    /// <summary>
    /// A signed-in client, after the log database is set up: a paused service (no licence) does
    /// not prepare its logging, an administrator does it through api/logs/initialize.
    /// </summary>
    private async Task<HttpClient> LogViewer()
    {
        var client = await host.LoginAsync();
        await client.PostJson("/api/logs/initialize", null);
        return client;
    }

    /// <summary>Repeats a read until the condition holds (20 s at most).</summary>
    internal static async Task<JsonNode> Until(Func<Task<JsonNode?>> read, Func<JsonNode, bool> condition)
    {
        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (true)
        {
            var node = await read();
            // The deadline is checked only after a read, so a condition that is still false after
            // 20 s returns the last node instead of throwing.
            if (condition(node!) || DateTime.UtcNow > deadline) return node!;
            await Task.Delay(250);
        }
    }
}
