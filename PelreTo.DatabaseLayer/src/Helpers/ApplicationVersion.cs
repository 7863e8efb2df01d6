using System;
using System.Reflection;
using System.Linq;

namespace PelreTo.DatabaseLayer.Helpers
{
    /// <summary>
    /// Provides utilities for retrieving application version information from the executing assembly.
    /// </summary>
    /// <remarks>This static class contains methods related to application versioning. It is designed to help
    /// in accessing version data for logging, diagnostics, or display purposes.</remarks>
    public static class ApplicationVersion
    {
        /// <summary>
        /// Retrieves the version of the application from the entry assembly's informational version attribute.
        /// Any build metadata after a '+' is stripped.
        /// </summary>
        /// <returns>
        /// The application version string, or an empty string if the version information is unavailable.
        /// </returns>
        public static string GetApplicationVersion()
        {
            // Assembly of the main entry point
            Assembly? assembly = Assembly.GetEntryAssembly();
            // With no entry assembly or no informational version attribute, this falls back to "".
            string version = (assembly?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion) ?? "";

            // Strips build metadata: "1.4.2+abc123" becomes "1.4.2". Split always yields at least
            // one element, so "" stays "".
            return version.Split('+').FirstOrDefault() ?? "";
        }
    }
}
