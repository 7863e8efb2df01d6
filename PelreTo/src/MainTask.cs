using System.Text.Json;
using PelreTo.DatabaseLayer.Models;
using PelreTo.Enums.Logging;
using PelreTo.Helpers.Logging;
using PelreTo.Models.AppEventArgs;
using PelreTo.Models.DeviceTypes;
using PelreTo.Services;

namespace PelreTo
{
    /// <summary>
    /// The device supervisor. Run keeps, every few seconds, one device per active analyzer (as many
    /// of a device type as the licence counts, and none while the licence check fails), each on its
    /// own thread; it starts a device again when it dropped, replaces it when its analyzer row
    /// changed, stops it when the row is gone or inactive, and stamps the heartbeat. A second Run
    /// stops the devices and the loop of the first and takes over.
    /// </summary>
    public static class MainTask
    {
        private const int TickSeconds = 5;

        private sealed class Entry(DeviceBase device, string config)
        {
            public DeviceBase Device { get; } = device;
            public string Config { get; } = config;
            public Task Runner { get; set; } = Task.CompletedTask;
        }

        private static readonly object _lock = new();
        private static readonly Dictionary<int, Entry> _devices = new();
        /// <summary>Analyzers taken out of the runtime by hand; they stay out until the next Run.</summary>
        private static readonly HashSet<int> _removed = new();
        /// <summary>Analyzer rows whose device could not be built, so the error is logged once.</summary>
        private static readonly HashSet<string> _failed = new();
        private static CancellationTokenSource? _run;
        private static bool? _licensed;
        private static long _lastAlive;

        public static event EventHandler? OnRunningDevicesUpdated;
        public static event EventHandler<ManualMessageEventArgs>? OnManualMessageSent;

        public static IReadOnlyList<DeviceBase> RunningDevices
        {
            get { lock (_lock) return _devices.Values.Select(e => e.Device).ToList(); }
        }

        /// <summary>Unix seconds of the supervisor's last round; 0 before the first.</summary>
        public static long LastAliveTimestamp => Interlocked.Read(ref _lastAlive);

        /// <summary>
        /// Runs the supervisor on the calling thread until another Run replaces it.
        /// </summary>
        public static void Run()
        {
            var run = new CancellationTokenSource();
            List<DeviceBase> old;
            lock (_lock)
            {
                _run?.Cancel();
                _run = run;
                _removed.Clear();
                _failed.Clear();
                _licensed = null;
                old = _devices.Values.Select(e => e.Device).ToList();
                _devices.Clear();
            }
            old.ForEach(Stop);
            if (old.Count > 0) OnRunningDevicesUpdated?.Invoke(null, EventArgs.Empty);

            while (!run.IsCancellationRequested)
            {
                Interlocked.Exchange(ref _lastAlive, DateTimeOffset.Now.ToUnixTimeSeconds());
                try
                {
                    Supervise(run.Token);
                }
                catch (Exception ex)
                {
                    Logger.LogSystem(LogComponent.SYSTEM, "Device supervisor error: " + ex.Message, "", LogLevel.ERROR, ex.ToString());
                }
                run.Token.WaitHandle.WaitOne(TimeSpan.FromSeconds(TickSeconds));
            }
        }

        private static void Supervise(CancellationToken token)
        {
            var licence = License.CheckLicense();
            if (_licensed != licence.IsValid)
            {
                _licensed = licence.IsValid;
                if (!licence.IsValid)
                    Logger.LogSystem(LogComponent.SYSTEM, "Devices are not started: " + licence.Message, "", LogLevel.WARN);
            }
            var wanted = licence.IsValid ? LicensedAnalyzers() : new Dictionary<int, Analyzer>();

            var toStop = new List<DeviceBase>();
            var changed = false;
            lock (_lock)
            {
                if (token.IsCancellationRequested) return;
                foreach (var (id, entry) in _devices.ToList())
                {
                    if (entry.Config == "") continue;
                    if (wanted.TryGetValue(id, out var analyzer) && !_removed.Contains(id) && Config(analyzer) == entry.Config) continue;
                    _devices.Remove(id);
                    toStop.Add(entry.Device);
                    changed = true;
                }

                foreach (var analyzer in wanted.Values.Where(a => !_removed.Contains(a.ID)))
                {
                    if (!_devices.TryGetValue(analyzer.ID, out var entry))
                    {
                        var config = Config(analyzer);
                        try
                        {
                            entry = new Entry(DeviceBase.CreateDevice(analyzer), config);
                        }
                        catch (Exception ex)
                        {
                            if (_failed.Add(config))
                                Logger.LogSystem(LogComponent.CONNECTION, $"Device '{analyzer.Name}' can't be created: {ex.Message}", "", LogLevel.ERROR, ex.ToString());
                            continue;
                        }
                        _devices[analyzer.ID] = entry;
                        changed = true;
                    }
                    // A device that dropped is started again; TCP devices keep their own backoff.
                    if (entry.Config != "" && entry.Runner.IsCompleted && entry.Device.Status is ConnectionStatus.NotConnected or ConnectionStatus.Error)
                        entry.Runner = StartThread(entry.Device);
                }
            }
            toStop.ForEach(Stop);
            if (changed) OnRunningDevicesUpdated?.Invoke(null, EventArgs.Empty);
        }

        /// <summary>
        /// Active analyzers by ID, at most the licensed count of each device type (lowest IDs first).
        /// </summary>
        private static Dictionary<int, Analyzer> LicensedAnalyzers()
        {
            return Analyzer.GetAllAnalyzers()
                .Where(a => a.Active)
                .GroupBy(a => a.SupportedDeviceID)
                .SelectMany(g => g.OrderBy(a => a.ID).Take(License.GetLicenseDeviceCount(g.Key)))
                .ToDictionary(a => a.ID);
        }

        private static string Config(Analyzer analyzer) => JsonSerializer.Serialize(analyzer);

        private static Task StartThread(DeviceBase device)
        {
            var done = new TaskCompletionSource();
            new Thread(() =>
            {
                try
                {
                    device.Run();
                }
                catch (Exception ex)
                {
                    Logger.LogSystem(LogComponent.CONNECTION, $"Device '{device.DeviceAnalyzer.Name}' stopped: {ex.Message}", "", LogLevel.ERROR, ex.ToString());
                }
                finally
                {
                    done.SetResult();
                }
            }) { IsBackground = true, Name = "Device " + device.DeviceAnalyzer.Name }.Start();
            return done.Task;
        }

        private static void Stop(DeviceBase device)
        {
            try
            {
                device.DisconnectDevice();
            }
            catch (Exception ex)
            {
                Logger.LogSystem(LogComponent.CONNECTION, $"Device '{device.DeviceAnalyzer.Name}' did not stop cleanly: {ex.Message}", "", LogLevel.WARN);
            }
        }

        /// <summary>
        /// Test seam: lists a device that the caller built and runs itself (tests start devices
        /// behind the licence check); the supervisor leaves it alone.
        /// </summary>
        internal static void TrackRunningDevice(DeviceBase device)
        {
            lock (_lock) _devices[device.DeviceAnalyzer.ID] = new Entry(device, "");
            OnRunningDevicesUpdated?.Invoke(null, EventArgs.Empty);
        }

        /// <summary>
        /// Stops the analyzer's device and keeps it out of the runtime until the next Run.
        /// </summary>
        public static void RemoveFromRunningDevices(Analyzer analyzer)
        {
            Entry? entry;
            lock (_lock)
            {
                _removed.Add(analyzer.ID);
                _devices.Remove(analyzer.ID, out entry);
            }
            if (entry == null) return;
            Stop(entry.Device);
            OnRunningDevicesUpdated?.Invoke(null, EventArgs.Empty);
        }

        /// <summary>
        /// Fetches the LIS order of each sample and hands it to the running device of the analyzer,
        /// through the same path as an order the LIS pushes.
        /// </summary>
        public static void SendManualMessage(int analyzerId, string[] sampleNumbers)
        {
            var device = RunningDevices.FirstOrDefault(d => d.DeviceAnalyzer.ID == analyzerId);
            if (device == null) return;
            var analyzer = device.DeviceAnalyzer;
            foreach (var sampleNumber in sampleNumbers)
            {
                try
                {
                    var order = LISDataService.GetOrderBySampleNumber(sampleNumber, false, analyzer.Name, "", null, analyzer.UseTestEnvironment);
                    if (order != null) LISDataService.PublishOrder(order, analyzer.Name);
                }
                catch (Exception ex)
                {
                    device.SendLogMessage($"Manual order for sample {sampleNumber} failed: {ex.Message}");
                }
            }
            OnManualMessageSent?.Invoke(null, new ManualMessageEventArgs { Device = analyzerId, SampleNumber = sampleNumbers });
        }
    }
}
