/*
 * Holds the access and refresh tokens, scope and session state from one token response, stamped
 * with its creation time.
 */
using Core.Shared.Utilities.Interfaces.Services;
using System;

namespace Core.Shared.Utilities.Services
{
    public class TokenManager : ITokenManager
    {
        public Token AccessToken { get; private set; }
        public Token RefreshToken { get; private set; }
        public string Scope { get; }
        public string SessionState { get; }
        public DateTime TimeStamp { get; }

        private TokenManager()
        {
            // The public constructor chains here, so TimeStamp is the local DateTime.Now, not UTC.
            TimeStamp = DateTime.Now;
        }

        public TokenManager(Token accessToken, Token refreshToken, string scope, string sessionState) : this()
        {
            AccessToken = accessToken;
            RefreshToken = refreshToken;
            Scope = scope;
            SessionState = sessionState;
        }
    }
}
