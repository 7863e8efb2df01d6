namespace PelreTo.Enums.Protocol;

/// <summary>
/// Controls which communication mode TosohG8Evaluator uses.
/// Persisted as device setting "ProtocolMode" = "0" | "1".
/// </summary>
public enum TosohProtocolMode
{
    /// <summary>
    /// Standard mode: STX+DATA(InnerFrame)+CR framing.
    /// </summary>
    Standard = 0,

    /// <summary>
    /// AIA-600II compatible mode.
    /// Uses empty ACK/NACK responses, OUTGOING POLL, LIS WAITING/INSTRUCTION flow.
    /// </summary>
    AIA600IICompatible = 1
}
