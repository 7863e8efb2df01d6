using PelreTo.Models.AppEventArgs;
using PelreTo.Models.DeviceTypes;

namespace PelreTo.Facades
{
    /// <summary>
    /// Facade for device runtime management and communication.
    /// Owns the RuntimeService lifecycle and exposes device control operations.
    /// </summary>
    public interface IDeviceRuntimeFacade
    {
        /// <summary>
        /// Event raised when running devices are updated.
        /// </summary>
        event EventHandler OnRunningDevicesUpdated;

        /// <summary>
        /// Event raised when a device's connection state changes.
        /// </summary>
        event EventHandler<DeviceConnectionChangedEventArgs> OnDeviceConnectionChanged;

        /// <summary>
        /// Event raised when a manual message is sent to a device.
        /// </summary>
        event EventHandler<ManualMessageEventArgs> OnManualMessageSent;

        /// <summary>
        /// Returns an independent snapshot of currently running devices.
        /// </summary>
        List<DeviceBase> GetRunningDevices();

        /// <summary>
        /// Removes a device from runtime without deleting its DB record.
        /// </summary>
        void RemoveDeviceFromRuntime(int analyzerId);

        /// <summary>
        /// Gets the current runtime connection status for a device without creating driver/port resources.
        /// </summary>
        ConnectionStatus? GetDeviceStatus(int analyzerId);

        /// <summary>
        /// Disconnects a device driver without removing it from runtime.
        /// </summary>
        void DisconnectDevice(int analyzerId);

        /// <summary>
        /// Requests immediate retry for a device that is already in an in-process recovery wait.
        /// </summary>
        void RequestDeviceRetry(int analyzerId);

        /// <summary>
        /// Returns the latest runtime health marker timestamp (UTC Unix milliseconds).
        /// </summary>
        long GetLastAliveTimestamp();

        /// <summary>
        /// Restarts the device runtime.
        /// </summary>
        void RestartRuntime();

        /// <summary>
        /// Sends a manual message fire-and-forget to the device.
        /// </summary>
        void SendManualMessage(int device, string[] sampleNumber);
    }
}
