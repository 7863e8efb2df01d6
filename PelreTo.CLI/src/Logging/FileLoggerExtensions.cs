/*
 * Registers the file logger provider as a singleton ILoggerProvider, either with defaults of 5 MB
 * per file and five files or with limits the caller gives.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace PelreTo.CLI.Logging;

public static class FileLoggerExtensions
{
    public static ILoggingBuilder AddFileLogger(
        this ILoggingBuilder builder,
        string logDirectory)
    {
        // The factory runs when the container first resolves the provider, not at registration
        // time.
        builder.Services.AddSingleton<ILoggerProvider>(sp =>
            new FileLoggerProvider(logDirectory, 5 * 1024 * 1024, 5));
        return builder;
    }

    public static ILoggingBuilder AddFileLogger(
        this ILoggingBuilder builder,
        string logDirectory,
        int maxFileSizeBytes,
        int maxFileCount)
    {
        builder.Services.AddSingleton<ILoggerProvider>(sp =>
            new FileLoggerProvider(logDirectory, maxFileSizeBytes, maxFileCount));
        return builder;
    }
}
