using System.Collections.Generic;

namespace Launcher.Core.Contracts;

/// <summary>
/// Manifest describing a pack-to-pack patch: the files inside the patch package and
/// the relative cache paths that must be deleted from the installed pack.
/// </summary>
public sealed record PatchDescriptor
{
    /// <summary>Installed source pack version that this patch expects.</summary>
    public required string FromPackVersion { get; init; }

    /// <summary>Remote patch archive path relative to the shared root.</summary>
    public required string Path { get; init; }

    /// <summary>Lowercase SHA-256 digest of the patch archive.</summary>
    public required string Sha256 { get; init; }

    /// <summary>Expected patch archive size in bytes.</summary>
    public required long Size { get; init; }

    /// <summary>Relative pack paths removed before applying patch files.</summary>
    public required IReadOnlyList<string> Tombstones { get; init; }

    /// <summary>Total compressed package bytes replaced by the patch.</summary>
    public required long ChangedBytes { get; init; }
}
