/*
 * Mutable holder of a client id and an authorization URL, with no validation.
 */
namespace Core.Shared.Utilities.Interfaces.Services
{
    public class AuthConfig
    {
        public string ClientId { get; set; }

        public string AuthorizationUrl { get; set; }
    }
}
