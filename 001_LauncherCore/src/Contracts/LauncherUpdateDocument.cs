using System.Text.Json.Serialization;

namespace Launcher.Core.Contracts;

/// <summary>Channel document driving the launcher's in-place self-update.</summary>
public sealed record LauncherUpdateDocument
{
    /// <summary>Schema version; 1 for this shape.</summary>
    public required int SchemaVersion { get; init; } = SchemaVersions.LauncherUpdate;

    /// <summary>Strictly monotonic launcher build number.</summary>
    public required long BuildNumber { get; init; }

    /// <summary>Display version string.</summary>
    public required string Version { get; init; }

    /// <summary>Update package path relative to the shared root.</summary>
    public required string PackagePath { get; init; }

    /// <summary>Expected package size in bytes.</summary>
    public required long Size { get; init; }

    /// <summary>Lowercase SHA-256 digest of the package.</summary>
    public required string Sha256 { get; init; }

    /// <summary>Lowest launcher build able to apply this package.</summary>
    public required long MinimumUpdaterBuild { get; init; }

    /// <summary>Publication timestamp in UTC.</summary>
    public required DateTimeOffset PublishedAtUtc { get; init; }
}
