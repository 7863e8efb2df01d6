/*
 * Process kinds. None is zero and so is the default value.
 */
namespace PelreTo.Enums.Protocol
{
    public enum ProcessType
    {
        None,
        GettingMessage,
        SendingOrder
    }
}
