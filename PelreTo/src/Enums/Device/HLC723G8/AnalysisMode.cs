namespace PelreTo.Enums.Device.HLC723G8;

/// <summary>
/// The explicit numbers keep each mode's value fixed if members are reordered.
/// </summary>
public enum AnalysisMode
{
    STD = 0,            // Standard (full cycle)
    VAR = 1,            // Variable (shortened cycle)
    BetaThalassemia = 2 // Beta Thalassemia (Hb F + Hb A2)
}
