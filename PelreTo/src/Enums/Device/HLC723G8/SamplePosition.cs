namespace PelreTo.Enums.Device.HLC723G8;

/// <summary>
/// Explicit values. STAT is 0 and therefore also the default.
/// </summary>
public enum SamplePosition
{
    STAT = 0,      // Stat position (Position #0)
    Transport = 1, // Transport line
    Loader = 2     // SL-48+(2) Loader
}
