/*
 * Defines immutable records for JSON documents: a pack manifest that lists files, mods, maps,
 * providers and bootstrap and patch details, a channel document that names a manifest by path and
 * SHA-256 hash, and game server connection settings. The manifest nests FileEntry and
 * ProviderDescriptor lists, and each document's schema number comes from SchemaVersions.
 */
using System.Text.Json.Serialization;

namespace Launcher.Core.Contracts;

public sealed record PackManifest
{
    /// <summary>
    /// The initializer gives a default, but the property is also required, so every object
    /// initializer must set it and that value replaces the default; the same holds for the other
    /// SchemaVersion properties.
    /// </summary>
    public required int SchemaVersion { get; init; } = SchemaVersions.PackManifest;
    public required string PackVersion { get; init; }
    public required string ProjectZomboidVersion { get; init; }
    public required string ProjectZomboidJarSha256 { get; init; }
    public required IReadOnlyList<string> Mods { get; init; }
    public required IReadOnlyList<string> Maps { get; init; }
    public required IReadOnlyList<ProviderDescriptor> Providers { get; init; }
    public required IReadOnlyList<FileEntry> Files { get; init; }
    public required BootstrapDescriptor Bootstrap { get; init; }
    public string? PreviousPackVersion { get; init; }
    public PatchDescriptor? Patch { get; init; }
    public required DateTimeOffset CreatedAtUtc { get; init; }
}

public sealed record FileEntry
{
    public required string RelativePath { get; init; }
    public required long Size { get; init; }
    public required string Sha256 { get; init; }
    public required string ObjectPath { get; init; }
}

public sealed record ProviderDescriptor
{
    public required string DirectoryName { get; init; }
    public required IReadOnlyList<string> ModIds { get; init; }
    public string? WorkshopId { get; init; }
    public string? Source { get; init; }
    /// <summary>
    /// JsonIgnore keeps this computed text out of serialized JSON; ModIds ["a", "b"] display as "a;
    /// b".
    /// </summary>
    [JsonIgnore]
    public string ModIdDisplay => string.Join("; ", ModIds);
}

public sealed record ChannelDocument
{
    public required int SchemaVersion { get; init; } = SchemaVersions.Channel;
    public required long Sequence { get; init; }
    public required string PackVersion { get; init; }
    public required string ManifestPath { get; init; }
    public required string ManifestSha256 { get; init; }
    public required long MinimumLauncherBuild { get; init; }
    public required DateTimeOffset PublishedAtUtc { get; init; }
}

public sealed record ConnectionDocument
{
    public required int SchemaVersion { get; init; } = SchemaVersions.Connection;
    public required string PublicHost { get; init; }
    public string? LanFallbackHost { get; init; }
    public required int GamePort { get; init; }
    public required int SecondaryGamePort { get; init; }
    public required int QueryPort { get; init; }
    public required string JoinPassword { get; init; }
}
