namespace PelreTo.Enums.Protocol;

/// <summary>
/// Raw is 0, so an unset mode selects no defined protocol.
/// </summary>
public enum ProtocolMode
{
    Raw,       // No defined protocol — evaluator implements its own port behavior (e.g. Atto, Tosoh)
    AstmHost,  // Host role in ASTM E1381/E1394
    Hl7Host    // Host role in HL7 MLP
}
