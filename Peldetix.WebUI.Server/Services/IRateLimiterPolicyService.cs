/*
 * Declares one switch that turns enforcement of rate limits on or off.
 */
namespace Peldetix.WebUI.Server.Services;

public interface IRateLimiterPolicyService
{
    void EnforceLimits(bool enable);
}
