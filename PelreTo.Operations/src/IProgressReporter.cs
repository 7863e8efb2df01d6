namespace PelreTo.Operations;

/// <summary>
/// Reports progress of long-running operations.
/// </summary>
public interface IProgressReporter
{
    /// <summary>
    /// Reports a step within an operation.
    /// </summary>
    /// <param name="stepName">Name of the step.</param>
    /// <param name="status">Step status (e.g., "started", "completed", "failed").</param>
    /// <param name="details">Optional additional details.</param>
    void ReportStep(string stepName, string status, object? details = null);

    /// <summary>
    /// Reports progress with percentage.
    /// </summary>
    /// <param name="stepName">Name of the step.</param>
    /// <param name="progressPercent">Progress percentage (0-100).</param>
    /// <param name="details">Optional additional details.</param>
    void ReportProgress(string stepName, int progressPercent, object? details = null);
}
