/*
 * Plain counters for system, device and raw logs plus a total, each starting at zero and set by
 * the caller.
 */
namespace PelreTo.Models.Logging
{
    /// <summary>
    /// آمار لاگ‌ها
    /// </summary>
    public class LogStatistics
    {
        public int SystemLogCount { get; set; }
        public int DeviceLogCount { get; set; }
        public int RawLogCount { get; set; }
        public int TotalCount { get; set; }
    }
}
