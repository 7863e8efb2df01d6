namespace PelreTo.Operations;

/// <summary>
/// Helper class for port operations.
/// </summary>
public static class PortHelper
{
	/// <summary>
	/// Extracts the port number from a URL.
	/// </summary>
	/// <param name="url">The URL to parse.</param>
	/// <returns>The port number, or 2021 (default PelreTo port) if not found or invalid.</returns>
	public static int ExtractPortFromUrl(string url)
	{
		if (string.IsNullOrEmpty(url))
			return PelreToDefaults.DefaultPort;

		var lastColonIndex = url.LastIndexOf(':');
		if (lastColonIndex < 0)
			return PelreToDefaults.DefaultPort;

		var portText = url.AsSpan(lastColonIndex + 1);
		var portEndIndex = portText.IndexOfAny('/', '?', '#');
		if (portEndIndex >= 0)
			portText = portText[..portEndIndex];

		if (!int.TryParse(portText, out var port))
			return PelreToDefaults.DefaultPort;

		return port;
	}
}
