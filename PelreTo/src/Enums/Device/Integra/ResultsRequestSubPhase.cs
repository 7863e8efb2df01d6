/*
 * Integra result-request sub-phases. SendingRequest is zero and so is the default.
 */
namespace PelreTo.Enums.Device.Integra;

public enum ResultsRequestSubPhase
{
    SendingRequest,
    GettingResults,
}
