/*
 * Request kinds. None is zero and so is the default value.
 */
namespace PelreTo.Enums.Protocol
{
    public enum RequestType
    {
        None,
        Order,
        Result,
        Ack
    }
}
