/*
 * Gives callers an instance over the static LISDataService and LISSettingsService. The constructor
 * attaches four handlers to the static LIS events, and each handler re-raises its event with this
 * facade as sender and the same arguments. Order, test, result and settings calls pass their
 * arguments straight through, so timeouts, session IDs and the environment flag behave as the
 * services define them. Dispose removes the four handlers; until it runs, the static events hold a
 * reference to the facade.
 */
using PelreTo.LisLayer.LisEventArgs;
using PelreTo.LisLayer.Models;
using PelreTo.LisLayer.Models.Settings;
using PelreTo.LisLayer.Services;
using PelreTo.Models;
using PelreTo.Services;
using System;
using System.Collections.Generic;

namespace PelreTo.Facades.Implementations;

/// <summary>
/// Implementation of ILISFacade that wraps LISDataService.
/// Forwards static LISDataService events to facade instance events.
/// </summary>
public sealed class LISFacade : ILISFacade, IDisposable
{
    /// <inheritdoc />
    public event EventHandler<LISActionNeededEventArgs>? OnLISActionNeeded;

    /// <inheritdoc />
    public event EventHandler<ApiCallDetailsEventArgs>? OnApiCallCompleted;

    /// <inheritdoc />
    public event EventHandler<LISLogMessageEventArgs>? OnLISLogMessage;

    /// <inheritdoc />
    public event EventHandler<LISAutomaticOrderMessageEventArgs>? OnLISAutomaticOrderMessage;

    /// <summary>
    /// Every instance adds its own handlers, so two live facades each receive and re-raise every
    /// static LIS event.
    /// </summary>
    public LISFacade()
    {
        // Subscribe to static LISDataService events and forward them
        LISDataService.OnLISActionNeeded += ForwardLISActionNeeded;
        LISDataService.OnApiCallCompleted += ForwardApiCallCompleted;
        LISDataService.OnLISLogMessage += ForwardLISLogMessage;
        LISDataService.OnLISAutomaticOrderMessage += ForwardLISAutomaticOrderMessage;
    }

    /// <summary>
    /// The original sender is dropped, and subscribers get the facade as sender.
    /// </summary>
    private void ForwardLISActionNeeded(object? sender, LISActionNeededEventArgs e)
    {
        // With no subscribers, the event is dropped here without error.
        OnLISActionNeeded?.Invoke(this, e);
    }

    private void ForwardApiCallCompleted(object? sender, ApiCallDetailsEventArgs e)
    {
        OnApiCallCompleted?.Invoke(this, e);
    }

    private void ForwardLISLogMessage(object? sender, LISLogMessageEventArgs e)
    {
        OnLISLogMessage?.Invoke(this, e);
    }

    private void ForwardLISAutomaticOrderMessage(object? sender, LISAutomaticOrderMessageEventArgs e)
    {
        OnLISAutomaticOrderMessage?.Invoke(this, e);
    }

    /// <inheritdoc />
    public void Initialize()
    {
        // Initialize does nothing but call Prepare, so the service decides what must be set up
        // before other calls.
        LISDataService.Prepare();
    }

    /// <inheritdoc />
    public List<LisTestData> GetAllTests(bool useTestEnvironment = false)
    {
        // Omitting useTestEnvironment passes false to the service.
        return LISDataService.GetAllTests(useTestEnvironment);
    }

    /// <inheritdoc />
    public List<LisTestData> GetLisTestDataByFilter(TestWhere where, bool useTestEnvironment = false)
    {
        return LISDataService.GetLisTestDataByFilter(where, useTestEnvironment);
    }

    /// <inheritdoc />
    public string GetLisTestSearchMode()
    {
        return LISDataService.GetTestSearchMode();
    }

    /// <inheritdoc />
    public int GetLisTestsCacheTtlSeconds()
    {
        // The TTL is returned as the service reports it, in seconds, and is not cached here.
        return LISDataService.GetTestsCacheTtlSeconds();
    }

    /// <inheritdoc />
    public List<LisTestData> RefreshTestsCache(bool useTestEnvironment = false)
    {
        return LISDataService.RefreshTestsCache(useTestEnvironment);
    }

    /// <inheritdoc />
    public LisOrder GetOrderBySampleNumber(
        string sampleNumber,
        bool allTests = false,
        string deviceName = "",
        string sessionId = "",
        TimeSpan? requestTimeout = null,
        bool useTestEnvironment = false)
    {
        // A null requestTimeout is passed on as null, which leaves the timeout choice to the
        // service.
        return LISDataService.GetOrderBySampleNumber(
            sampleNumber, allTests, deviceName, sessionId, requestTimeout, useTestEnvironment);
    }

    /// <inheritdoc />
    public (LisOrder? order, string? rawResponseBody) GetOrderWithRawResponse(
        string sampleNumber,
        bool allTests = false,
        string deviceName = "",
        string sessionId = "",
        TimeSpan? requestTimeout = null,
        bool useTestEnvironment = false)
    {
        // Both tuple elements are nullable, so callers must handle a missing order or a missing
        // raw body.
        return LISDataService.GetOrderBySampleNumberWithRaw(
            sampleNumber, allTests, deviceName, sessionId, requestTimeout, useTestEnvironment);
    }

    /// <inheritdoc />
    public void SaveResult(
        List<LisResult> results,
        string deviceName = "",
        string sessionId = "",
        TimeSpan? requestTimeout = null,
        bool useTestEnvironment = false)
    {
        LISDataService.SaveResult(results, deviceName, sessionId, requestTimeout, useTestEnvironment);
    }

    /// <inheritdoc />
    public void SetOrderAsProcessed(
        string sampleNumber,
        IEnumerable<string> tests,
        string deviceName = "",
        string sessionId = "",
        TimeSpan? requestTimeout = null,
        bool useTestEnvironment = false)
    {
        // tests is handed on without being copied or enumerated here, so a lazy sequence runs when
        // the service reads it.
        LISDataService.SetOrderAsProcessed(
            sampleNumber, tests, deviceName, sessionId, requestTimeout, useTestEnvironment);
    }

    /// <inheritdoc />
    public LISDriverSettings GetDriverTypeSettings()
    {
        return LISSettingsService.GetDriverTypeSettings();
    }

    /// <inheritdoc />
    public LISDriverSettings GetTestDriverTypeSettings()
    {
        return LISSettingsService.GetTestDriverTypeSettings();
    }

    /// <inheritdoc />
    public void SaveDriverTypeSettings(LISDriverSettings settings)
    {
        // The overload is picked at compile time from the argument's declared type, and each one
        // forwards to the LISSettingsService overload of the same type.
        LISSettingsService.SaveDriverTypeSettings(settings);
    }

    /// <inheritdoc />
    public void SaveDriverTypeSettings(HttpConnectionSettings settings)
    {
        LISSettingsService.SaveDriverTypeSettings(settings);
    }

    /// <inheritdoc />
    public void SaveDriverTypeSettings(SqlServerConnectionSettings settings)
    {
        LISSettingsService.SaveDriverTypeSettings(settings);
    }

    /// <inheritdoc />
    public void SaveTestDriverTypeSettings(LISDriverSettings settings)
    {
        // Test settings have their own save call, separate from SaveDriverTypeSettings.
        LISSettingsService.SaveTestDriverTypeSettings(settings);
    }

    /// <summary>
    /// Disposes the facade and unsubscribes from events.
    /// </summary>
    public void Dispose()
    {
        // Each removal matches the method-group delegate this instance added in the constructor.
        // Removing a handler that is not attached does nothing, so a second Dispose is harmless.
        LISDataService.OnLISActionNeeded -= ForwardLISActionNeeded;
        LISDataService.OnApiCallCompleted -= ForwardApiCallCompleted;
        LISDataService.OnLISLogMessage -= ForwardLISLogMessage;
        LISDataService.OnLISAutomaticOrderMessage -= ForwardLISAutomaticOrderMessage;
    }
}
