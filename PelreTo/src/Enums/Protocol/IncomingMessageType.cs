/*
 * Incoming message kinds. NONE is zero and so is the default value.
 */
namespace PelreTo.Enums.Protocol
{
    public enum IncomingMessageType
    {
        NONE,
        ACK,
        NACK,
        Poll,
        Query,
        Result,
        RequestAcceptance,
        CalibrationResult
    }
}
