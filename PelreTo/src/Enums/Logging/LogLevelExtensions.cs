/*
 * Converts LogLevel values to and from text, with INFO as the fallback in both directions.
 */
using System;

namespace PelreTo.Enums.Logging
{
    public static class LogLevelExtensions
    {
        /// <summary>
        /// Members beyond the four defined ones, cast from integers, come out as "INFO".
        /// </summary>
        public static string ToLogLevelString(this LogLevel level)
        {
            return level switch
            {
                LogLevel.INFO => "INFO",
                LogLevel.WARN => "WARN",
                LogLevel.ERROR => "ERROR",
                LogLevel.DEBUG => "DEBUG",
                _ => "INFO"
            };
        }

        /// <summary>
        /// This method has no this modifier, so it is called as
        /// LogLevelExtensions.ParseLogLevel(text). For example, "warning" gives WARN, and null or
        /// "trace" gives INFO.
        /// </summary>
        public static LogLevel ParseLogLevel(string? level)
        {
            return level?.ToUpperInvariant() switch
            {
                "INFO" => LogLevel.INFO,
                "WARN" or "WARNING" => LogLevel.WARN,  // WARNING from LogCleaner maps to WARN
                "ERROR" => LogLevel.ERROR,
                "DEBUG" => LogLevel.DEBUG,
                _ => LogLevel.INFO
            };
        }
    }
}
