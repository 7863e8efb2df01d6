/*
 * Inspects the environment and the raw argument array, rather than parsed settings, to detect
 * installer mode and a JSON format request.
 */
namespace PelreTo.CLI.Infrastructure;

public static class InstallerMode
{
    public const string EnvVarName = "PELRETO_INSTALLER_MODE";

    public static bool Detect(string[]? args = null)
    {
        var envVar = Environment.GetEnvironmentVariable(EnvVarName);
        // Only the exact lowercase values 1, true or yes enable the mode; values such as TRUE or 0
        // do not, and the flags below are still checked.
        if (!string.IsNullOrEmpty(envVar) && (envVar == "1" || envVar == "true" || envVar == "yes"))
            return true;

        if (args != null)
        {
            foreach (var arg in args)
            {
                if (arg == "--silent" || arg == "--installer")
                    return true;
            }
        }

        return false;
    }

    public static bool DetectJsonFormat(string[] args)
    {
        if (args == null) return false;

        for (int i = 0; i < args.Length; i++)
        {
            // Both the two-token "--format json" form and "--format=json" match; a trailing
            // "--format" with nothing after it is ignored.
            if (args[i] == "--format" && i + 1 < args.Length && args[i + 1] == "json")
                return true;
            if (args[i] == "--format=json")
                return true;
        }

        return false;
    }
}
