namespace PelreTo.Operations;

/// <summary>
/// Default values for PelreTo configuration.
/// </summary>
public static class PelreToDefaults
{
	/// <summary>
	/// Default port for the PelreTo API.
	/// </summary>
	public const int DefaultPort = 2021;

	/// <summary>
	/// Gets the shared configuration directory path.
	/// </summary>
	public static string GetSharedConfigDirectory()
	{
		// The settings file lives in the database layer's app data folder, so both share one
		// directory.
		return PelreTo.DatabaseLayer.Helpers.Database.GetAppDataFolder();
	}

	/// <summary>
	/// Gets the full path to the shared configuration file.
	/// </summary>
	public static string GetSharedConfigFilePath()
	{
		return Path.Combine(GetSharedConfigDirectory(), "appsettings.json");
	}
}
