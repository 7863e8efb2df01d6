namespace PelreTo.Enums.Device.HLC723G8;

/// <summary>
/// Values are 8, 7 and 5, not ordinals. default(DataFormat) is 0, which names no member.
/// </summary>
public enum DataFormat
{
    G8 = 8,   // Full: DateTime, AnalysisMode, HbV, HbA, HbA2, HbF, BOX, ROG, RT
    G7 = 7,   // Lite: DateTime, HbA, HbA2, HbF only
    GHbV = 5  // Simple: DateTime, HbV only, no vial code
}
