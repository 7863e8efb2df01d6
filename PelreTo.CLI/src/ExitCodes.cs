using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Configuration.Json;
using PelreTo.CLI.Output;
using PelreTo.CLI.Settings;
using PelreTo.DatabaseLayer;
using PelreTo.Operations;
using PelreTo.Operations.Linux;
using PelreTo.Operations.Windows;
using Spectre.Console;
using Spectre.Console.Cli;

namespace PelreTo.CLI;

/// <summary>
/// These values are the process exit codes that scripts check, so existing numbers must not change.
/// </summary>
public static class ExitCodes
{
    public const int Success = 0;
    public const int GeneralError = 1;
    public const int LicenseError = 2;
    public const int ServiceError = 3;
    public const int ConfigError = 4;
    public const int PrerequisitesNotMet = 5;
    /// <summary>Missing administrator/root rights: the same code as the privilege error.</summary>
    public const int PermissionError = 5;
    /// <summary>A service start, stop or restart failed: the same code as ServiceError.</summary>
    public const int ServiceFail = 3;
}
