/*
 * Issues random tokens tied to a user for twenty minutes in an in-memory cache; Create stores each
 * under a prefixed key, and Validate returns the session or null for an empty, unknown or expired
 * token.
 */
using System.Security.Cryptography;
using Microsoft.Extensions.Caching.Memory;

namespace PelreTo.Services;

public sealed record OverflowSession(int UserId, string UserName);

public sealed class OverflowSessionService
{
    public const int LifetimeMinutes = 20;
    private const string CachePrefix = "overflow-session:";

    private readonly IMemoryCache _cache;

    public OverflowSessionService(IMemoryCache cache)
    {
        _cache = cache;
    }

    public string Create(int userId, string userName)
    {
        // 32 random bytes become a 64-character uppercase hex string.
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));

        _cache.Set(
            CachePrefix + token,
            new OverflowSession(userId, userName),
            TimeSpan.FromMinutes(LifetimeMinutes));

        return token;
    }

    public OverflowSession? Validate(string? token)
        => string.IsNullOrEmpty(token) ? null : _cache.TryGetValue(CachePrefix + token, out OverflowSession? session) ? session : null;
}
