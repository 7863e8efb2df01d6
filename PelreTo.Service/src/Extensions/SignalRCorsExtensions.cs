using Microsoft.AspNetCore.Cors.Infrastructure;

namespace PelreTo.Extensions;

public static class SignalRCorsExtensions
{
    /// <summary>
    /// The default CORS policy used by UseCors(): the origins listed in WebApi:CorsOrigins may call
    /// the API and the hubs with credentials (the sign-in cookie), as SignalR requires. The web UI
    /// served by the service itself is same-origin and needs no entry.
    /// </summary>
    public static IServiceCollection AddSignalRCorsPolicy(this IServiceCollection services)
    {
        services.AddCors();
        services.AddOptions<CorsOptions>().Configure<IConfiguration>((options, configuration) =>
            options.AddDefaultPolicy(policy => policy
                .WithOrigins(configuration.GetSection("WebApi:CorsOrigins").Get<string[]>() ?? [])
                .AllowAnyHeader()
                .AllowAnyMethod()
                .AllowCredentials()));
        return services;
    }
}
