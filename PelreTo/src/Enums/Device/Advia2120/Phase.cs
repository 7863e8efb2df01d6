/*
 * Enumerates six Advia2120 phases. Startup is zero and so is the default value.
 */
namespace PelreTo.Enums.Device.Advia2120
{
    public enum Phase
    {
        Startup,
        Initialization,
        TokenTransfer,
        WorkorderQuery,
        ResultMessage,
        Idle
    }
}
