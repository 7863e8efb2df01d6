/*
 * Summarises a session from its device logs by taking the fields of the earliest-timestamped log.
 * Null or empty input gives a summary with only SessionId set, so FirstTimestamp stays at its
 * default and SessionType at "RESULT". Ties keep the earlier list entry because OrderBy is stable.
 */
namespace PelreTo.DatabaseLayer.Models;

public class SessionSummary
{
    public string SessionId { get; set; } = "";
    public DateTime FirstTimestamp { get; set; }
    public string DeviceName { get; set; } = "";
    public string SampleId { get; set; } = "";
    public string SessionType { get; set; } = "RESULT";

    public static SessionSummary FromDeviceLogs(string sessionId, List<DeviceLog> logs)
    {
        if (logs == null || logs.Count == 0)
        {
            return new SessionSummary { SessionId = sessionId };
        }

        var first = logs.OrderBy(l => l.Timestamp).First();

        return new SessionSummary
        {
            SessionId = sessionId,
            FirstTimestamp = first.Timestamp,
            DeviceName = first.DeviceName,
            SampleId = first.SampleId,
            SessionType = first.SessionType
        };
    }
}
