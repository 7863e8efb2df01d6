/*
 * Data for OnLISDriverOrderMessage: an order plus its device name, both required.
 */
using PelreTo.LisLayer.Models;

namespace PelreTo.LisLayer.LisEventArgs;

public class LISAutomaticOrderMessageEventArgs : EventArgs
{
    public required LisOrder Order { get; set; }
    public required string DeviceName { get; set; }
}
