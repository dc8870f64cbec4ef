using System.Text.Json.Serialization;

namespace Launcher.Core.Contracts;

/// <summary>Manifest returned when a content bootstrap pack is selected.</summary>
public sealed record BootstrapDescriptor
{
    /// <summary>Pack version on the selected release channel.</summary>
    public required string PackVersion { get; init; }

    /// <summary>Remote archive path relative to the shared root.</summary>
    public required string Path { get; init; }

    /// <summary>Lowercase SHA-256 digest of the archive.</summary>
    public required string Sha256 { get; init; }

    /// <summary>Expected archive size in bytes.</summary>
    public required long Size { get; init; }
}
