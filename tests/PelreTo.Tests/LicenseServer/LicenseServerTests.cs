using System.Net;
using PelreTo.DatabaseLayer.Models;
using PelreTo.LicenseServerLayer;
using PelreTo.LicenseServerLayer.Exceptions;

namespace PelreTo.Tests.LicenseServer;

public class LicenseServerTests(LicenseServerStandIn standIn) : IClassFixture<LicenseServerStandIn>
{
    private const string Key = "ABCDE-FGHIJ-KLMNO-PQRST-UVWXY";

    [Fact]
    public async Task ActivationIsRefusedWithTheServersReasonAndNothingIsStored()
    {
        TestEnv.FreshDatabase();
        LicenseServerService.BaseUrl = standIn.Url;

        var ex = await Assert.ThrowsAsync<SimpleHttpResponseException>(() => LicenseServerService.GetServerLicenceAsync(Key));

        Assert.Equal(HttpStatusCode.UnprocessableEntity, ex.StatusCode);
        Assert.Equal("Invalid license key", ex.FullMessage.Message);
        // A refused activation must store nothing, so there is no licence info and the licence
        // check stays invalid.
        Assert.Null(License.GetLicenseInfo());
        Assert.False(License.CheckLicense().IsValid);
    }

    [Fact]
    public async Task AnEmptyKeyMeansTheStoredLicencesKey()
    {
        TestEnv.FreshDatabase();
        LicenseServerService.BaseUrl = standIn.Url;
        // With no stored licence, an empty key gives false instead of a request that fails.
        Assert.False(await LicenseServerService.GetServerLicenceAsync(""));

        // Once a licence is stored, the empty key is replaced by the stored key, which the
        // assertion finds echoed in the single error the server returns.
        License.SaveLicenseInfo(new License { ServerID = "another-machine", LicenseKey = Key });
        var ex = await Assert.ThrowsAsync<SimpleHttpResponseException>(() => LicenseServerService.GetServerLicenceAsync(""));

        Assert.Contains(Key, ex.FullMessage.Errors.Single());
    }

    [Fact]
    public async Task ContactSupportReportsTheServersRefusal()
    {
        // There is no fresh database here: this test reads no stored licence state.
        LicenseServerService.BaseUrl = standIn.Url;

        var ex = await Assert.ThrowsAsync<SimpleHttpResponseException>(() =>
            LicenseServerService.ContactSupportAsync(Key, "server-1", "expired", "help", "lab@example.org"));

        Assert.Equal(HttpStatusCode.UnprocessableEntity, ex.StatusCode);
        Assert.Equal("Invalid license key", ex.FullMessage.Message);
    }

    [Fact]
    public async Task EveryCallFailsFastWhenNoServerIsReachable()
    {
        TestEnv.FreshDatabase();
        // FreePort releases the port it found, so nothing listens there and each connection is
        // refused.
        LicenseServerService.BaseUrl = $"http://127.0.0.1:{LocalServer.FreePort()}";
        // WaitAsync bounds each call, so a call that hangs fails with a TimeoutException instead
        // of the expected HttpRequestException.
        var limit = TimeSpan.FromSeconds(15);

        await Assert.ThrowsAsync<HttpRequestException>(() => LicenseServerService.GetServerLicenceAsync(Key).WaitAsync(limit));
        await Assert.ThrowsAsync<HttpRequestException>(() => LicenseServerService.VerifyAsync(Key, "server-1").WaitAsync(limit));
        await Assert.ThrowsAsync<HttpRequestException>(() => LicenseServerService.ContactSupportAsync(Key, "server-1", "other").WaitAsync(limit));
    }

    [Fact]
    public async Task CallsFailClearlyWithoutAConfiguredUrl()
    {
        LicenseServerService.BaseUrl = null;

        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => LicenseServerService.VerifyAsync(Key, "server-1"));

        // The message names the configuration key the service reads its URL from.
        Assert.Contains("LicenseServer:Url", ex.Message);
    }
}
