/*
 * Declares the output contract that commands use. Commands call SetFormat first and then read
 * IsJson to choose between structured output and plain console text. Errors carry a string code, a
 * message and an exit code.
 */
using System.Text.Json;
using Spectre.Console;

namespace PelreTo.CLI.Output;

public enum ErrorCategory
{
    General,
    Service,
    License,
    Config,
    Prerequisites,
    Privilege
}

public interface IOutputFormatter
{
    void WriteSuccess(string message, object? data = null);
    void WriteError(string error, string message, int exitCode = 1);
    void WriteStructuredError(CliError error);
    void WritePrivilegeError();
    void SetFormat(string? format);
    bool IsJson { get; }
    bool IsInstallerMode { get; }
    void SetInstallerMode(bool enabled);
}
