/*
 * Computes, without deleting anything, which releases, bootstraps and stored objects a retention
 * pass could remove. A release is kept if it is among the newest by creation time, is the active
 * release, or lies on the active release's chain back to its bootstrap. Bootstraps and object
 * paths are kept when a kept release references them; bootstraps are also kept when among the
 * newest.
 */
using Launcher.Core.Contracts;

namespace Launcher.Core.Publishing;

public sealed record RetentionPreview(
    IReadOnlyList<string> ReleasesToDelete,
    IReadOnlyList<string> BootstrapsToDelete,
    IReadOnlyList<string> ObjectsToDelete);

public static class RetentionPlanner
{
    /// <summary>
    /// Throws InvalidDataException if the active version has no manifest or its chain is cyclic or
    /// broken.
    /// </summary>
    public static RetentionPreview Preview(
        IReadOnlyList<PackManifest> manifests, string activeVersion, int keepReleases = 10, int keepBootstraps = 2,
        IReadOnlyList<string>? storedObjectPaths = null, IReadOnlyList<string>? storedBootstrapVersions = null)
    {
        // Newest first, so the Take calls below keep the most recent entries.
        PackManifest[] ordered = manifests.OrderByDescending(manifest => manifest.CreatedAtUtc).ToArray();
        // ToDictionary throws on two manifests with the same PackVersion.
        Dictionary<string, PackManifest> byVersion = manifests.ToDictionary(manifest => manifest.PackVersion, StringComparer.Ordinal);
        // The floor of 10 means a smaller keepReleases, such as 3, still keeps the 10 newest.
        HashSet<string> kept = ordered.Take(Math.Max(keepReleases, 10)).Select(manifest => manifest.PackVersion).ToHashSet(StringComparer.Ordinal);
        // The active release survives even when it is older than the kept window.
        kept.Add(activeVersion);
        if (!byVersion.TryGetValue(activeVersion, out PackManifest? active)) throw new InvalidDataException("Aktives Release fehlt in der Aufbewahrungsvorschau.");
        PackManifest current = active;
        HashSet<string> visited = new(StringComparer.Ordinal);
        // Walks PreviousPackVersion links until reaching a manifest that is its own bootstrap,
        // keeping every release on the way.
        while (!string.Equals(current.PackVersion, current.Bootstrap.PackVersion, StringComparison.Ordinal))
        {
            if (!visited.Add(current.PackVersion)) throw new InvalidDataException("Bootstrap-/Patchkette des aktiven Releases enthält einen Zyklus.");
            if (current.PreviousPackVersion is null || !byVersion.TryGetValue(current.PreviousPackVersion, out current!))
                throw new InvalidDataException("Bootstrap-/Patchkette des aktiven Releases ist unvollständig.");
            kept.Add(current.PackVersion);
        }
        string[] releasesToDelete = ordered.Where(manifest => !kept.Contains(manifest.PackVersion)).Select(manifest => manifest.PackVersion).ToArray();
        // Manifest bootstraps come newest first, followed by stored versions not already listed.
        string[] bootstrapVersions = ordered.Select(manifest => manifest.Bootstrap.PackVersion).Concat(storedBootstrapVersions ?? []).Distinct(StringComparer.Ordinal).ToArray();
        HashSet<string> keptBootstraps = bootstrapVersions.Take(Math.Max(keepBootstraps, 2)).ToHashSet(StringComparer.Ordinal);
        // A bootstrap referenced by any kept release is never deleted, whatever its age.
        foreach (PackManifest manifest in ordered.Where(manifest => kept.Contains(manifest.PackVersion))) keptBootstraps.Add(manifest.Bootstrap.PackVersion);
        string[] bootstrapsToDelete = bootstrapVersions.Where(version => !keptBootstraps.Contains(version)).ToArray();
        // Without a stored listing, candidates are the object paths of all manifests.
        IReadOnlyList<string> storedPaths = storedObjectPaths ?? ordered.SelectMany(manifest => manifest.Files).Select(file => file.ObjectPath).ToArray();
        string[] storedObjects = storedPaths.Distinct(StringComparer.Ordinal).ToArray();
        // Paths shared with a deleted release stay live if any kept release also lists them.
        HashSet<string> liveObjects = ordered.Where(manifest => kept.Contains(manifest.PackVersion))
            .SelectMany(manifest => manifest.Files).Select(file => file.ObjectPath).ToHashSet(StringComparer.Ordinal);
        string[] objectsToDelete = storedObjects.Where(path => !liveObjects.Contains(path)).ToArray();
        return new RetentionPreview(releasesToDelete, bootstrapsToDelete, objectsToDelete);
    }
}
