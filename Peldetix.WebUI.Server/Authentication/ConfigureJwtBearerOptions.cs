/*
 * Builds the JWT bearer settings from AuthConfig whenever the options system asks for them. The
 * issuer, audience, lifetime and signing key are all checked, and requests to hub paths may carry
 * the token in the query string.
 */
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Tokens;

namespace Peldetix.WebUI.Server.Authentication
{
    /// <summary>
    /// Validates the tokens that AuthService issues; hub connections may pass theirs as the query
    /// parameter "access_token", since browsers can't set headers on web sockets.
    /// </summary>
    public class ConfigureJwtBearerOptions : IConfigureNamedOptions<JwtBearerOptions>
    {
        private readonly AuthConfig _config;

        public ConfigureJwtBearerOptions(IOptions<AuthConfig> config)
        {
            // Read once here, so every later Configure call uses the values bound when this
            // instance was created.
            _config = config.Value;
        }

        /// <summary>
        /// The name is ignored, so every bearer scheme gets the same settings.
        /// </summary>
        public void Configure(string? name, JwtBearerOptions options)
        {
            // A one-minute ClockSkew means an expired token is still accepted for up to one minute
            // after its exp time.
            options.TokenValidationParameters = new TokenValidationParameters
            {
                ValidateIssuer = true,
                ValidIssuer = _config.Issuer,
                ValidateAudience = true,
                ValidAudience = _config.Audience,
                ValidateLifetime = true,
                ValidateIssuerSigningKey = true,
                IssuerSigningKey = _config.GetSecurityKey(),
                ClockSkew = TimeSpan.FromMinutes(1)
            };

            options.Events = new JwtBearerEvents
            {
                OnMessageReceived = context =>
                {
                    var accessToken = context.Request.Query["access_token"];
                    // The query token is taken only for paths under /hubs. Other requests leave
                    // context.Token unset, so the handler reads the Authorization header as usual.
                    if (!string.IsNullOrEmpty(accessToken) && context.HttpContext.Request.Path.StartsWithSegments("/hubs"))
                    {
                        context.Token = accessToken;
                    }
                    return Task.CompletedTask;
                }
            };
        }

        public void Configure(JwtBearerOptions options)
        {
            // The unnamed overload forwards with the default name, so both routes give the same
            // result.
            Configure(Options.DefaultName, options);
        }
    }
}
