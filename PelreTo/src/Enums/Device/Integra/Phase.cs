/*
 * Integra phases. HandShaking is zero and so is the default value.
 */
namespace PelreTo.Enums.Device.Integra;

public enum Phase
{
    HandShaking,
    OrdersRequest,
    ResultsRequest,
}
