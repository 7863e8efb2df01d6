using PelreTo.BackupLayer.Drivers;
using PelreTo.Facades;
using PelreTo.Facades.Implementations;
using PelreTo.LicenseServerLayer;
using PelreTo.Operations;
using PelreTo.Services;

// First: nothing else sets it, and the data folder is named after it.
PelreTo.DatabaseLayer.Helpers.Database.AppName = "PelreTo";

var builder = Host.CreateApplicationBuilder(args);
// The shared config of the data folder (written by the CLI and the installer) is part of the host
// configuration; the environment and the command line still win over it.
builder.Configuration.AddJsonFile(PelreToDefaults.GetSharedConfigFilePath(), optional: true)
    .AddEnvironmentVariables().AddCommandLine(args);

LicenseServerService.BaseUrl = builder.Configuration["LicenseServer:Url"];
GoogleOAuthDefaults.ClientId = builder.Configuration["BackupDestinations:Google:ClientId"];
GoogleOAuthDefaults.ClientSecret = builder.Configuration["BackupDestinations:Google:ClientSecret"];
GoogleOAuthDefaults.OAuthBaseUrl = builder.Configuration["BackupDestinations:Google:OAuthBaseUrl"] ?? GoogleOAuthDefaults.OAuthBaseUrl;
GoogleOAuthDefaults.ApiBaseUrl = builder.Configuration["BackupDestinations:Google:ApiBaseUrl"] ?? GoogleOAuthDefaults.ApiBaseUrl;

// Under the Windows service manager (the installer registers PelreTo.Service.exe as "PelreTo") the
// host reports its state to it; elsewhere this does nothing.
builder.Services.AddWindowsService(options => options.ServiceName = "PelreTo");

builder.Services.AddSingleton<IDataAccessFacade, DataAccessFacade>();
builder.Services.AddSingleton<IConfigurationFacade, ConfigurationFacade>();
builder.Services.AddSingleton<ILoggingFacade, LoggingFacade>();
builder.Services.AddSingleton<IDeviceRuntimeFacade, DeviceRuntimeFacade>();
builder.Services.AddSingleton<ILISFacade, LISFacade>();
builder.Services.AddSingleton<IMonitorFacade, MonitorFacade>();
builder.Services.AddSingleton<IBackupFacade, BackupFacade>();
builder.Services.AddSingleton<IDiagnosticsFacade, DiagnosticsFacade>();
builder.Services.AddSingleton<ISystemToolsFacade, SystemToolsFacade>();

// Hosted services start in this order: the database and licence checks come first.
builder.Services.AddHostedService<StartupService>();
builder.Services.AddHostedService<WebApiService>();
builder.Services.AddHostedService<BackupSchedulerService>();
builder.Services.AddHostedService<BackupSyncService>();

await builder.Build().RunAsync();
