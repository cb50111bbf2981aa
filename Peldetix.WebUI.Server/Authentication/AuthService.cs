/*
 * Issues signed JSON web tokens for the single username and password in AuthConfig and keeps an
 * in-memory flag for remote access. Login refuses a non-local caller while the flag is off, then
 * checks both credentials. RefreshToken issues a fresh token for the name already on the request's
 * user. Activating needs the settings to enable remote access, while deactivating has no check;
 * both switch rate limiting to match and broadcast the new status to every RemoteHub client.
 */
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;
using Peldetix.WebUI.Server.Hubs;
using Peldetix.WebUI.Server.Services;
using Peldetix.WebUI.Server.WebAPI.Models;

namespace Peldetix.WebUI.Server.Authentication
{
    /// <summary>
    /// Issues the JSON web tokens for the credentials of AuthConfig, and holds whether remote
    /// access is on: while it is off, only callers on this machine log in; while it is on, the
    /// login route is rate limited.
    /// </summary>
    public class AuthService : IAuthService
    {
        private readonly ILogger<AuthService> _logger;
        private readonly AuthConfig _config;
        private readonly ISettingsService _settingsService;
        private readonly IRateLimiterPolicyService _rateLimiterPolicyService;
        private readonly IHubContext<RemoteHub> _remoteHub;
        private readonly JsonWebTokenHandler _tokenHandler = new();
        /// <summary>
        /// Written by the activate and deactivate calls and read by Login on request threads;
        /// volatile makes each read see the latest write. It starts false on every new instance.
        /// </summary>
        private volatile bool _isRemoteAccessActive;

        public AuthService(
            ILogger<AuthService> logger,
            IOptions<AuthConfig> config,
            ISettingsService settingsService,
            IRateLimiterPolicyService rateLimiterPolicyService,
            IHubContext<RemoteHub> remoteHub)
        {
            _logger = logger;
            _config = config.Value;
            _settingsService = settingsService;
            _rateLimiterPolicyService = rateLimiterPolicyService;
            _remoteHub = remoteHub;
        }

        public LoginResultDto? Login(string username, string password, bool isLocal)
        {
            if (!isLocal && !_isRemoteAccessActive)
            {
                _logger.LogWarning($"Remote login of '{username}' refused: remote access is off.");
                return null;
            }

            // An empty configured Username refuses every login, even an empty one, so Login issues
            // no token until a name is configured. Each comparison runs in fixed time, but ||
            // skips the password check once the name differs.
            if (string.IsNullOrEmpty(_config.Username) || !FixedTimeEquals(username, _config.Username) || !FixedTimeEquals(password, _config.Password))
            {
                _logger.LogWarning($"Login of '{username}' refused.");
                return null;
            }

            _logger.LogInformation($"User '{username}' logged in.");
            return CreateToken(username);
        }

        public LoginResultDto RefreshToken(HttpContext httpContext)
        {
            var name = httpContext.User.Identity?.Name;
            if (string.IsNullOrEmpty(name))
                throw new InvalidOperationException("The request has no authenticated user.");

            // Each refresh starts a full new lifetime from now, so a caller that refreshes before
            // expiry keeps a token without sending the password again.
            return CreateToken(name);
        }

        public RemoteStatusDto GetRemoteStatus()
        {
            return new RemoteStatusDto
            {
                IsEnabled = _settingsService.ApplicationSettings.EnableRemoteAccess,
                IsActive = _isRemoteAccessActive
            };
        }

        public async Task ActivateRemoteAccessAsync()
        {
            var settings = await _settingsService.GetApplicationSettingsAsync().ConfigureAwait(false);
            if (!settings.EnableRemoteAccess)
                throw new InvalidOperationException("Remote access is not enabled.");

            // The flag is set before limits are enforced and clients are told, so the broadcast
            // already reports IsActive as true.
            _isRemoteAccessActive = true;
            _rateLimiterPolicyService.EnforceLimits(true);
            _logger.LogInformation("Remote access activated.");
            await SendRemoteStatusAsync().ConfigureAwait(false);
        }

        public async Task DeactivateRemoteAccessAsync()
        {
            // No settings check, so remote access can be switched off even after it has been
            // disabled in the settings.
            _isRemoteAccessActive = false;
            _rateLimiterPolicyService.EnforceLimits(false);
            _logger.LogInformation("Remote access deactivated.");
            await SendRemoteStatusAsync().ConfigureAwait(false);
        }

        private Task SendRemoteStatusAsync()
        {
            return _remoteHub.Clients.All.SendAsync("RemoteStatus", GetRemoteStatus());
        }

        private LoginResultDto CreateToken(string username)
        {
            // With the default of 12 * 60 minutes, a token issued at 08:00 UTC expires at 20:00
            // UTC; this one instant is both the token's Expires and the returned ExpiresAt.
            var expiresAt = DateTimeOffset.UtcNow.AddMinutes(_config.TokenLifetimeMinutes);
            var descriptor = new SecurityTokenDescriptor
            {
                Issuer = _config.Issuer,
                Audience = _config.Audience,
                Subject = new ClaimsIdentity(new[] { new Claim(ClaimTypes.Name, username) }),
                Expires = expiresAt.UtcDateTime,
                SigningCredentials = new SigningCredentials(_config.GetSecurityKey(), SecurityAlgorithms.HmacSha256)
            };

            return new LoginResultDto
            {
                Token = _tokenHandler.CreateToken(descriptor),
                ExpiresAt = expiresAt
            };
        }

        /// <summary>
        /// SHA-256 turns both strings into 32-byte arrays of equal length, so the comparison time
        /// does not depend on how long either input is; a null input counts as empty.
        /// </summary>
        private static bool FixedTimeEquals(string a, string b)
        {
            return CryptographicOperations.FixedTimeEquals(
                SHA256.HashData(Encoding.UTF8.GetBytes(a ?? string.Empty)),
                SHA256.HashData(Encoding.UTF8.GetBytes(b ?? string.Empty)));
        }
    }
}
