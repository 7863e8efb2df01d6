/*
 * Sub-phase values for Advia2120 workorder queries. GettingAck is zero and so is the default.
 */
namespace PelreTo.Enums.Device.Advia2120
{
    public enum WorkorderQuerySubPhase
    {
        GettingAck,
        NoWorkerMessage,
        GettingWorkorderValidationMessage
    }
}
