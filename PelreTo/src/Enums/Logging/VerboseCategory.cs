namespace PelreTo.Enums.Logging
{
    /// <summary>
    /// Categories of verbose output, roughly following a message from arrival through parsing,
    /// mapping and checks to error recovery. ProtocolState is 0 and the default.
    /// </summary>
    public enum VerboseCategory
    {
        ProtocolState,          // ASTM/HL7 state machine transitions
        DataReceived,           // Raw data arriving from device
        DataParsing,            // Parsing fields from incoming messages
        DataSending,            // Preparing/sending responses
        OrderRequest,           // Order query/response processing
        OrderParsing,           // Parsing order fields from device
        ResultProcessing,       // Result field extraction
        TestMapping,            // Matching device tests to PelreTo tests
        ValidationCheck,        // Checks on result validity
        TimerEvent,             // Timeout, keep-alive events
        SessionLifecycle,       // Connect/disconnect/reset events
        ErrorRecovery           // Recovery attempts after errors
    }
}
