using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.SignalR;

namespace PelreTo.Services;

/// <summary>
/// System events hub (/hubs/system): every client joins "system"; holders of the LISTest
/// permission also join "lis-debug" (API-call and LIS log details).
/// </summary>
[Authorize]
public class SystemHub : Hub
{
    public override async Task OnConnectedAsync()
    {
        await Groups.AddToGroupAsync(Context.ConnectionId, "system");
        if (Context.User?.HasClaim("permission", "LISTest") == true)
            await Groups.AddToGroupAsync(Context.ConnectionId, "lis-debug");
        await base.OnConnectedAsync();
    }
}
