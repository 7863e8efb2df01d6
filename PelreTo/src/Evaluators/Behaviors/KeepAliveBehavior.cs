using System;
using PelreTo.Models;
using PelreTo.DatabaseLayer.Models;
using PelreTo.DatabaseLayer.Models.DatabaseEventArgs;
using Newtonsoft.Json.Linq;

namespace PelreTo.Evaluators.Behaviors
{
    /// <summary>
    /// Behavior component for managing keep-alive ticker and setting updates.
    /// Encapsulates the common pattern across evaluators for periodic sync and settings monitoring.
    /// </summary>
    /// <remarks>
    /// <para><strong>Usage Pattern:</strong></para>
    /// <para>1. Instantiate with setting name and default values</para>
    /// <para>2. Subscribe to OnKeepAliveTick event</para>
    /// <para>3. Call Start() when ready to begin ticking</para>
    /// <para>4. Dispose() to stop ticker and unsubscribe</para>
    /// </remarks>
    public class KeepAliveBehavior : IDisposable
    {
        private readonly Ticker _ticker;
        private readonly string _settingName;
        /// <summary>
        /// Converts the configured KeepAliveTime into ticker milliseconds, e.g. 30 × 1000 = 30000
        /// ms.
        /// </summary>
        private readonly int _multiplier;
        private readonly int _defaultValue;
        /// <summary>
        /// Volatile because the settings-updated handler can write this while another thread reads
        /// CurrentInterval.
        /// </summary>
        private volatile int _currentValue;
        private Setting _settingData;

        /// <summary>
        /// Event raised when keep-alive timer ticks.
        /// Subscribers should handle periodic work like file synchronization or status checks.
        /// </summary>
        /// <remarks>
        /// <para>This event is dynamically updated when setting changes - no need to resubscribe.</para>
        /// </remarks>
        public event EventHandler OnKeepAliveTick;

        /// <summary>
        /// Gets the current keep-alive interval value (in configured units, not ticks).
        /// </summary>
        public int CurrentInterval => _currentValue;

        /// <summary>
        /// Initializes a new instance of the <see cref="KeepAliveBehavior"/> class.
        /// </summary>
        /// <param name="settingName">Name of the setting in the database (e.g., "NSDQueryFileEvaluatorSettings").</param>
        /// <param name="defaultValue">Default value if setting not found or parsing fails.</param>
        /// <param name="multiplier">Multiplier for converting value to tick time in milliseconds. Default is 1000 (seconds).</param>
        public KeepAliveBehavior(string settingName, int defaultValue, int multiplier = 1000)
        {
            _settingName = settingName;
            _multiplier = multiplier;
            _defaultValue = defaultValue;

            // The setting is read once here, and a null Value falls back to defaultValue. A Value
            // that is not valid JSON makes JObject.Parse throw from the constructor.
            _settingData = Setting.GetSettingsByName(settingName);

            var configValue = _settingData.Value == null
                ? new JObject()
                : JObject.Parse(_settingData.Value);

            // Convert.ToInt32 throws if KeepAliveTime is not numeric. No range check is applied,
            // so 0 or a negative value goes straight to the ticker.
            _currentValue = configValue["KeepAliveTime"] != null
                ? Convert.ToInt32(configValue["KeepAliveTime"])
                : defaultValue;

            _ticker = new Ticker(_currentValue * multiplier);
            _ticker.OnTick += Ticker_OnTick;

            // Subscribe to setting updates to dynamically adjust tick interval
            Setting.OnSettingsUpdated += Setting_OnSettingsUpdated;
        }

        /// <summary>
        /// Starts the keep-alive ticker.
        /// </summary>
        public void Start()
        {
            _ticker.Start();
        }

        /// <summary>
        /// Stops the keep-alive ticker.
        /// </summary>
        public void Stop()
        {
            _ticker.Stop();
        }

        /// <summary>
        /// Pauses the keep-alive ticker (can be resumed with Resume).
        /// </summary>
        public void Pause()
        {
            _ticker.Stop();
        }

        /// <summary>
        /// Resumes the keep-alive ticker after pause.
        /// </summary>
        public void Resume()
        {
            _ticker.Start();
        }

        /// <summary>
        /// Internal ticker event handler that forwards to public event.
        /// </summary>
        private void Ticker_OnTick(object sender, EventArgs e)
        {
            OnKeepAliveTick?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Handles setting updates to dynamically adjust keep-alive interval.
        /// </summary>
        private void Setting_OnSettingsUpdated(object sender, SettingsUpdatedEventArgs e)
        {
            // Only the setting named at construction is acted on; updates to any other setting are
            // ignored.
            if (e.NewSetting.Name == _settingName)
            {
                _settingData = e.NewSetting;

                var configValue = _settingData.Value == null
                    ? new JObject()
                    : JObject.Parse(_settingData.Value);

                // Removing KeepAliveTime from the setting reverts to the constructor default
                // rather than keeping the last value.
                _currentValue = configValue["KeepAliveTime"] != null
                    ? Convert.ToInt32(configValue["KeepAliveTime"])
                    : _defaultValue;

                // Update ticker interval dynamically
                _ticker.SetTickTime(_currentValue * _multiplier);
            }
        }

        /// <summary>
        /// Disposes the behavior and stops the ticker.
        /// </summary>
        public void Dispose()
        {
            // The handler is detached first, so a settings update arriving during disposal cannot
            // call SetTickTime on a disposed ticker.
            Setting.OnSettingsUpdated -= Setting_OnSettingsUpdated;
            _ticker.Stop();
            _ticker.Dispose();
        }
    }
}
