using System.Net;
using PelreTo.DatabaseLayer.Models;
using PelreTo.Helpers;
using PelreTo.LicenseServerLayer;
using PelreTo.LicenseServerLayer.Exceptions;

namespace PelreTo.Tests.LicenseServer;

public class LicenseVerifyTests(LicenseServerStandIn standIn) : IClassFixture<LicenseServerStandIn>
{
    [Fact]
    public async Task VerifyRefusalBecomesAProblemStateThatFailsTheLicenceCheck()
    {
        TestEnv.FreshDatabase();
        LicenseServerService.BaseUrl = standIn.Url;
        // A stored licence is needed so that the check has a licence to judge, and so the problem
        // state takes over as the reason for failure.
        License.SaveLicenseInfo(new License { ServerID = "another-machine", LicenseKey = "ABCDE-FGHIJ-KLMNO-PQRST-UVWXY" });

        var ex = await Assert.ThrowsAsync<SimpleHttpResponseException>(() =>
            LicenseServerService.VerifyAsync("ABCDE-FGHIJ-KLMNO-PQRST-UVWXY", "another-machine"));
        Assert.Equal(HttpStatusCode.UnprocessableEntity, ex.StatusCode);
        // ToProblemState turns the server's error body into the problem state; the test expects
        // its type to be "nolicense".
        License.SaveLicenseProblemState(LicenseErrorClassifier.ToProblemState(ex.FullMessage));

        var check = License.CheckLicense();
        Assert.Equal(LicenseProblemType.ProblemState, check.ProblemType);
        Assert.Equal("nolicense", check.ProblemState!.ProblemType);
    }
}
