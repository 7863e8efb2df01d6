/*
 * Converts LogComponent values to and from their text names. Converting a member to a string and
 * parsing it back gives the same member. Parsing is lenient: case is ignored, several older
 * component names fold into current members, and anything unknown or null becomes SYSTEM.
 */
using System;

namespace PelreTo.Enums.Logging
{
    public static class LogComponentExtensions
    {
        /// <summary>
        /// Each member maps to its own name. The discard arm catches integers cast to LogComponent
        /// outside the defined members and reports them as "SYSTEM".
        /// </summary>
        public static string ToComponentString(this LogComponent component)
        {
            return component switch
            {
                LogComponent.SYSTEM => "SYSTEM",
                LogComponent.EVALUATOR => "EVALUATOR",
                LogComponent.CONNECTION => "CONNECTION",
                LogComponent.DATABASE => "DATABASE",
                LogComponent.LIS_API => "LIS_API",
                LogComponent.LIS_DETAILS => "LIS_DETAILS",
                LogComponent.MIGRATION => "MIGRATION",
                LogComponent.BACKUP => "BACKUP",
                LogComponent.LOG_MAINTENANCE => "LOG_MAINTENANCE",
                LogComponent.SECURITY => "SECURITY",
                LogComponent.FIREWALL => "FIREWALL",
                LogComponent.UI => "UI",
                _ => "SYSTEM"
            };
        }
        /// <summary>
        /// Matching ignores case through ToUpperInvariant, so "lis_test" becomes LIS_API. A null
        /// input makes the switch value null, which only the discard arm matches, giving SYSTEM.
        /// </summary>
        public static LogComponent ParseLogComponent(this string? component)
        {
            return component?.ToUpperInvariant() switch
            {
                // Exact enum values
                "SYSTEM" => LogComponent.SYSTEM,
                "EVALUATOR" => LogComponent.EVALUATOR,
                "CONNECTION" => LogComponent.CONNECTION,
                "DATABASE" => LogComponent.DATABASE,
                "LIS_API" => LogComponent.LIS_API,
                "LIS_DETAILS" => LogComponent.LIS_DETAILS,
                "MIGRATION" => LogComponent.MIGRATION,
                "BACKUP" => LogComponent.BACKUP,
                "LOG_MAINTENANCE" => LogComponent.LOG_MAINTENANCE,
                "SECURITY" => LogComponent.SECURITY,
                "FIREWALL" => LogComponent.FIREWALL,
                "UI" => LogComponent.UI,

                // Old UI components mapped to LIS_API (LIS communication)
                "LIS_ERROR" or "LIS_TEST" or "LIS" => LogComponent.LIS_API,

                // Log maintenance
                "LOG_CLEAR" or "LOG_AUTO_CLEANUP" or "LOG_DATABASE_CLEANER" => LogComponent.LOG_MAINTENANCE,

                // UI components
                "FORMHELPER" or "FONTMANAGER" or "TCPTESTFORM" or "ANALYZER_FORM" or "EXTRA_OPTIONS" => LogComponent.UI,

                // Unhandled exceptions → SYSTEM
                "GLOBAL_ERROR_HANDLER" => LogComponent.SYSTEM,

                // Default: SYSTEM
                _ => LogComponent.SYSTEM
            };
        }
    }
}
