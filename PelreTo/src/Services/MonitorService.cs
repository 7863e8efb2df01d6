using PelreTo.Models.AppEventArgs;
using PelreTo.Models.Monitoring;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Timers;
using Timer = System.Timers.Timer;

namespace PelreTo.Services
{
    /// <summary>
    /// Service for publishing monitor messages that appear in the UI
    /// Designed to have minimal performance impact on device processing
    /// Supports batching and asynchronous publishing
    /// </summary>
    public static class MonitorService
    {
        public static event EventHandler<MonitorMessageEventArgs> OnMonitorMessage;
        public static event EventHandler<MonitorMessageBatchEventArgs> OnMonitorMessageBatch;

        // Message batching
        private static readonly ConcurrentQueue<MonitorMessage> _messageQueue = new ConcurrentQueue<MonitorMessage>();
        private static readonly object _timerLock = new object();
        private static bool _isProcessing = false;
        /// <summary>
        /// Setting this property directly does not change the running timer; only SetBatchInterval
        /// applies a new interval.
        /// </summary>
        public static int BatchIntervalMs { get; set; } = 100; // Default 100ms batching
        public static bool EnableBatching { get; set; } = true;
        private static readonly Timer _batchTimer;

        /// <summary>
        /// The timer starts when the class is first touched and is never stopped, using the 100 ms
        /// default because BatchIntervalMs is set before this constructor runs.
        /// </summary>
        static MonitorService()
        {
            // Initialize batch timer
            _batchTimer = new Timer(BatchIntervalMs);
            _batchTimer.Elapsed += BatchTimer_Elapsed;
            _batchTimer.AutoReset = true;
            _batchTimer.Start();
        }

        /// <summary>
        /// Logs an informational message
        /// </summary>
        public static void LogInfo(string deviceName, string message, string sessionId = "", Dictionary<string, string> metadata = null)
        {
            MonitorMessage msg = MonitorMessage.Info(deviceName, message, sessionId);
            msg.Metadata = metadata;
            PublishMessage(msg);
        }

        /// <summary>
        /// Logs a success message
        /// </summary>
        public static void LogSuccess(string deviceName, string message, string sessionId = "", Dictionary<string, string> metadata = null)
        {
            MonitorMessage msg = MonitorMessage.Success(deviceName, message, sessionId);
            msg.Metadata = metadata;
            PublishMessage(msg);
        }

        /// <summary>
        /// Logs an error message
        /// </summary>
        public static void LogError(string deviceName, string message, string sessionId = "", Dictionary<string, string> metadata = null)
        {
            MonitorMessage msg = MonitorMessage.Error(deviceName, message, sessionId);
            msg.Metadata = metadata;
            PublishMessage(msg);
        }

        /// <summary>
        /// Logs a warning message
        /// </summary>
        public static void LogWarning(string deviceName, string message, string sessionId = "", Dictionary<string, string> metadata = null)
        {
            MonitorMessage msg = MonitorMessage.Warning(deviceName, message, sessionId);
            msg.Metadata = metadata;
            PublishMessage(msg);
        }

        /// <summary>
        /// Logs a device communication message
        /// </summary>
        public static void LogDevice(string deviceName, string message, string sessionId = "", Dictionary<string, string> metadata = null)
        {
            MonitorMessage msg = MonitorMessage.Device(deviceName, message, sessionId);
            msg.Metadata = metadata;
            PublishMessage(msg);
        }

        /// <summary>
        /// Logs a LIS communication message
        /// </summary>
        public static void LogLIS(string deviceName, string message, string sessionId = "", Dictionary<string, string> metadata = null)
        {
            MonitorMessage msg = MonitorMessage.Lis(deviceName, message, sessionId);
            msg.Metadata = metadata;
            PublishMessage(msg);
        }

        /// <summary>
        /// Logs a session-related message
        /// </summary>
        public static void LogSession(string deviceName, string message, string sessionId = "", Dictionary<string, string> metadata = null)
        {
            MonitorMessage msg = MonitorMessage.Session(deviceName, message, sessionId);
            msg.Metadata = metadata;
            PublishMessage(msg);
        }

        /// <summary>
        /// Logs a raw message (for backward compatibility)
        /// </summary>
        public static void LogMessage(string deviceName, string message)
        {
            LogInfo(deviceName, message);
        }

        /// <summary>
        /// Internal method to publish a message to the UI
        /// </summary>
        internal static void PublishMessage(MonitorMessage message)
        {
            try
            {
                // EnableBatching is read per call; turning it off while messages are queued leaves
                // them to the timer, which keeps running, so they still arrive, possibly after
                // newer immediate ones.
                if (EnableBatching)
                {
                    // Add to queue for batch processing
                    _messageQueue.Enqueue(message);
                }
                else
                {
                    // Publish immediately
                    var args = new MonitorMessageEventArgs(message);
                    // In immediate mode handlers run on the publishing thread, so a slow UI
                    // handler stalls device processing; any exception from a handler is swallowed
                    // below.
                    OnMonitorMessage?.Invoke(null, args);
                }
            }
            catch
            {
                // Silently fail - monitoring should never affect device processing
            }
        }

        /// <summary>
        /// Timer event handler for batch processing
        /// </summary>
        private static void BatchTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // The lock only guards the busy check; holding it for the whole drain would block
            // later ticks instead of letting them return at once.
            lock (_timerLock)
            {
                // System.Timers raises Elapsed on thread-pool threads, so a slow subscriber can
                // let the next tick start before this one ends; that tick is skipped and the queue
                // is drained on a later one.
                if (_isProcessing)
                    return;

                _isProcessing = true;
            }

            try
            {
                var messages = new List<MonitorMessage>();
                int count = 0;
                while (_messageQueue.TryDequeue(out var message))
                {
                    messages.Add(message);
                    // At most 1000 messages go out per tick; the rest stay queued for later ticks.
                    // At 100 ms that caps delivery at about 10,000 messages per second, so a
                    // sustained higher rate grows the queue without bound.
                    if (++count >= 1000) break; // Safety limit
                }

                // Empty ticks raise no events, so subscribers never see an empty batch; the
                // finally block still clears the busy flag.
                if (messages.Count == 0)
                    return;

                // Publish batch event
                OnMonitorMessageBatch?.Invoke(null, new MonitorMessageBatchEventArgs(messages));

                // Also publish individual messages for compatibility
                foreach (var message in messages)
                {
                    var args = new MonitorMessageEventArgs(message);
                    // Each message is raised twice in total, once inside the batch and once alone,
                    // so a handler subscribed to both events sees duplicates.
                    OnMonitorMessage?.Invoke(null, args);
                }
            }
            catch
            {
                // Silently fail
            }
            finally
            {
                lock (_timerLock)
                {
                    _isProcessing = false;
                }
            }
        }

        /// <summary>
        /// Gets the current queue size
        /// </summary>
        public static int GetQueueSize()
        {
            // A snapshot only; producers and the timer may change the count right after it is
            // read.
            return _messageQueue.Count;
        }

        /// <summary>
        /// Sets the batch interval
        /// </summary>
        public static void SetBatchInterval(int intervalMs)
        {
            // Valid range is 10 to 5000 ms inclusive; a value outside it throws before anything is
            // changed.
            if (intervalMs < 10 || intervalMs > 5000)
                throw new ArgumentException("Batch interval must be between 10ms and 5000ms");

            BatchIntervalMs = intervalMs;

            // Restart timer with new interval
            _batchTimer.Stop();
            // Stop and Start around the change restart the countdown, so the next tick comes a
            // full new interval after this call.
            _batchTimer.Interval = intervalMs;
            _batchTimer.Start();
        }
    }

    /// <summary>
    /// Event args for batch monitor messages
    /// </summary>
    public class MonitorMessageBatchEventArgs : EventArgs
    {
        public List<MonitorMessage> Messages { get; }

        public MonitorMessageBatchEventArgs(List<MonitorMessage> messages)
        {
            // The list is passed through as is; the timer also iterates it after the batch event,
            // so handlers that change it affect the per-message events.
            Messages = messages;
        }
    }
}
