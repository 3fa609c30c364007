/*
 * Builds download URLs for release files and patches by normalizing each relative path, escaping
 * it segment by segment, and resolving it against one base URL.
 */
using Brarivo.Manifest;
namespace Brarivo.Core.Updating;
public sealed class BaseUrlFileSource(Uri fileBaseUrl, bool requiresAuthentication) : IReleaseFileSource
{
    private readonly Uri _base = fileBaseUrl.AbsoluteUri.EndsWith('/') ? fileBaseUrl : new Uri(fileBaseUrl.AbsoluteUri + '/');

    public bool RequiresAuthentication { get; } = requiresAuthentication;

    public Uri FileUrl(GameManifest manifest, string relativePath)
    {
        return new Uri(_base, Escape(SafeRelativePath.Normalize(relativePath)));
    }

    public Uri PatchUrl(GameManifest manifest, PatchArtifact patch)
    {
        return new Uri(_base, Escape(SafeRelativePath.Normalize(patch.PatchUrl)));
    }

    /// <summary>
    /// Escaping per segment keeps '/' as a separator while encoding characters like spaces.
    /// </summary>
    private static string Escape(string path) => string.Join('/', path.Split('/').Select(Uri.EscapeDataString));
}
