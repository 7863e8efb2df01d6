using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.SignalR;

namespace PelreTo.Services;

/// <summary>
/// Device monitor hub (/hubs/monitor). Every client joins the "dashboard" group, which receives
/// the monitor stream (MonitorEventBridgeService) and VerboseModeChanged.
/// </summary>
[Authorize(Policy = "Dashboard")]
public class MonitorHub : Hub
{
    public override async Task OnConnectedAsync()
    {
        await Groups.AddToGroupAsync(Context.ConnectionId, "dashboard");
        await base.OnConnectedAsync();
    }
}
