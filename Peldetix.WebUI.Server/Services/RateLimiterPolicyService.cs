/*
 * Turns IP rate limiting for the login session endpoint on and off by editing the rate-limit
 * options object in place, so whatever reads that same options instance sees the change.
 */
using AspNetCoreRateLimit;
using Microsoft.Extensions.Options;

namespace Peldetix.WebUI.Server.Services;

public class RateLimiterPolicyService : IRateLimiterPolicyService
{
  private readonly ILogger<RateLimiterPolicyService> _logger;
  private readonly IpRateLimitOptions _options;

  // constructor
  public RateLimiterPolicyService(IOptions<IpRateLimitOptions> optionsAccessor, ILogger<RateLimiterPolicyService> logger)
  {
    _options = optionsAccessor.Value;
    _logger = logger;
  }

  public void EnforceLimits(bool enable)
  {
    if (enable)
    {
      EnableRateLimits();
    }
    else
    {
      DisableRateLimits();
    }
  }

  private void EnableRateLimits()
  {
    _logger.LogDebug("Rate limiting enabled.");
    _options.GeneralRules?.Clear();
    // Four rules on POST to the session endpoint, each counted over its own window: 6 per minute,
    // 10 per 10 minutes, 15 per hour and 20 per 5 hours. The seventh attempt within one minute is
    // refused.
    _options.GeneralRules = new List<RateLimitRule>
    {
      new()
      {
        Endpoint = "post:/api/v1/users/session",
        Period = "1m",
        Limit = 6
      },
      new()
      {
        Endpoint = "post:/api/v1/users/session",
        Period = "10m",
        Limit = 10
      },
      new()
      {
        Endpoint = "post:/api/v1/users/session",
        Period = "1h",
        Limit = 15
      },
      new()
      {
        Endpoint = "post:/api/v1/users/session",
        Period = "5h",
        Limit = 20
      }
    };
    // Blocked requests also count against the limits.
    _options.StackBlockedRequests = true;
  }

  private void DisableRateLimits()
  {
    _logger.LogDebug("Rate limiting removed.");
    // Clears every general rule, not only the session rules added by EnableRateLimits.
    _options.GeneralRules?.Clear();
    _options.StackBlockedRequests = false;
  }
}
