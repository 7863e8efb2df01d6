/*
 * Two checks on the LIS layer. The settings service keeps production and test driver settings
 * apart and reads each back typed. The SQL Server driver reports a server it cannot reach as
 * LISSqlException.
 */
using Newtonsoft.Json;
using PelreTo.LisLayer.Exceptions;
using PelreTo.LisLayer.Models;
using PelreTo.LisLayer.Models.LabDataStructure;
using PelreTo.LisLayer.Models.Settings;
using PelreTo.LisLayer.Services;
using PelreTo.LisSqlServerDriver;

namespace PelreTo.Tests.Lis;

public class LisLayerTests
{
    [Fact]
    public void ProductionAndTestDriverSettingsAreKeptApart()
    {
        TestEnv.FreshDatabase();
        // Saving an HttpConnectionSettings is enough to make the production type HTTP, as the
        // later assertion shows.
        LISSettingsService.SaveDriverTypeSettings(new HttpConnectionSettings { TransactionInfoAPI = "http://127.0.0.1:1/prod" });
        // The test settings are stored with their connection as serialized JSON and come back
        // deserialized as SqlServerConnectionSettings.
        LISSettingsService.SaveTestDriverTypeSettings(new LISDriverSettings
        {
            Type = LISDriverType.SQLServer,
            Connection = JsonConvert.SerializeObject(new SqlServerConnectionSettings { Server = "127.0.0.1,1" }),
        });

        var prod = LISSettingsService.GetDriverTypeSettings();
        var test = LISSettingsService.GetTestDriverTypeSettings();

        Assert.Equal(LISDriverType.HTTP, prod.Type);
        Assert.Equal("http://127.0.0.1:1/prod", prod.HttpConnectionSettings.TransactionInfoAPI);
        Assert.Equal(LISDriverType.SQLServer, test!.Type);
        Assert.Equal("127.0.0.1,1", test.SqlServerConnectionSettings.Server);
    }

    [Fact]
    public async Task SqlServerDriverReportsAnUnreachableServerAsLisSqlException()
    {
        var settings = new SqlServerConnectionSettings
        {
            Server = "127.0.0.1,1", Database = "lis", UserName = "sa", Password = "x", Delay = 3600,
        };
        // An empty LabDataStructure is enough, since no row is ever read.
        var driver = new LISSqlServerDriverService(settings, new LabDataStructure());

        await Assert.ThrowsAsync<LISSqlException>(() => driver.GetAllTestsAsync());
    }
}
