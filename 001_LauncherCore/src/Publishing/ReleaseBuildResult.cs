/*
 * Carries a release build's manifest, its manifest path and its new object paths together.
 */
using Launcher.Core.Contracts;

namespace Launcher.Core.Publishing;

public sealed record ReleaseBuildResult(
    PackManifest Manifest,
    string ManifestPath,
    IReadOnlyList<string> NewObjectPaths);
