using System.Collections.Generic;

namespace Launcher.Core.Contracts;

/// <summary>
/// Describes optional provider folders shipped with the selected content pack.
/// </summary>
public sealed record ProviderSourceDocument
{
    /// <summary>Provider document schema; 1 for this shape.</summary>
    public int SchemaVersion { get; init; } = SchemaVersions.ProviderSources;

    /// <summary>Provider entries included in the pack.</summary>
    public IReadOnlyList<ProviderSourceEntry> Providers { get; init; } =
        Array.Empty<ProviderSourceEntry>();
}

/// <summary>One optional provider folder shipped as an ordinary candidate file.</summary>
public sealed record ProviderSourceEntry
{
    /// <summary>Single provider directory name below <c>Mods/__providers__</c>.</summary>
    public required string DirectoryName { get; init; }

    /// <summary>Provider source family.</summary>
    public required string Source { get; init; }

    /// <summary>Optional Steam Workshop ID for Workshop-backed providers.</summary>
    public string? WorkshopId { get; init; }

    /// <summary>Mod IDs supplied by providers whose directories follow a known schema.</summary>
    public IReadOnlyList<string> ModIds { get; init; } = System.Array.Empty<string>();
}
