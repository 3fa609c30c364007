namespace Brarivo.Manifest;

/// <summary>Which trusted key signed a manifest, and the signature over the manifest without this part.</summary>
public sealed record ManifestSignature
{
    public required string KeyId { get; init; }

    /// <summary>Base64 ECDSA (P1363) signature over the manifest's canonical JSON.</summary>
    public required string Value { get; init; }
}
