using System;

namespace Core.Shared.Utilities.Interfaces.Services
{
    /// <summary>
    /// The tokens of one OAuth sign-in.
    /// </summary>
    public interface ITokenManager
    {
        Token AccessToken { get; }

        Token RefreshToken { get; }

        string Scope { get; }

        string SessionState { get; }

        DateTime TimeStamp { get; }
    }
}
