using Core.Shared.Utilities.Interfaces.Services;
using System;

namespace Core.Shared.Utilities.Services
{
    /// <summary>
    /// The token manager of a client that is not signed in: empty tokens.
    /// </summary>
    public sealed class UnAuthorizedTokenManager : ITokenManager
    {
        public static UnAuthorizedTokenManager Instance { get; } = new UnAuthorizedTokenManager();

        public Token AccessToken => Token.Empty;
        public Token RefreshToken => Token.Empty;
        public string Scope => string.Empty;
        public string SessionState => string.Empty;
        public DateTime TimeStamp { get; } = DateTime.Now;

        private UnAuthorizedTokenManager()
        {
        }
    }
}
