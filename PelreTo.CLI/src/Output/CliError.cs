/*
 * Carries one classified error, with its process exit code and optional details, for structured
 * output.
 */
namespace PelreTo.CLI.Output;

public record CliError(
    string Code,
    ErrorCategory Category,
    string Message,
    int ExitCode,
    string? Details = null);
