namespace PelreTo.Enums.Logging
{
    /// <summary>
    /// Declared from least to most severe. DEBUG is 0 and the default.
    /// </summary>
    public enum LogLevel
    {
        DEBUG,  // Detailed development information (only shown in VerboseMode)
        INFO,
        WARN,
        ERROR
    }
}
