namespace Brarivo.Core.Networking;

/// <summary>
/// A downloaded file did not match its manifest digest. Never retried: redownloading the same bytes
/// cannot fix it, so the caller needs to know this is a trust failure, not a connection one.
/// </summary>
public sealed class DownloadVerificationException : System.Exception
{
    public DownloadVerificationException(string message) : base(message)
    {
    }
}
