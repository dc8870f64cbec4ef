/*
 * Builds an immutable pack release from a source snapshot. Each snapshot file is copied into
 * content-addressed object storage under the repository root and checked against its size and
 * SHA-256. A patch archive against the previous manifest, an optional full bootstrap archive and a
 * manifest are then written into a hidden temporary directory, which is moved to
 * releases/<version> as the last step. Whether a bootstrap is built depends on the caller-supplied
 * count of releases since the last bootstrap and on the cumulative changed bytes. DeterministicZip
 * writes both archives with ordinal entry order, a fixed timestamp and zeroed attributes, so the
 * result does not depend on input order or file times.
 */
using System.IO.Compression;
using System.Text;
using Launcher.Core.Contracts;
using Launcher.Core.Installation;
using Launcher.Core.IO;
using static Launcher.Core.Contracts.DocumentValidation;

namespace Launcher.Core.Publishing;

public static class ReleaseBuilder
{
    public static async Task<ReleaseBuildResult> BuildAsync(
        SourceSnapshot snapshot,
        string packVersion,
        string projectZomboidVersion,
        string repositoryRoot,
        PackManifest? previous,
        int releasesSinceBootstrap,
        long cumulativeChangedBytes,
        CancellationToken cancellationToken = default)
    {
        // The previous manifest is checked before anything is touched, because its file list and
        // bootstrap descriptor are reused below.
        if (previous is not null) JsonFiles.ValidateKnownSchema(previous);
        if (!IsValidPackVersion(packVersion))
        {
            throw new ArgumentException("Packversion ist nicht kanonisch.", nameof(packVersion));
        }

        // Normalising the root first means object paths, the release directory and the bootstrap
        // path are all resolved against the same absolute root.
        repositoryRoot = Path.GetFullPath(repositoryRoot);
        ValidateSourceEntries(snapshot.Files);
        var destinationRelease = Path.Combine(repositoryRoot, "releases", packVersion);
        // Releases are never overwritten. The check runs before any object is copied, so a
        // duplicate version leaves the store untouched.
        if (Directory.Exists(destinationRelease))
        {
            throw new IOException($"Das unveränderliche Release '{packVersion}' existiert bereits.");
        }

        // The staging directory sits beside its final location under releases, so the closing
        // Directory.Move stays on one volume. The GUID keeps parallel builds of the same version
        // apart.
        var temp = Path.Combine(repositoryRoot, "releases", $".build-{packVersion}-{Guid.NewGuid():N}");
        Directory.CreateDirectory(temp);
        var createdObjects = new List<string>();
        var stagedFiles = new List<SourceFile>(snapshot.Files.Count);
        try
        {
            foreach (var file in snapshot.Files)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // ValidateSourceEntries has already forced ObjectPath into the form
                // objects/sha256/<first two hex chars>/<digest>.
                var destination = SafePaths.ResolveUnderRoot(repositoryRoot, file.Entry.ObjectPath);
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                // An object that already exists has the same hash-derived name, so it is verified
                // against the entry instead of being rewritten.
                if (File.Exists(destination))
                {
                    await Hashing.VerifyFileAsync(destination, file.Entry.Size, file.Entry.Sha256, cancellationToken);
                }
                else
                {
                    // The temporary copy lives in the object's own directory, so the following
                    // move is a plain rename.
                    var temporary = destination + $".tmp-{Guid.NewGuid():N}";
                    try
                    {
                        // Read once and reject a source that changed after planning.
                        File.Copy(file.SourcePath, temporary, false);
                        await Hashing.VerifyFileAsync(temporary, file.Entry.Size, file.Entry.Sha256, cancellationToken);
                        // With overwrite set to false, the move throws if another writer created
                        // the object after the existence check.
                        File.Move(temporary, destination, false);
                        // Only objects created by this run are reported. Objects that were already
                        // present are not.
                        createdObjects.Add(file.Entry.ObjectPath);
                    }
                    finally
                    {
                        // Removes a partial or mismatching copy after a hash failure, cancellation
                        // or a failed move.
                        if (File.Exists(temporary)) File.Delete(temporary);
                    }
                }
                // Staged entries point at the verified object copy. The archives below therefore
                // read from the store, not from the original source paths.
                stagedFiles.Add(new SourceFile(destination, file.Entry));
            }

            var entries = stagedFiles.Select(static file => file.Entry)
                .OrderBy(static file => file.RelativePath, StringComparer.Ordinal).ToArray();
            SafePaths.RejectCaseInsensitiveCollisions(entries.Select(static file => file.RelativePath));
            // Changes are surgical file replacements. Removed paths must be
            // deleted, while unchanged user files must remain untouched.
            var previousByPath = previous?.Files.ToDictionary(
                static file => file.RelativePath,
                StringComparer.OrdinalIgnoreCase) ?? new Dictionary<string, FileEntry>(StringComparer.OrdinalIgnoreCase);
            // A file goes into the patch when its path is new or its hash differs. Because the
            // lookup ignores case, a case-only rename with the same hash is treated as unchanged.
            var candidate = stagedFiles.Where(file => !previousByPath.TryGetValue(file.Entry.RelativePath, out var old) || old.Sha256 != file.Entry.Sha256).ToArray();
            var currentPaths = entries.Select(static file => file.RelativePath).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Tombstones are previous paths with no case-insensitive match in the current set, in
            // ordinal order, so clients can delete them.
            var tombstones = previous?.Files.Where(file => !currentPaths.Contains(file.RelativePath))
                .Select(file => file.RelativePath).Order(StringComparer.Ordinal).ToArray() ?? Array.Empty<string>();
            // Counts the changed file sizes plus the sizes of removed files. For example, two
            // changed files of 30 and 10 bytes and one removed 5-byte file give 45.
            var changedBytes = candidate.Sum(file => file.Entry.Size)
                + (previous?.Files.Where(file => !currentPaths.Contains(file.RelativePath)).Sum(file => file.Size) ?? 0L);
            // The floor of 1 keeps the 30 percent threshold at 1 rather than 0 for an empty pack.
            var currentBytes = Math.Max(1L, entries.Sum(static file => file.Size));
            PatchDescriptor? patch = null;
            if (previous is not null)
            {
                // The patch is named after the version it upgrades from, so each release carries
                // exactly one patch, from its predecessor.
                var patchName = $"patch-from-{previous.PackVersion}.zip";
                var patchPath = Path.Combine(temp, patchName);
                await DeterministicZip.CreateAsync(patchPath, candidate.Select(file => (file.SourcePath, file.Entry.RelativePath)), cancellationToken);
                // Patch archives are distributed directly and are intentionally
                // not stored in .objects, so their hash is written beside them.
                var patchSha = await Hashing.Sha256FileAsync(patchPath, cancellationToken);
                // Written as "<hash>  <name>" plus a newline, in UTF-8 without a byte order mark.
                await File.WriteAllTextAsync(Path.Combine(temp, "patch.sha256"), $"{patchSha}  {patchName}\n", new UTF8Encoding(false), cancellationToken);
                patch = new PatchDescriptor
                {
                    FromPackVersion = previous.PackVersion,
                    Path = $"releases/{packVersion}/{patchName}",
                    Sha256 = patchSha,
                    Size = new FileInfo(patchPath).Length,
                    Tombstones = tombstones,
                    ChangedBytes = changedBytes
                };
            }

            // The first release always gets a bootstrap. Example: with currentBytes 1000 the
            // threshold is ceil(300) = 300; a cumulative 200 plus 120 changed gives 320, so a new
            // bootstrap is built.
            var createBootstrap = previous is null
                || releasesSinceBootstrap >= PatchChainResolver.MaximumPatchStages
                || (cumulativeChangedBytes + changedBytes) >= (long)Math.Ceiling(currentBytes * 0.30m);
            BootstrapDescriptor bootstrap;
            string? releaseBootstrap = null;
            string? repositoryBootstrap = null;
            if (createBootstrap)
            {
                var bootstrapPath = $"bootstraps/{packVersion}.zip";
                // The bootstrap is published outside the release directory under bootstraps/, at a
                // path shared across releases.
                repositoryBootstrap = Path.Combine(repositoryRoot, bootstrapPath.Replace('/', Path.DirectorySeparatorChar));
                Directory.CreateDirectory(Path.GetDirectoryName(repositoryBootstrap)!);
                // The bootstrap is first built inside staging and moved into bootstraps/ only
                // after the manifest has been validated and written.
                releaseBootstrap = Path.Combine(temp, "bootstrap.zip");
                await DeterministicZip.CreateAsync(releaseBootstrap, stagedFiles.Select(file => (file.SourcePath, file.Entry.RelativePath)), cancellationToken);
                bootstrap = new BootstrapDescriptor
                {
                    PackVersion = packVersion,
                    Path = bootstrapPath,
                    Sha256 = await Hashing.Sha256FileAsync(releaseBootstrap, cancellationToken),
                    Size = new FileInfo(releaseBootstrap).Length
                };
            }
            else
            {
                // Without a new bootstrap, the release points clients at the previous release's
                // bootstrap descriptor.
                bootstrap = previous!.Bootstrap;
            }

            var manifest = new PackManifest
            {
                SchemaVersion = SchemaVersions.PackManifest,
                PackVersion = packVersion,
                PreviousPackVersion = previous?.PackVersion,
                ProjectZomboidVersion = projectZomboidVersion,
                ProjectZomboidJarSha256 = snapshot.ProjectZomboidJarSha256,
                Mods = snapshot.Mods,
                Maps = snapshot.Maps,
                Providers = snapshot.Providers,
                Files = entries,
                Patch = patch,
                Bootstrap = bootstrap,
                CreatedAtUtc = DateTimeOffset.UtcNow
            };
            // Validation happens before anything is written, so an invalid manifest never reaches
            // staging.
            JsonFiles.ValidateKnownSchema(manifest);
            await JsonFiles.WriteAtomicAsync(Path.Combine(temp, "manifest.json"), manifest, cancellationToken);
            if (releaseBootstrap is not null && repositoryBootstrap is not null)
            {
                // A bootstrap for this version left over from an earlier attempt must match the
                // one just built. After that check, the staged copy is discarded.
                if (File.Exists(repositoryBootstrap))
                {
                    await Hashing.VerifyFileAsync(repositoryBootstrap, bootstrap.Size, bootstrap.Sha256, cancellationToken);
                    File.Delete(releaseBootstrap);
                }
                else
                {
                    File.Move(releaseBootstrap, repositoryBootstrap, false);
                }
            }
            // This is the publishing step. If it throws, the finally block deletes staging, but
            // objects and any moved bootstrap remain.
            Directory.Move(temp, destinationRelease);
            return new ReleaseBuildResult(manifest, Path.Combine(destinationRelease, "manifest.json"), createdObjects);
        }
        finally
        {
            // Object archives are already published. Only remove temporary
            // release material (copies, patch, bootstrap, manifest) on failure.
            if (Directory.Exists(temp)) Directory.Delete(temp, true);
        }
    }

    /// <summary>
    /// Checks every snapshot entry before anything is written. Paths must be unique ignoring case,
    /// lie under mods/, have a non-negative size, an existing source file, a 32-byte hex SHA-256
    /// and an object path derived from that hash.
    /// </summary>
    private static void ValidateSourceEntries(IReadOnlyList<SourceFile> files)
    {
        SafePaths.RejectCaseInsensitiveCollisions(files.Select(static file => file.Entry.RelativePath));
        foreach (var file in files)
        {
            var entry = file.Entry;
            // The canonical form is checked, so the prefix test applies to the normalised path
            // rather than the raw string.
            if (!SafePaths.CanonicalRelative(entry.RelativePath).StartsWith("mods/", StringComparison.Ordinal) ||
                entry.Size < 0 || !File.Exists(file.SourcePath)) throw new InvalidDataException("Snapshot enthält einen ungültigen Quellpfad oder eine ungültige Größe.");
            byte[] sha;
            try { sha = Convert.FromHexString(entry.Sha256); }
            catch (FormatException ex) { throw new InvalidDataException("Snapshot enthält keinen gültigen SHA-256.", ex); }
            // Hex that parses but does not decode to exactly 32 bytes, the length of a SHA-256
            // digest, is rejected as well.
            if (sha.Length != 32) throw new InvalidDataException("Snapshot enthält keinen gültigen SHA-256.");
            // The hash may be written in uppercase hex, but the object path must use the lowercase
            // digest, and it is compared ordinally.
            var digest = entry.Sha256.ToLowerInvariant();
            if (!string.Equals(entry.ObjectPath, $"objects/sha256/{digest[..2]}/{digest}", StringComparison.Ordinal))
            {
                throw new InvalidDataException("Snapshot-Objektpfad stimmt nicht mit seinem SHA-256 überein.");
            }
        }
    }
}

/// <summary>
/// Writes a zip whose entry order and metadata depend only on the given paths and file contents.
/// </summary>
public static class DeterministicZip
{
    /// <summary>
    /// Every entry gets this fixed timestamp in place of the source file's modification time.
    /// </summary>
    private static readonly DateTimeOffset FixedTimestamp = new(2000, 1, 1, 0, 0, 0, TimeSpan.Zero);

    public static async Task CreateAsync(string destination, IEnumerable<(string SourcePath, string RelativePath)> files, CancellationToken cancellationToken = default)
    {
        // Canonicalising before sorting makes equivalent path spellings sort and collide the same
        // way.
        var ordered = files.Select(file => (file.SourcePath, RelativePath: SafePaths.CanonicalRelative(file.RelativePath)))
            .OrderBy(file => file.RelativePath, StringComparer.Ordinal).ToArray();
        SafePaths.RejectCaseInsensitiveCollisions(ordered.Select(file => file.RelativePath));
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(destination))!);
        // The archive is built under a temporary name, so an interrupted build never leaves a
        // partial zip at the destination.
        var temporary = destination + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            // Both using blocks end before the move, so the zip's central directory has been
            // written and the stream closed by then. CreateNew refuses to reuse an existing
            // temporary file.
            await using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None))
            using (var archive = new ZipArchive(output, ZipArchiveMode.Create, false, Encoding.UTF8))
            {
                foreach (var file in ordered)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var entry = archive.CreateEntry(file.RelativePath, CompressionLevel.Optimal);
                    entry.LastWriteTime = FixedTimestamp;
                    // Zeroing attributes removes host-specific permission bits from the archive.
                    entry.ExternalAttributes = 0;
                    await using var input = new FileStream(
                        file.SourcePath, FileMode.Open, FileAccess.Read, FileShare.Read,
                        bufferSize: 128 * 1024, options: FileOptions.SequentialScan);
                    await using var destinationEntry = entry.Open();
                    await input.CopyToAsync(destinationEntry, cancellationToken);
                }
            }
            // With overwrite set to false, an archive already present at the destination causes an
            // exception instead of being replaced.
            File.Move(temporary, destination, false);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
}
