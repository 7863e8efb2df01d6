namespace PelreTo.Enums.Logging
{
    /// <summary>
    /// ToComponentString and ParseLogComponent each list every member by name. A new member must be
    /// added to both, or it is written and read as SYSTEM.
    /// </summary>
    public enum LogComponent
    {
        SYSTEM,           // General/unassigned
        EVALUATOR,         // Shared evaluator components (HL7, ASTM parsing)
        CONNECTION,        // Device/LIS connection lifecycle
        DATABASE,          // Data operations
        LIS_API,           // External LIS HTTP requests/responses
        LIS_DETAILS,       // LIS integration details & validation
        MIGRATION,         // Database migration operations
        BACKUP,            // Backup operations
        LOG_MAINTENANCE,   // Log clearing/cleanup
        SECURITY,          // Auth/register changes
        FIREWALL,          // Firewall operations
        UI                 // UI/form operations
    }
}
