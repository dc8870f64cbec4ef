using Launcher.Core.Contracts;
using Launcher.Core.IO;

namespace Launcher.Core.Installation;

/// <summary>One file whose state on disk differs from the manifest; Kind is the German label shown to the user.</summary>
public sealed record VerificationDifference(string RelativePath, string Kind);

public sealed record VerificationResult(InstallationHealth Health, IReadOnlyList<VerificationDifference> Differences);

/// <summary>
/// Compares the mods tree under a root with a manifest, by size and SHA-256.
/// </summary>
public static class InstallationVerifier
{
    public const string Missing = "Fehlt";
    public const string Mismatch = "Abweichend";
    public const string Remove = "Entfernen";
    public const string Unmanaged = "Nicht verwaltet";

    public static async Task<VerificationResult> VerifyAsync(
        string root,
        PackManifest manifest,
        string? installedPackVersion = null,
        IReadOnlyList<string>? managedPaths = null,
        CancellationToken cancellationToken = default)
    {
        var differences = new List<VerificationDifference>();
        var listed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in manifest.Files)
        {
            cancellationToken.ThrowIfCancellationRequested();
            listed.Add(file.RelativePath);
            var path = SafePaths.ResolveUnderRoot(root, file.RelativePath);
            if (!File.Exists(path))
            {
                differences.Add(new VerificationDifference(file.RelativePath, Missing));
                continue;
            }

            try
            {
                await Hashing.VerifyFileAsync(path, file.Size, file.Sha256, cancellationToken);
            }
            catch (InvalidDataException)
            {
                differences.Add(new VerificationDifference(file.RelativePath, Mismatch));
            }
        }

        var mods = Path.Combine(root, "mods");
        if (Directory.Exists(mods))
        {
            var managed = (managedPaths ?? []).ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var file in Directory.EnumerateFiles(mods, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal))
            {
                var relative = SafePaths.CanonicalRelative(Path.GetRelativePath(root, file));
                if (!listed.Contains(relative))
                    differences.Add(new VerificationDifference(relative, managed.Contains(relative) ? Remove : Unmanaged));
            }
        }

        var health = installedPackVersion is not null && !string.Equals(installedPackVersion, manifest.PackVersion, StringComparison.Ordinal)
            ? InstallationHealth.UpdateRequired
            : differences.Count == 0
                ? InstallationHealth.Complete
                : installedPackVersion is null ? InstallationHealth.NotInstalled : InstallationHealth.Damaged;
        return new VerificationResult(health, differences);
    }
}
