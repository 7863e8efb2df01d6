/*
 * Data for OnLISInternalError; message and location default to placeholder text.
 */
namespace PelreTo.LisLayer.LisEventArgs;

public class LISInternalErrorEventArgs : EventArgs
{
    public string Message { get; set; } = "Unknown error";
    public string Location { get; set; } = "None";
}
