/*
 * Exposes firewall, power and log-statistics tools over HTTP under api/system, with each action
 * passing straight to one injected ISystemToolsFacade and only shaping its result. Read endpoints
 * return the facade's value as the response body. Changing endpoints call the facade and then
 * return a fixed confirmation message, so that message is sent only when the facade call returned
 * without throwing. Facade methods that return tuples are turned into objects with named fields
 * before they are serialized.
 */
using PelreTo.Facades;
using PelreTo.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace PelreTo.Controllers;

/// <summary>
/// This class-level policy applies to every action here; an action's own Authorize attribute adds a
/// further policy rather than replacing this one.
/// </summary>
[ApiController]
[Route("api/system")]
[Authorize(Policy = "FirewallDiagnostics")]
public class SystemToolsController : ControllerBase
{
    /// <summary>
    /// Set once through constructor injection and never changed; the controller holds no other
    /// state between requests.
    /// </summary>
    private readonly ISystemToolsFacade _tools;

    public SystemToolsController(ISystemToolsFacade tools)
    {
        _tools = tools;
    }

    [HttpGet("firewall/status")]
    public ActionResult<bool> IsFirewallEnabled()
    {
        // The bool converts implicitly to ActionResult<bool>, which gives a 200 response with the
        // value as its body.
        return _tools.IsFirewallEnabled();
    }

    [HttpGet("firewall/profiles")]
    public ActionResult<List<FirewallService.FirewallProfileInfo>> GetProfileFirewallInfo()
    {
        return _tools.GetProfileFirewallInfo();
    }

    [HttpGet("firewall/rules")]
    public ActionResult<List<FirewallService.FirewallRuleStatus>> GetPelreToRuleStatus()
    {
        return _tools.GetPelreToRuleStatus();
    }

    [HttpGet("firewall/diagnostics")]
    public ActionResult<List<string>> GetFirewallDiagnostics()
    {
        return _tools.GetFirewallDiagnostics();
    }

    /// <summary>
    /// The port comes from the route as an int, and this action does no range check before passing
    /// it on.
    /// </summary>
    [HttpGet("firewall/port/{port}")]
    public ActionResult<PortScanResult> ScanPort(int port)
    {
        return Ok(_tools.ScanPort(port));
    }

    [HttpGet("firewall/analyzer-ports")]
    public ActionResult<List<object>> GetAnalyzerPortStatus()
    {
        var statuses = _tools.GetAnalyzerPortStatus();
        // Each tuple becomes an object with named fields, so ("Main", 5000, true, false) is sent
        // as AnalyzerName "Main", Port 5000, HasRule true, IsListening false.
        return Ok(statuses.Select(s => new
        {
            AnalyzerName = s.Item1,
            Port = s.Item2,
            HasRule = s.Item3,
            IsListening = s.Item4,
        }));
    }

    [HttpGet("firewall/listeners")]
    public ActionResult<List<FirewallService.ListenerInfo>> GetActiveTcpListenersDetailed()
    {
        return _tools.GetActiveTcpListenersDetailed();
    }

    [HttpGet("firewall/rule-exists/{ruleName}")]
    public ActionResult<bool> RuleExists(string ruleName)
    {
        return _tools.RuleExists(ruleName);
    }

    [HttpGet("firewall/domain")]
    public ActionResult<FirewallService.DomainNetworkDiagnostics> GetDomainNetworkDiagnostics()
    {
        return Ok(_tools.GetDomainNetworkDiagnostics());
    }

    [HttpGet("firewall/last-resort/readiness")]
    public ActionResult<FirewallService.LastResortReadinessResult> EvaluateLastResortReadiness()
    {
        return Ok(_tools.EvaluateLastResortReadiness());
    }

    [HttpPost("firewall/ensure-port-rule")]
    public IActionResult EnsurePortRule([FromQuery] string analyzerName, [FromQuery] int port)
    {
        _tools.EnsurePortRule(analyzerName, port);
        // The confirmation is built only after EnsurePortRule returns; an exception from the
        // facade skips this line and is never reported as success.
        return Ok(new { Message = $"Port rule ensured for {analyzerName}:{port}." });
    }

    [HttpDelete("firewall/port-rule/{analyzerName}/{port}")]
    public IActionResult RemovePortRule(string analyzerName, int port)
    {
        _tools.RemovePortRule(analyzerName, port);
        return Ok(new { Message = $"Port rule removed for {analyzerName}:{port}." });
    }

    [HttpDelete("firewall/rule/{ruleName}")]
    public IActionResult RemoveRule(string ruleName)
    {
        _tools.RemoveRule(ruleName);
        return Ok(new { Message = $"Rule '{ruleName}' removed." });
    }

    [HttpPost("firewall/ensure-app-rule")]
    public IActionResult EnsureApplicationRule([FromQuery] string exePath)
    {
        _tools.EnsureApplicationRule(exePath);
        return Ok(new { Message = "Application rule ensured." });
    }

    /// <summary>
    /// The action value is passed to the facade as a raw string, and the only check on it is
    /// whatever the facade applies.
    /// </summary>
    [HttpPost("firewall/apply")]
    public IActionResult ApplyRuleAction([FromQuery] string ruleName, [FromQuery] string action)
    {
        _tools.ApplyRuleAction(ruleName, action);
        return Ok(new { Message = $"Action '{action}' applied to rule '{ruleName}'." });
    }

    [HttpPost("firewall/fix-all")]
    public IActionResult FixAllMissingRules()
    {
        _tools.FixAllMissingRules();
        return Ok(new { Message = "All missing rules fixed." });
    }

    [HttpDelete("firewall/orphaned-rules")]
    public IActionResult RemoveOrphanedRules()
    {
        _tools.RemoveOrphanedRules();
        return Ok(new { Message = "Orphaned rules removed." });
    }

    [HttpDelete("firewall/unused-rules")]
    public IActionResult RemoveUnusedPelreToRules()
    {
        _tools.RemoveUnusedPelreToRules();
        return Ok(new { Message = "Unused PelreTo rules removed." });
    }

    [HttpPost("firewall/sync-analyzer")]
    public IActionResult SyncAnalyzerRuleAfterSave([FromBody] SyncAnalyzerRequest request)
    {
        // OldAnalyzer may be null, so the facade receives null whenever the body has no previous
        // analyzer.
        _tools.SyncAnalyzerRuleAfterSave(request.OldAnalyzer, request.SavedAnalyzer);
        return Ok(new { Message = "Analyzer firewall rules synced." });
    }

    [HttpGet("firewall/admin-check")]
    public ActionResult<bool> IsRunningAsAdmin()
    {
        return _tools.IsRunningAsAdmin();
    }

    [HttpGet("firewall/domain-joined")]
    public ActionResult<bool> IsDomainJoined()
    {
        return _tools.IsDomainJoined();
    }

    [HttpGet("firewall/active-profile")]
    public ActionResult<string?> GetActiveProfile()
    {
        return Ok(_tools.GetActiveProfile());
    }

    [HttpGet("firewall/domain-name")]
    public ActionResult<string?> GetDomainName()
    {
        return Ok(_tools.GetDomainName());
    }

    [HttpGet("firewall/port-in-use/{port}")]
    public ActionResult<bool> IsPortInUse(int port)
    {
        return _tools.IsPortInUse(port);
    }

    [HttpGet("firewall/tcp-listeners")]
    public ActionResult<List<object>> GetActiveTcpListeners()
    {
        var listeners = _tools.GetActiveTcpListeners();
        // Item1 becomes ProcessName and Item2 becomes Port in each listener entry sent to the
        // client.
        return Ok(listeners.Select(l => new
        {
            ProcessName = l.Item1,
            Port = l.Item2
        }));
    }

    [HttpGet("firewall/app-rule-exists")]
    public ActionResult<bool> ApplicationRuleExists([FromQuery] string exePath)
    {
        return _tools.ApplicationRuleExists(exePath);
    }

    [HttpPost("firewall/audit")]
    public IActionResult LogAuditEvent([FromBody] FirewallService.FirewallAuditEvent evt)
    {
        _tools.LogAuditEvent(evt);
        return Ok(new { Message = $"Audit event logged." });
    }

    [HttpPost("firewall/restart")]
    public ActionResult<object> RestartFirewall()
    {
        var result = _tools.RestartFirewall();
        // Only Success and Message are copied from the facade result into the response body.
        return Ok(new { result.Success, result.Message });
    }

    [HttpPost("firewall/enable")]
    public ActionResult<object> EnableFirewall()
    {
        var result = _tools.EnableFirewall();
        return Ok(new { result.Success, result.Message });
    }

    [HttpGet("power")]
    public ActionResult<PowerManagementService.PowerManagementInfo> GetPowerSettings()
    {
        return Ok(_tools.GetPowerSettings());
    }

    [HttpPost("power/disable-sleep")]
    public ActionResult<object> DisableSleep()
    {
        var result = _tools.DisableSleep();
        // The response is 200 even when the call fails, so a client has to read Success rather
        // than the status code to learn the outcome.
        var message = result ? "Sleep disabled successfully." : "Failed to disable sleep.";
        return Ok(new { Success = result, Message = message });
    }

    [HttpPost("power/enable-sleep")]
    public ActionResult<object> EnableSleep()
    {
        var result = _tools.EnableSleep();
        var message = result ? "Sleep enabled successfully." : "Failed to enable sleep.";
        return Ok(new { Success = result, Message = message });
    }

    /// <summary>
    /// A caller must pass both this LogViewer policy and the class-level FirewallDiagnostics
    /// policy.
    /// </summary>
    [HttpGet("logs/stats")]
    [Authorize(Policy = "LogViewer")]
    public ActionResult<PelreTo.Utilities.LogDatabaseStats> GetStats()
    {
        return Ok(_tools.GetStats());
    }
}

/// <summary>
/// Body of the sync-analyzer request: the analyzer as it was before the save, if there was one, and
/// the analyzer as it was saved.
/// </summary>
public record SyncAnalyzerRequest
{
    public PelreTo.DatabaseLayer.Models.Analyzer? OldAnalyzer { get; init; }
    /// <summary>
    /// The null! initializer only silences the nullable warning; the value itself comes from the
    /// deserialized request body.
    /// </summary>
    public PelreTo.DatabaseLayer.Models.Analyzer SavedAnalyzer { get; init; } = null!;
}
