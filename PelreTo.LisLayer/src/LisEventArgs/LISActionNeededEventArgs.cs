/*
 * Event data naming a required action, which must be set when the object is created.
 */
namespace PelreTo.LisLayer.LisEventArgs;

public class LISActionNeededEventArgs : EventArgs
{
    public required string Action { get; set; }
}
