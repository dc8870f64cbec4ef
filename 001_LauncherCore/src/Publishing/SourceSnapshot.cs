/*
 * Records pairing each source path with its file entry, and a snapshot bundling jar hash, mods,
 * maps, providers, files and connection.
 */
using Launcher.Core.Contracts;

namespace Launcher.Core.Publishing;

public sealed record SourceFile(string SourcePath, FileEntry Entry);
public sealed record SourceSnapshot(
    string ProjectZomboidJarSha256, IReadOnlyList<string> Mods, IReadOnlyList<string> Maps,
    IReadOnlyList<ProviderDescriptor> Providers, IReadOnlyList<SourceFile> Files, ConnectionDocument Connection);
