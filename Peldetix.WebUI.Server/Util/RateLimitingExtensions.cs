using AspNetCoreRateLimit;

namespace Peldetix.WebUI.Server.Util;

public static class RateLimitingExtensions
{
    /// <summary>
    /// IP rate limiting of AspNetCoreRateLimit, set up from the section "IpRateLimiting" (and
    /// "IpRateLimitPolicies"), with its counters in memory.
    /// </summary>
    public static IServiceCollection AddIpRateLimiting(this IServiceCollection services, IConfiguration configuration)
    {
        services.AddMemoryCache();
        services.Configure<IpRateLimitOptions>(configuration.GetSection("IpRateLimiting"));
        services.Configure<IpRateLimitPolicies>(configuration.GetSection("IpRateLimitPolicies"));
        services.AddInMemoryRateLimiting();
        services.AddSingleton<IRateLimitConfiguration, RateLimitConfiguration>();
        return services;
    }
}
