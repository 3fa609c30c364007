namespace Brarivo.Core.Networking;

/// <summary>Supplies the bearer token for API requests; null when nobody is signed in.</summary>
public interface IAccessTokenProvider
{
    /// <summary>
    /// A null result means requests go out without an Authorization header.
    /// </summary>
    Task<string?> GetAccessTokenAsync(CancellationToken cancellationToken);
}
