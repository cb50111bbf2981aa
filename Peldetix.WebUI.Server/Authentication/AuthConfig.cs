using System.Security.Cryptography;
using Microsoft.IdentityModel.Tokens;

namespace Peldetix.WebUI.Server.Authentication
{
    /// <summary>
    /// Section "Authentication": the credentials that log in, and how tokens are signed.
    /// </summary>
    public class AuthConfig
    {
        private SymmetricSecurityKey? _securityKey;

        public string Username { get; set; } = string.Empty;

        public string Password { get; set; } = string.Empty;

        public string Issuer { get; set; } = "peldetix";

        public string Audience { get; set; } = "peldetix";

        public int TokenLifetimeMinutes { get; set; } = 12 * 60;

        /// <summary>
        /// Base64 key that signs the tokens; without one, a random key lives as long as the program.
        /// </summary>
        public string? SigningKey { get; set; }

        public SecurityKey GetSecurityKey()
        {
            return _securityKey ??= new SymmetricSecurityKey(
                string.IsNullOrEmpty(SigningKey) ? RandomNumberGenerator.GetBytes(64) : Convert.FromBase64String(SigningKey));
        }
    }
}
