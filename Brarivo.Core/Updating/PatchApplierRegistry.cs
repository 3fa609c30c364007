namespace Brarivo.Core.Updating;

/// <summary>
/// Immutable: built from DI, never mutated after startup — deliberately no <c>Register(IPatchApplier)</c> method.
/// A mutable per-call dictionary would be something a caller could rebuild and leak; a fixed set per process is
/// the property the updater's "only what the server listed, exactly as listed" guarantee actually depends on.
/// </summary>
public sealed class PatchApplierRegistry : IPatchApplierRegistry
{
    private readonly IReadOnlyDictionary<string, IPatchApplier> _appliers;
    /// <summary>
    /// Lookups use whatever comparer the passed dictionary was built with; the registry does not
    /// copy or re-key it.
    /// </summary>
    public PatchApplierRegistry(IReadOnlyDictionary<string, IPatchApplier> appliers) => _appliers = appliers;

    public bool Supports(string format) => _appliers.ContainsKey(format);
    /// <summary>
    /// Throws KeyNotFoundException for an unknown format, so call Supports first, as the planner
    /// does.
    /// </summary>
    public IPatchApplier Get(string format) => _appliers[format];

    /// <summary>Ships with no patchers registered: the planner stays correct, just always full-download.</summary>
    public static readonly PatchApplierRegistry None = new(new Dictionary<string, IPatchApplier>());
}
