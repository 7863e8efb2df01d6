/*
 * Exercises the licence endpoints while the configured licence server rejects every key. An
 * anonymous client makes the user-facing calls, and an API-key client reads the licence info and
 * the device count. The tests check that a rejection comes back with its reason, that nothing is
 * stored or counted afterwards, and that malformed requests fail with 400.
 */
using System.Net;

namespace PelreTo.Tests.Service;

/// <summary>The licence endpoints against the licence-server stand-in, which refuses every key.</summary>
[Collection("service")]
public class LicenseEndpointTests(ServiceHost host)
{
    /// <summary>
    /// A well-formed key of 29 characters, five groups of five joined by dashes, so it passes the
    /// length check and is sent on for validation.
    /// </summary>
    private const string Key = "ABCDE-FGHIJ-KLMNO-PQRST-UVWXY";

    [Fact]
    public async Task TheLicenceServersRefusalComesBackWithItsReasonAndNothingPasses()
    {
        using var client = host.Anonymous();
        using var cli = host.WithApiKey();

        // The rejection comes back as 422 with the server's reason; the validate and reactivate
        // calls that follow then show that no key was kept.
        var refused = await client.PostJson("/api/license/update", new { licenseKey = Key }, HttpStatusCode.UnprocessableEntity);
        var validation = await client.GetJson("/api/license/validate");
        var reactivated = await client.PostJson("/api/license/reactivate", null);
        var info = await cli.GetJson("/api/license/info");

        Assert.False((bool)refused["success"]);
        Assert.Equal("Invalid license key", (string)refused["error"]);
        Assert.False((bool)refused["validationResult"]["valid"]);
        Assert.False((bool)validation["valid"]);
        Assert.False((bool)validation["hasStoredKey"]);
        Assert.False((bool)reactivated["valid"]);
        Assert.Equal("", (string)info["licenseKey"]);
        // The device-count endpoint returns a bare number, and it counts no licensed analyzers of
        // the LabPro type.
        Assert.Equal(0, (int)await cli.GetJson($"/api/license/device-count/{ServiceHost.LabPro}"));
    }

    [Fact]
    public async Task AKeyOfTheWrongLengthIsRefusedBeforeTheLicenceServer()
    {
        // SHORT has 5 characters, so the service answers 400 and its error names the required
        // length.
        var refused = await host.Anonymous().PostJson("/api/license/update", new { licenseKey = "SHORT" }, HttpStatusCode.BadRequest);

        Assert.Contains("29 characters", (string)refused["error"]);
    }

    [Fact]
    public async Task ASupportRequestTheLicenceServerRefusesIsReportedAsFailed()
    {
        using var client = host.Anonymous();

        // A complete support request still fails with 500 because the licence server refuses it,
        // while a request without problem type and key is refused with 400 and a required-field
        // message.
        var failed = await client.PostJson("/api/license/contact-support", new { problemType = "expired", message = "help", licenseKey = Key }, HttpStatusCode.InternalServerError);
        var incomplete = await client.PostJson("/api/license/contact-support", new { message = "help" }, HttpStatusCode.BadRequest);

        Assert.False((bool)failed["success"]);
        Assert.Contains("required", (string)incomplete["message"]);
    }
}
