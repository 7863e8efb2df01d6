namespace PelreTo.Enums.Logging
{
    /// <summary>
    /// Separate from LogLevel: here the warning member is spelled WARNING, while LogLevel uses
    /// WARN.
    /// </summary>
    public enum MessageType
    {
        INFO,       // General informational (Info style - cyan)
        SUCCESS,    // Successful action
        ERROR,      // General error (Error style - red)
        WARNING,    // Warning (Warning style - yellow)
        DEVICE,     // Device-related communication
        LIS,        // LIS-related communication
        SESSION     // Device connectivity/session (Device + Connectivity style)
    }

}
