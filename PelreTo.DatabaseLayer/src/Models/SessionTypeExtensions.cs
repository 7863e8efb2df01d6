/*
 * Converts SessionType to and from its upper-case string form, falling back to Result both ways.
 * ParseSessionType trims and upper-cases input, so " order " gives (Order, false), and it sets
 * ParseFailed to tell a fallback apart from a real "RESULT".
 */
namespace PelreTo.DatabaseLayer.Models;

public static class SessionTypeExtensions
{
    public static string ToSessionTypeString(this SessionType sessionType)
    {
        return sessionType switch
        {
            SessionType.Order => "ORDER",
            SessionType.Result => "RESULT",
            _ => "RESULT"
        };
    }

    public static (SessionType SessionType, bool ParseFailed) ParseSessionType(string? sessionTypeString)
    {
        var normalized = sessionTypeString?.Trim().ToUpper() ?? "";

        return normalized switch
        {
            "ORDER" => (SessionType.Order, false),
            "RESULT" => (SessionType.Result, false),
            _ => (SessionType.Result, true)
        };
    }
}
