/*
 * Event data naming the device that has just disconnected.
 */
using PelreTo.Models.DeviceTypes;
namespace PelreTo.Models.AppEventArgs
{
    public class DeviceDisconnectedEventArgs : EventArgs
    {
        public required DeviceBase Device { get; set; }
    }
}
