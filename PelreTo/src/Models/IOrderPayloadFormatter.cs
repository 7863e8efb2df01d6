using PelreTo.LisLayer.Models;

namespace PelreTo.Models;

/// <summary>
/// Formats order test payload and builds complete order records for device communication.
/// Implementations decide how to encode test information (e.g., ASCII codes, binary tags, etc.).
/// </summary>
public interface IOrderPayloadFormatter
{
    /// <summary>
    /// Formats the test payload from the resolution (which tests to include).
    /// </summary>
    /// <param name="resolution">The LOINC-mapped test resolution.</param>
    /// <param name="order">The full order with all available tests.</param>
    /// <returns>Formatted test payload string (e.g., "^^^^CRTN", "STG5S4^STF8S20", etc.).</returns>
    string FormatTestPayload(OrderTestResolutionResult resolution, LisOrder order);

    /// <summary>
    /// Builds the complete order record ready for queries, as device-specific format.
    /// </summary>
    /// <param name="resolution">The LOINC-mapped test resolution.</param>
    /// <param name="order">The full order with all available tests.</param>
    /// <param name="formattedTestPayload">Pre-formatted test payload from FormatTestPayload().</param>
    /// <returns>Complete order record string ready to send to device.</returns>
    string BuildOrderRecord(OrderTestResolutionResult resolution, LisOrder order, string formattedTestPayload);
}
