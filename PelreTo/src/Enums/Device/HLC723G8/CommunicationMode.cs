namespace PelreTo.Enums.Device.HLC723G8;

/// <summary>
/// Values 0 to 2 match the mode numbers in the member comments.
/// </summary>
public enum CommunicationMode
{
    Basic = 0,    // Mode 0: Part Number + Suffix (concatenated)
    HiLevel = 1,  // Mode 1: Safer part number and suffix
    Raw = 2       // Mode 2: Raw signal data only
}
