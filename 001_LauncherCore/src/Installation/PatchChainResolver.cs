/*
 * Follows patch manifests backward from the target version to the installed one through a
 * caller-supplied loader. It returns them ordered oldest to newest, or null when no chain of at
 * most five patch stages connects the two.
 */
using Launcher.Core.Contracts;
using Launcher.Core.IO;

namespace Launcher.Core.Installation;

public static class PatchChainResolver
{
    public const int MaximumPatchStages = 5;

    public static async Task<IReadOnlyList<PackManifest>?> ResolveAsync(
        PackManifest target,
        string fromPackVersion,
        Func<string, CancellationToken, Task<PackManifest>> loadManifest,
        CancellationToken cancellationToken = default)
    {
        JsonFiles.ValidateKnownSchema(target);
        if (!DocumentValidation.IsValidPackVersion(fromPackVersion))
        {
            throw new InvalidDataException("Installierte Packversion ist nicht kanonisch.");
        }

        var reverse = new List<PackManifest>();
        var current = target;
        // If the target already equals the installed version, the loop never runs and the empty
        // list leads to a null result below.
        while (!string.Equals(current.PackVersion, fromPackVersion, StringComparison.Ordinal))
        {
            // A sixth stage, or a manifest without patch data, ends the search with null rather
            // than an error.
            if (reverse.Count == MaximumPatchStages
                || current.Patch is null || current.PreviousPackVersion is null)
            {
                return null;
            }
            reverse.Add(current);
            // Stopping here avoids loading the installed version's own manifest.
            if (string.Equals(current.PreviousPackVersion, fromPackVersion, StringComparison.Ordinal))
            {
                break;
            }

            current = await loadManifest(current.PreviousPackVersion, cancellationToken);
            JsonFiles.ValidateKnownSchema(current);
            // The loader must return the version that was requested; any mismatch is treated as
            // corrupt data.
            if (!string.Equals(current.PackVersion, reverse[^1].PreviousPackVersion, StringComparison.Ordinal))
            {
                throw new InvalidDataException("Geladenes Vorgängermanifest liegt unter der falschen Packversion.");
            }
        }

        // The oldest stage's patch must itself declare the installed version as its starting
        // point, not just name it as PreviousPackVersion.
        if (reverse.Count == 0 || !string.Equals(reverse[^1].Patch?.FromPackVersion,
                fromPackVersion, StringComparison.Ordinal))
        {
            return null;
        }
        // Turns the newest-first list into apply order; for target 3 and installed 1, [3, 2]
        // becomes [2, 3].
        reverse.Reverse();
        return reverse;
    }
}
