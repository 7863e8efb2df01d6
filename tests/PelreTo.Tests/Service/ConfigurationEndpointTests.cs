/*
 * Tests the service's configuration web API end to end over HTTP, using the shared ServiceHost
 * fixture of the "service" collection. Each test logs in for an authenticated client and creates
 * the test lists, analyzers, tests or settings it needs. It then drives the endpoints, passing the
 * status each call expects where one is given, and asserts on the returned JSON. Most tests delete
 * the analyzers or tests they created, so other tests in the collection do not meet them. Analyzer
 * and TestList build shared fixtures, and Values and File shape request bodies.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;

namespace PelreTo.Tests.Service;

/// <summary>Analyzers, device types, test mappings and settings through the web API.</summary>
[Collection("service")]
public class ConfigurationEndpointTests(ServiceHost host)
{
    /// <summary>
    /// Request body for a LabPro analyzer that connects as a TCP/IP client to 127.0.0.1. The port
    /// is a string, so a caller can send a padded value such as " 41010" unchanged; active defaults
    /// to false.
    /// </summary>
    internal static object Analyzer(string name, string port, int testListId, bool active = false) => new
    {
        name, supportedDeviceID = ServiceHost.LabPro, testListID = testListId, connectionType = "TCP/IP", tcpIPType = "Client",
        ipAddress = "127.0.0.1", port, active,
    };

    /// <summary>
    /// Posts a new test list for the LabPro device, expects 201 Created and returns the id from the
    /// response.
    /// </summary>
    internal static async Task<int> TestList(HttpClient client, string name)
        => (int)(await client.PostJson("/api/testlists", new { name, deviceID = ServiceHost.LabPro }, HttpStatusCode.Created))["id"];

    /// <summary>
    /// All reads happen before the delete and are asserted afterwards, so one analyzer covers
    /// create, update, both patches, get, search and delete.
    /// </summary>
    [Fact]
    public async Task AnalyzersAreCreatedReadUpdatedAndDeleted()
    {
        using var client = await host.LoginAsync();
        var list = await TestList(client, "LabPro 1 tests");

        var id = (int)(await client.PostJson("/api/analyzers", Analyzer("LabPro 1", "41001", list), HttpStatusCode.Created))["id"];
        await client.PutJson($"/api/analyzers/{id}", Analyzer("LabPro 1 renamed", "41002", list));
        await client.PatchJson($"/api/analyzers/{id}/active", new { active = true });
        await client.PatchJson($"/api/analyzers/{id}/verbose", new { verboseLogging = true });
        var read = await client.GetJson($"/api/analyzers/{id}");
        // Both filters apply, and "renamed" matches only the name set by the PUT, so a single hit
        // shows the update was stored.
        var found = await client.GetJson($"/api/analyzers/search?supportedDeviceId={ServiceHost.LabPro}&nameContains=renamed");
        await client.DeleteJson($"/api/analyzers/{id}");

        Assert.Equal(("LabPro 1 renamed", "41002", "Beckman LabPro"), ((string)read["name"], (string)read["port"], (string)read["supportedDeviceName"]));
        // No request here sets hasExtraOptions; it is read back with the analyzer alongside the
        // two patched flags.
        Assert.True((bool)read["active"] && (bool)read["verboseLogging"] && (bool)read["hasExtraOptions"]);
        Assert.Equal(id, (int)Assert.Single(found.AsArray())["id"]);
        // After the delete, a plain GetAsync is used so the 404 can be checked instead of parsed.
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"/api/analyzers/{id}")).StatusCode);
    }

    /// <summary>
    /// Only analyzers A and B are created; C is refused, so only A and B need deleting.
    /// </summary>
    [Fact]
    public async Task ASecondClientAnalyzerOnTheSameListenPortIsRefused()
    {
        using var client = await host.LoginAsync();
        var list = await TestList(client, "Port tests");
        var id = (int)(await client.PostJson("/api/analyzers", Analyzer("LabPro A", "41010", list), HttpStatusCode.Created))["id"];
        var other = (int)(await client.PostJson("/api/analyzers", Analyzer("LabPro B", "41011", list), HttpStatusCode.Created))["id"];

        // " 41010" has a leading space, yet the test expects 400, so the padded port must still
        // count as A's port.
        var created = await client.PostJson("/api/analyzers", Analyzer("LabPro C", " 41010", list), HttpStatusCode.BadRequest);
        var updated = await client.PutJson($"/api/analyzers/{other}", Analyzer("LabPro B", "41010", list), HttpStatusCode.BadRequest);
        await client.PutJson($"/api/analyzers/{id}", Analyzer("LabPro A", "41010", list)); // its own port is no conflict

        // Both refusals must name the analyzer that already holds the port.
        Assert.Contains("LabPro A", (string)created["message"]);
        Assert.Contains("LabPro A", (string)updated["message"]);
        await client.DeleteJson($"/api/analyzers/{id}");
        await client.DeleteJson($"/api/analyzers/{other}");
    }

    [Fact]
    public async Task AnAnalyzersExtraOptionsFollowTheEvaluatorsSchema()
    {
        using var client = await host.LoginAsync();
        var id = (int)(await client.PostJson("/api/analyzers", Analyzer("LabPro options", "41020", await TestList(client, "Options tests")), HttpStatusCode.Created))["id"];

        // The value 99 for KeepAliveTime must fail the schema check with 400, and nothing is
        // saved.
        await client.PutJson($"/api/analyzers/{id}/extra-options", new { values = Values(("KeepAliveTime", 99)) }, HttpStatusCode.BadRequest);
        var saved = await client.PutJson($"/api/analyzers/{id}/extra-options", new { values = Values(("KeepAliveTime", 5), ("DefaultResistantText", "Res")) });
        var options = await client.GetJson($"/api/analyzers/{id}/extra-options");

        // The saved options record is named after the analyzer id, e.g. id 7 gives
        // "LabProExtraOptions_7".
        Assert.Equal($"LabProExtraOptions_{id}", (string)saved["name"]);
        Assert.True((bool)options["supported"]);
        // Values are turned into strings so that the number 5 sent earlier compares as "5".
        var fields = options["fields"].AsArray().ToDictionary(f => (string)f["key"], f => f["value"].ToString());
        // DefaultSusceptibleText was never sent but reads back as "S", so fields left out of the
        // PUT still come back with a value.
        Assert.Equal(("5", "Res", "S"), (fields["KeepAliveTime"], fields["DefaultResistantText"], fields["DefaultSusceptibleText"]));
        await client.DeleteJson($"/api/analyzers/{id}");
    }

    [Fact]
    public async Task DeviceTypesAndTheirCapabilities()
    {
        using var client = await host.LoginAsync();

        var devices = await client.GetJson("/api/devices");
        var capabilities = await client.GetJson($"/api/devices/{ServiceHost.LabPro}/capabilities");

        Assert.Contains("Beckman LabPro", devices.AsArray().Select(d => (string)d["name"]));
        Assert.True((bool)capabilities["hasExtraOptions"] && (bool)capabilities["hasTestOptions"]);
        // An unknown device id, 999 here, must give 404 rather than an empty capability set.
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/api/devices/999/capabilities")).StatusCode);
    }

    [Fact]
    public async Task TestListsTestsSubTestsAndCopies()
    {
        using var client = await host.LoginAsync();
        var list = await TestList(client, "Chemistry");
        var copyList = await TestList(client, "Chemistry copy");

        // priority is sent as an empty string.
        var test = (int)(await client.PostJson("/api/tests", new { deviceID = ServiceHost.LabPro, testListID = list, lisTestID = "101", code = "GLU", name = "Glucose", priority = "" }, HttpStatusCode.Created))["id"];
        // The sub-test is posted with no expected status, unlike the test above, then updated to
        // change only its LIS code.
        var sub = (int)(await client.PostJson("/api/subtests", new { testID = test, subTestCode = "G1", lisSubTestCode = "101-1", name = "Glucose 1" }))["id"];
        await client.PutJson($"/api/subtests/{sub}", new { testID = test, subTestCode = "G1", lisSubTestCode = "101-2", name = "Glucose 1" });
        // Copies the tests of one list into another list of the same device; the endpoint answers
        // 200 OK, not 201.
        await client.PostJson("/api/tests/copy", new { sourceDeviceId = ServiceHost.LabPro, sourceTestListId = list, targetDeviceId = ServiceHost.LabPro, targetTestListId = copyList }, HttpStatusCode.OK);
        var subTests = await client.GetJson($"/api/tests/{test}/subtests");
        var copied = await client.GetJson($"/api/tests?deviceId={ServiceHost.LabPro}&testListId={copyList}");

        Assert.Equal("101-2", (string)Assert.Single(subTests.AsArray())["lisSubTestCode"]);
        Assert.Equal("GLU", (string)Assert.Single(copied.AsArray())["code"]);
        Assert.Contains("Chemistry copy", (await client.GetJson($"/api/testlists/device/{ServiceHost.LabPro}")).AsArray().Select(l => (string)l["name"]));
        await client.DeleteJson($"/api/tests/device/{ServiceHost.LabPro}/testlist/{copyList}");
        // Deleting by device and list leaves nothing when the copy list is queried by testListId
        // alone.
        Assert.Empty((await client.GetJson($"/api/tests?testListId={copyList}")).AsArray());
    }

    [Fact]
    public async Task PerTestExtraOptionsAreValidatedAndStored()
    {
        using var client = await host.LoginAsync();
        var list = await TestList(client, "Microbiology");
        var test = (int)(await client.PostJson("/api/tests", new { deviceID = ServiceHost.LabPro, testListID = list, lisTestID = "301", code = "AMX", name = "Amoxicillin", priority = "" }, HttpStatusCode.Created))["id"];

        var schema = await client.GetJson($"/api/tests/{test}/extra-options-schema");
        // "Blood" must be refused with 400, while "Urine" below is accepted, so the schema limits
        // which values this field takes.
        await client.PutJson($"/api/tests/{test}/extra-options", new { values = Values(("InterpretationChannel", "Blood")) }, HttpStatusCode.BadRequest);
        await client.PutJson($"/api/tests/{test}/extra-options", new { values = Values(("InterpretationChannel", "Urine")) });

        Assert.True((bool)schema["supported"]);
        Assert.Contains("InterpretationChannel", schema["fields"].AsArray().Select(f => (string)f["key"]));
        // extraOptions comes back as a string, so the test only checks that it contains the stored
        // value.
        Assert.Contains("Urine", (string)(await client.GetJson($"/api/tests/{test}"))["extraOptions"]);
    }

    [Fact]
    public async Task NameTranslationsAreUploadedAsAJsonFile()
    {
        using var client = await host.LoginAsync();

        // A JSON array with one entry gives a count of 1; the Arabic name travels as UTF-8 bytes.
        var uploaded = await (await client.PostAsync("/api/name-translation/upload", File("names.json", """[{"englishName":"Glucose","arabicName":"جلوكوز"}]"""))).Json();
        // The part is still labelled application/json by File, yet the test expects refusal, so
        // the check must go by the ".txt" file name.
        var refused = await (await client.PostAsync("/api/name-translation/upload", File("names.txt", "Glucose"))).Json(HttpStatusCode.BadRequest);

        Assert.Equal(1, (int)uploaded["count"]);
        Assert.Equal("Only JSON files are accepted", (string)refused["error"]);
    }

    [Fact]
    public async Task SettingsAreWrittenAndRead()
    {
        using var client = await host.LoginAsync();

        // The first PUT carries no id; the id is then read back and sent with the second PUT to
        // update that same setting.
        await client.PutJson("/api/settings/ServiceTestSetting", new { value = "on" });
        var id = (int)(await client.GetJson("/api/settings/ServiceTestSetting"))["id"];
        await client.PutJson("/api/settings/ServiceTestSetting", new { id, value = "off" });
        var read = await client.GetJson("/api/settings/ServiceTestSetting");

        Assert.Equal((id, "off"), ((int)read["id"], (string)read["value"]));
        // A setting name that was never written gives 404.
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/api/settings/NoSuchSetting")).StatusCode);

        // A user without the rights of the settings pages reads but does not write.
        await client.PostJson("/api/users", new { userName = "reader", name = "R", password = "read", active = true });
        using var reader = await host.LoginAsync("reader", "read");
        // The write is refused with 403, and the read that follows shows the value is still "off".
        await reader.PutJson("/api/settings/ServiceTestSetting", new { id, value = "on" }, HttpStatusCode.Forbidden);
        Assert.Equal("off", (string)(await reader.GetJson("/api/settings/ServiceTestSetting"))["value"]);
    }

    /// <summary>Option values keyed by the schema's field keys, as the UI sends them.</summary>
    private static Dictionary<string, object> Values(params (string Key, object Value)[] values) => values.ToDictionary(v => v.Key, v => v.Value);

    /// <summary>
    /// Wraps the text as a single form part named "file" with the given file name, always labelled
    /// application/json whatever the name.
    /// </summary>
    private static MultipartFormDataContent File(string name, string content)
    {
        var file = new ByteArrayContent(Encoding.UTF8.GetBytes(content));
        file.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        return new MultipartFormDataContent { { file, "file", name } };
    }
}
