/*
 * Event data naming the device that has just connected.
 */
using PelreTo.Models.DeviceTypes;
namespace PelreTo.Models.AppEventArgs
{
    public class DeviceConnectedEventArgs : EventArgs
    {
        public required DeviceBase Device { get; set; }
    }
}
