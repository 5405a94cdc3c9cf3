using System.Threading.Tasks;

namespace Core.Shared.Utilities.Interfaces.Services
{
    /// <summary>
    /// Signs in against an OAuth authorization server (password and refresh-token grants).
    /// </summary>
    public interface IOAuthClient
    {
        ITokenManager TokenManager { get; }

        Task<Result<ITokenManager>> GetAccessTokenAsync(string username, string password);

        Task<Result<ITokenManager>> RefreshAccessTokenAsync(string refreshToken);

        Task Revoke();
    }
}
