/*
 * Installs, patches, repairs and rolls back a managed mods tree inside a launcher profile, using a
 * journaled transaction with rollback bundles. Before it changes anything, each install path calls
 * RecoverIfNeededAsync to finish or undo any transaction that was interrupted. It then verifies
 * the downloaded archive against a manifest and writes an UpdateJournal in phase Prepared. Next it
 * copies every file it will overwrite into a timestamped rollback directory and seals that copy
 * with rollback.json. Only then does it move the staged files into the profile.
 * CommitVerifiedAsync moves the journal through Verified and Committed around the state write,
 * deletes the journal and prunes older rollback directories. The journal file, the state file and
 * the rollback directories are the shared state that links a crashed run to the next launch.
 */
using System.IO.Compression;
using System.Diagnostics;
using System.Linq;
using Launcher.Core.Contracts;
using Launcher.Core.IO;
using Launcher.Core.Transport;

namespace Launcher.Core.Installation;

public sealed class InstallEngine
{
    /// <summary>
    /// Metadata file written last into each rollback directory. ReadAndVerifyRollbackAsync rejects
    /// any directory without it, so a bundle whose capture never finished cannot be restored.
    /// </summary>
    private const string RollbackMetadataFileName = "rollback.json";

    private readonly LauncherPaths paths;
    private readonly LauncherSettings settings;
    private readonly IRepositoryReader repository;
    /// <summary>
    /// Optional probe for a running game. When it is supplied, it alone decides the check in
    /// EnsureGameNotRunning and replaces the process-name lookup.
    /// </summary>
    private readonly Func<bool>? isGameRunning;

    public InstallEngine(LauncherPaths paths, LauncherSettings settings, IRepositoryReader repository, Func<bool>? isGameRunning = null)
    {
        this.paths = paths;
        this.settings = settings;
        this.repository = repository;
        this.isGameRunning = isGameRunning;
    }

    /// <summary>
    /// Returns at once when no journal file exists. It is called at the start of both install
    /// paths, so an older journal is settled before a new transaction writes its own journal over
    /// the same file.
    /// </summary>
    public async Task RecoverIfNeededAsync(CancellationToken cancellationToken = default)
    {
        paths.EnsureCreated();
        if (!File.Exists(paths.JournalFile))
        {
            return;
        }

        // Reparse points under the profile and rollback trees are rejected before anything there
        // is read, copied or deleted, so recovery cannot be led outside those trees.
        FileSystemSafety.RejectReparsePoints(paths.Profile);
        FileSystemSafety.RejectReparsePoints(paths.Rollback);
        EnsureGameNotRunning();
        var journal = await JsonFiles.ReadAsync<UpdateJournal>(paths.JournalFile, cancellationToken);
        if (journal.Phase == JournalPhase.Committed)
        {
            // A crash between the atomic state write and journal cleanup leaves a fully verified
            // commit. Finalization is idempotent and only removes the operation journal.
            File.Delete(paths.JournalFile);
            return;
        }

        // The directory comes from a file on disk, so it is re-checked to lie strictly inside the
        // rollback root before it is deleted or read.
        var rollbackDirectory = ResolveRollbackDirectory(journal.RollbackDirectory);
        if (journal.Phase == JournalPhase.Prepared)
        {
            // The journal is durably written before the rollback bundle is published. A low-disk
            // failure must not block the next launch: there are no replaced launcher paths yet,
            // and the installed state/profile were never changed for this transaction.
            if (Directory.Exists(rollbackDirectory))
            {
                Directory.Delete(rollbackDirectory, true);
            }

            File.Delete(paths.JournalFile);
            return;
        }

        // The phases RollbackCaptured, Applying and Verified all reach this point. The sealed
        // bundle is verified, matched against the journal and restored. The bundle and the journal
        // are removed only after the restore succeeds, so a failure leaves both in place for the
        // next attempt.
        var rollback = await ReadAndVerifyRollbackAsync(
            rollbackDirectory,
            journal.TransactionId,
            cancellationToken);
        EnsureJournalMatchesBundle(journal, rollback);
        await RestoreRollbackAsync(rollback, rollbackDirectory, cancellationToken);
        Directory.Delete(rollbackDirectory, true);
        File.Delete(paths.JournalFile);
    }

    public async Task InstallBootstrapAsync(PackManifest manifest, IProgress<TransferProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        JsonFiles.ValidateKnownSchema(manifest);
        EnsureGameNotRunning();
        paths.EnsureCreated();
        FileSystemSafety.RejectReparsePoints(paths.Profile);
        // Recovery runs after the reparse check and before the download, so any pending journal is
        // resolved before this transaction creates its own.
        await RecoverIfNeededAsync(cancellationToken);
        // The archive must match the size and SHA-256 in the manifest. The staging folder gets a
        // fresh GUID name so that leftover staging folders from earlier runs never collide with
        // it.
        var archive = await VerifiedDownload.GetAsync(repository, manifest.Bootstrap.Path, paths.Downloads, manifest.Bootstrap.Size, manifest.Bootstrap.Sha256, progress, cancellationToken);
        var staging = Path.Combine(paths.Staging, "bootstrap-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(staging);
        try
        {
            await SafeArchive.ExtractAsync(archive, staging, settings.MaximumArchiveExpandedBytes, settings.MaximumArchiveEntries, cancellationToken);
            // Both sets compare paths case-insensitively. For example, extracted {mods/a.jar,
            // mods/B.jar} equals the manifest's {mods/A.jar, mods/b.jar}, but one extra or one
            // missing file fails the check.
            var extracted = Directory.EnumerateFiles(staging, "*", SearchOption.AllDirectories)
                .Select(path => SafePaths.CanonicalRelative(Path.GetRelativePath(staging, path)))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            var expected = manifest.Files.Select(file => file.RelativePath).ToHashSet(StringComparer.OrdinalIgnoreCase);
            if (!extracted.SetEquals(expected))
            {
                // The manifest's exact file set is part of the trust boundary.
                throw new InvalidDataException("Bootstrap enthält nicht exakt die im Manifest geführten Dateien.");
            }

            // After the path check, the verifier compares the staged content with the manifest.
            // Any difference aborts the install before the profile is touched.
            var extractedVerification = await InstallationVerifier.VerifyAsync(staging, manifest, cancellationToken: cancellationToken);
            if (extractedVerification.Differences.Count > 0)
            {
                throw new InvalidDataException("Bootstrap-Inhalt stimmt nicht mit dem Manifest überein.");
            }

            // No shared profile path has been replaced yet.
            EnsureGameNotRunning();
            var rollback = CreateRollbackDirectory(manifest.PackVersion);
            // Every file now under the mods folder counts as replaced, recorded relative to the
            // profile, because the bootstrap swaps the whole tree and not just the manifest files.
            var oldManaged = Directory.Exists(paths.Mods)
                ? Directory.EnumerateFiles(paths.Mods, "*", SearchOption.AllDirectories).Select(path => SafePaths.CanonicalRelative(Path.GetRelativePath(paths.Profile, path))).ToArray()
                : [];
            var oldManagedSet = oldManaged.ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Manifest paths with no current file are recorded as created, and a restore deletes
            // them. Example: old {mods/a.jar} and manifest {mods/a.jar, mods/b.jar} give replaced
            // {mods/a.jar} and created {mods/b.jar}.
            var created = manifest.Files.Select(file => file.RelativePath).Where(path => !oldManagedSet.Contains(path)).ToArray();
            var journal = new UpdateJournal
            {
                TransactionId = Guid.NewGuid(),
                FromVersion = ReadState().InstalledPackVersion ?? "-",
                ToVersion = manifest.PackVersion,
                Phase = JournalPhase.Prepared,
                RollbackDirectory = rollback,
                ReplacedPaths = oldManaged,
                CreatedPaths = created
            };
            // The journal is made durable in phase Prepared before any backup is copied. A crash
            // while copying is then recognized, and recovery discards the partial bundle.
            await JsonFiles.WriteAtomicAsync(paths.JournalFile, journal, cancellationToken);
            if (Directory.Exists(paths.Mods))
            {
                CopyTree(paths.Mods, Path.Combine(rollback, "mods"));
            }

            // Sealing hashes each live file and checks its backup against it. The journal moves to
            // RollbackCaptured only after rollback.json exists, and from that phase on recovery
            // restores instead of discarding.
            await CaptureRollbackAsync(journal, cancellationToken);
            await JsonFiles.WriteAtomicAsync(paths.JournalFile, journal with { Phase = JournalPhase.RollbackCaptured }, cancellationToken);
            EnsureGameNotRunning();
            if (Directory.Exists(paths.Mods))
            {
                // The old tree is deleted and the staged mods folder is moved in whole, so the
                // archive needs a top-level mods folder. If this step throws, the journal is
                // already at RollbackCaptured and the next recovery restores the backed-up files.
                Directory.Delete(paths.Mods, true);
            }
            Directory.Move(Path.Combine(staging, "mods"), paths.Mods);
            await JsonFiles.WriteAtomicAsync(paths.JournalFile, journal with { Phase = JournalPhase.Applying }, cancellationToken);
            await CommitVerifiedAsync(manifest, journal, cancellationToken);
        }
        finally
        {
            // The staging folder and the downloaded archive are removed on success and on failure.
            // The journal and the rollback directory stay behind for recovery.
            if (Directory.Exists(staging))
            {
                Directory.Delete(staging, true);
            }

            if (File.Exists(archive))
            {
                File.Delete(archive);
            }
        }
    }

    /// <summary>
    /// Each stage of the chain is committed on its own. If a later stage fails, the earlier stages
    /// stay installed, and the failing stage is resolved through its own journal.
    /// </summary>
    public async Task ApplyPatchChainAsync(PackManifest installedManifest, IReadOnlyList<PackManifest> chain, IProgress<TransferProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        JsonFiles.ValidateKnownSchema(installedManifest);
        foreach (var manifest in chain)
        {
            JsonFiles.ValidateKnownSchema(manifest);
        }

        EnsureGameNotRunning();
        paths.EnsureCreated();
        FileSystemSafety.RejectReparsePoints(paths.Profile);
        await RecoverIfNeededAsync(cancellationToken);
        // The length is checked only after recovery. An empty chain, or one longer than
        // PatchChainResolver.MaximumPatchStages, throws.
        if (chain.Count is < 1 or > PatchChainResolver.MaximumPatchStages)
        {
            throw new ArgumentOutOfRangeException(nameof(chain), "Eine Patchkette muss eine bis fünf Stufen enthalten.");
        }

        var previousManifest = installedManifest;
        foreach (var manifest in chain)
        {
            // The state is re-read for every stage, because committing stage N sets the installed
            // version to manifest N. Example: with 1.0 installed, the chain [1.1 from 1.0, 1.2
            // from 1.1] passes, while [1.2 from 1.1] alone fails because the state still says 1.0.
            var current = ReadState();
            if (!string.Equals(previousManifest.PackVersion, current.InstalledPackVersion, StringComparison.Ordinal)
                || manifest.Patch is null
                || !string.Equals(manifest.Patch.FromPackVersion, previousManifest.PackVersion, StringComparison.Ordinal))
            {
                throw new InvalidDataException("Patchkette ist nicht lückenlos.");
            }

            await ApplyPatchAsync(previousManifest, manifest, progress, cancellationToken);
            previousManifest = manifest;
        }
    }

    /// <summary>
    /// The patch archive holds only new or changed files. Files to remove are listed as tombstones
    /// in the patch descriptor.
    /// </summary>
    private async Task ApplyPatchAsync(PackManifest previousManifest, PackManifest manifest, IProgress<TransferProgress>? progress, CancellationToken cancellationToken)
    {
        // Non-null because ApplyPatchChainAsync rejects any stage without a patch before calling
        // this method.
        var descriptor = manifest.Patch!;
        var archive = await VerifiedDownload.GetAsync(repository, descriptor.Path, paths.Downloads, descriptor.Size, descriptor.Sha256, progress, cancellationToken);
        var staging = Path.Combine(paths.Staging, "patch-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(staging);
        try
        {
            await SafeArchive.ExtractAsync(archive, staging, settings.MaximumArchiveExpandedBytes, settings.MaximumArchiveEntries, cancellationToken);
            var changedFiles = Directory.EnumerateFiles(staging, "*", SearchOption.AllDirectories)
                .Select(path => SafePaths.CanonicalRelative(Path.GetRelativePath(staging, path)))
                .ToArray();
            var targetFiles = manifest.Files.ToDictionary(file => file.RelativePath, StringComparer.OrdinalIgnoreCase);
            var targetPaths = targetFiles.Keys.ToHashSet(StringComparer.OrdinalIgnoreCase);
            var previousFiles = previousManifest.Files.ToDictionary(file => file.RelativePath, StringComparer.OrdinalIgnoreCase);
            // A file counts as changed when it is new or its size or hash differs. Example:
            // previous a.jar (size 10, hash H1), target a.jar (size 10, hash H2) plus a new b.jar
            // gives {a.jar, b.jar}.
            var expectedChanged = manifest.Files
                .Where(file => !previousFiles.TryGetValue(file.RelativePath, out var previous)
                    || previous.Size != file.Size
                    || !Hashing.FixedTimeEqualsHex(previous.Sha256, file.Sha256))
                .Select(file => file.RelativePath)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            if (!changedFiles.ToHashSet(StringComparer.OrdinalIgnoreCase).SetEquals(expectedChanged))
            {
                throw new InvalidDataException("Patch enthält nicht exakt die laut Manifest neuen oder geänderten Dateien.");
            }

            // The indexer cannot miss here, because the set equality above makes every staged path
            // a manifest path.
            foreach (var relative in changedFiles)
            {
                var file = targetFiles[relative];
                await Hashing.VerifyFileAsync(SafePaths.ResolveUnderRoot(staging, relative), file.Size, file.Sha256, cancellationToken);
            }

            // The managed paths in the state must equal the previous manifest's file set. This
            // ensures a patch lands only on the exact layout it was built from.
            var currentlyManaged = ReadState().ManagedPaths.ToHashSet(StringComparer.OrdinalIgnoreCase);
            var previousManaged = previousFiles.Keys.ToHashSet(StringComparer.OrdinalIgnoreCase);
            if (!currentlyManaged.SetEquals(previousManaged))
            {
                throw new InvalidDataException("Lokaler Installationsstand passt nicht zum Ausgangsmanifest des Patches.");
            }
            // Together with the next check, the tombstones must be exactly the managed paths that
            // the target drops. Example: managed {a, b, c} and target {a, c, d} require tombstones
            // {b}.
            if (descriptor.Tombstones.Any(path => !currentlyManaged.Contains(path) || targetPaths.Contains(path)))
            {
                throw new InvalidDataException("Patch-Tombstone zielt nicht ausschließlich auf eine zuvor verwaltete, entfernte Datei.");
            }

            var expectedRemoved = currentlyManaged.Except(targetPaths, StringComparer.OrdinalIgnoreCase).ToHashSet(StringComparer.OrdinalIgnoreCase);
            if (!expectedRemoved.SetEquals(descriptor.Tombstones))
            {
                throw new InvalidDataException("Patch-Tombstones bilden die entfernten Launcher-Dateien nicht exakt ab.");
            }

            EnsureGameNotRunning();
            // Affected paths that exist in the profile are backed up as replaced, and the rest are
            // recorded as created so that a restore deletes them.
            var affectedPaths = changedFiles.Concat(descriptor.Tombstones).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            var replacedPaths = affectedPaths.Where(path => File.Exists(SafePaths.ResolveUnderRoot(paths.Profile, path))).ToArray();
            var createdPaths = affectedPaths.Except(replacedPaths, StringComparer.OrdinalIgnoreCase).ToArray();
            var rollback = CreateRollbackDirectory(manifest.PackVersion);
            var journal = new UpdateJournal
            {
                TransactionId = Guid.NewGuid(),
                FromVersion = descriptor.FromPackVersion,
                ToVersion = manifest.PackVersion,
                Phase = JournalPhase.Prepared,
                RollbackDirectory = rollback,
                ReplacedPaths = replacedPaths,
                CreatedPaths = createdPaths
            };
            await JsonFiles.WriteAtomicAsync(paths.JournalFile, journal, cancellationToken);
            // Each backup is copied before CaptureRollbackAsync runs, because that method requires
            // both the live file and its backup to exist.
            foreach (var relative in replacedPaths)
            {
                var source = SafePaths.ResolveUnderRoot(paths.Profile, relative);
                var backup = SafePaths.ResolveUnderRoot(rollback, relative);
                Directory.CreateDirectory(Path.GetDirectoryName(backup)!);
                File.Copy(source, backup, true);
            }

            await CaptureRollbackAsync(journal, cancellationToken);
            await JsonFiles.WriteAtomicAsync(paths.JournalFile, journal with { Phase = JournalPhase.RollbackCaptured }, cancellationToken);

            EnsureGameNotRunning();
            // Tombstones are deleted before the moves. The two sets cannot overlap, since no
            // tombstone may be a target path.
            foreach (var relative in descriptor.Tombstones)
            {
                var target = SafePaths.ResolveUnderRoot(paths.Profile, relative);
                if (File.Exists(target))
                {
                    File.Delete(target);
                }
            }

            foreach (var relative in changedFiles)
            {
                var source = SafePaths.ResolveUnderRoot(staging, relative);
                var target = SafePaths.ResolveUnderRoot(paths.Profile, relative);
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                // Each staged file is moved over the live file with overwrite, so the staging copy
                // is consumed rather than duplicated.
                File.Move(source, target, true);
            }
            await JsonFiles.WriteAtomicAsync(paths.JournalFile, journal with { Phase = JournalPhase.Applying }, cancellationToken);
            await CommitVerifiedAsync(manifest, journal, cancellationToken);
        }
        finally
        {
            if (Directory.Exists(staging))
            {
                Directory.Delete(staging, true);
            }

            if (File.Exists(archive))
            {
                File.Delete(archive);
            }
        }
    }

    /// <summary>
    /// Shared last step of the bootstrap and patch paths. Callers must already have moved every
    /// file into place and recorded the Applying phase.
    /// </summary>
    private async Task CommitVerifiedAsync(PackManifest manifest, UpdateJournal journal, CancellationToken cancellationToken)
    {
        // Journal the verified target before the state is switched. A crash in the narrow window
        // before state replacement is then recognized and completed on the next launch
        // instead of rolling already committed files and state backward inconsistently.
        await JsonFiles.WriteAtomicAsync(paths.JournalFile, journal with { Phase = JournalPhase.Verified }, cancellationToken);
        await SaveStateAsync(manifest, cancellationToken);
        await JsonFiles.WriteAtomicAsync(paths.JournalFile, journal with { Phase = JournalPhase.Committed }, cancellationToken);
        // If a crash happens after Committed but before this delete, recovery sees Committed and
        // only removes the journal.
        File.Delete(paths.JournalFile);

        // Bootstrap backups also contain rollback.json and the pre-bootstrap state. Keeping one would let a manual Rollback
        // try to restore that archive-free state and remove the just committed Mods tree.
        if (journal.FromVersion == "-" && Directory.Exists(journal.RollbackDirectory))
        {
            Directory.Delete(journal.RollbackDirectory, true);
        }

        // Runs on every commit.
        TrimRollbacks();
    }

    /// <summary>
    /// Replaces only the listed differences, and only for the installed pack version when health is
    /// Damaged. No journal or rollback bundle is written; each file is changed directly.
    /// </summary>
    public async Task RepairAsync(PackManifest manifest, VerificationResult verification, IProgress<TransferProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        JsonFiles.ValidateKnownSchema(manifest);
        EnsureGameNotRunning();
        paths.EnsureCreated();
        FileSystemSafety.RejectReparsePoints(paths.Profile);
        var state = ReadState();
        if (verification.Health != InstallationHealth.Damaged || !string.Equals(state.InstalledPackVersion, manifest.PackVersion, StringComparison.Ordinal))
        {
            throw new InvalidOperationException("Gezielte Reparatur ist ausschließlich für die bereits installierte, beschädigte Packversion zulässig.");
        }

        foreach (var difference in verification.Differences)
        {
            // Remove and Unmanaged differences are handled by deleting the file if it is present.
            // Every other kind is downloaded again.
            if (difference.Kind is InstallationVerifier.Remove or InstallationVerifier.Unmanaged)
            {
                EnsureGameNotRunning();
                var target = SafePaths.ResolveUnderRoot(paths.Profile, difference.RelativePath);
                if (File.Exists(target))
                {
                    File.Delete(target);
                }

                continue;
            }

            // Single throws unless exactly one manifest entry matches the path case-insensitively.
            var entry = manifest.Files.Single(file => string.Equals(file.RelativePath, difference.RelativePath, StringComparison.OrdinalIgnoreCase));
            // The file is fetched by its object path and must match the entry's size and hash
            // before it is moved into the profile.
            var file = await VerifiedDownload.GetAsync(repository, entry.ObjectPath, paths.Downloads, entry.Size, entry.Sha256, progress, cancellationToken);
            try
            {
                // A download can finish after the player starts the game. Re-check immediately before every
                // filesystem mutation; an already failed replacement must never be hidden by a later success.
                EnsureGameNotRunning();
                var target = SafePaths.ResolveUnderRoot(paths.Profile, entry.RelativePath);
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.Move(file, target, true);
            }
            finally
            {
                // The downloaded file is removed if the move did not consume it, for example when
                // the game check throws.
                if (File.Exists(file))
                {
                    File.Delete(file);
                }
            }
        }

        // Runs only after every difference has been handled. An exception partway through leaves
        // the state unchanged.
        await SaveStateAsync(manifest, cancellationToken);
    }

    /// <summary>
    /// A manual rollback uses the newest rollback directory by creation time. Passing a null
    /// transaction id skips the journal-id match.
    /// </summary>
    public async Task RollbackAsync(CancellationToken cancellationToken = default)
    {
        EnsureGameNotRunning();
        paths.EnsureCreated();
        FileSystemSafety.RejectReparsePoints(paths.Profile);
        FileSystemSafety.RejectReparsePoints(paths.Rollback);
        var candidate = Directory.Exists(paths.Rollback)
            ? Directory.EnumerateDirectories(paths.Rollback).OrderByDescending(Directory.GetCreationTimeUtc).FirstOrDefault()
            : null;
        if (candidate is null)
        {
            throw new InvalidOperationException("Es ist kein lokaler Rollbackstand vorhanden.");
        }

        var bundle = await ReadAndVerifyRollbackAsync(candidate, null, cancellationToken);
        var currentState = ReadState();
        // Only a bundle whose ToVersion equals the installed version is accepted, so a bundle for
        // an earlier transition is refused.
        if (!string.Equals(currentState.InstalledPackVersion, bundle.ToVersion, StringComparison.Ordinal))
        {
            throw new InvalidOperationException($"Rollbackstand gilt für Pack {bundle.ToVersion}, installiert ist aber {currentState.InstalledPackVersion ?? "kein Pack"}.");
        }

        await RestoreRollbackAsync(bundle, candidate, cancellationToken);
        // The used bundle is deleted, so the next rollback picks the next older directory.
        Directory.Delete(candidate, true);
    }

    /// <summary>
    /// A missing state file yields a default LauncherState. The schema is validated on every read.
    /// </summary>
    private LauncherState ReadState()
    {
        var state = File.Exists(paths.StateFile) ? JsonFiles.Read<LauncherState>(paths.StateFile) : new LauncherState();
        JsonFiles.ValidateKnownSchema(state);
        return state;
    }

    /// <summary>
    /// The with expression keeps all other state fields and replaces only the version, the managed
    /// path list and the verification time.
    /// </summary>
    private Task SaveStateAsync(PackManifest manifest, CancellationToken cancellationToken)
    {
        var state = ReadState() with
        {
            InstalledPackVersion = manifest.PackVersion,
            ManagedPaths = manifest.Files.Select(file => file.RelativePath).ToArray(),
            LastVerifiedAtUtc = DateTimeOffset.UtcNow
        };
        return JsonFiles.WriteAtomicAsync(paths.StateFile, state, cancellationToken);
    }

    /// <summary>
    /// The name is a UTC timestamp to milliseconds (yyyyMMddHHmmssfff), then "-to-" and the target
    /// version. The current state.json, if any, is copied in so the bundle carries the
    /// pre-transaction state.
    /// </summary>
    private string CreateRollbackDirectory(string version)
    {
        var directory = Path.Combine(paths.Rollback, DateTime.UtcNow.ToString("yyyyMMddHHmmssfff") + "-to-" + version);
        Directory.CreateDirectory(directory);
        if (File.Exists(paths.StateFile))
        {
            File.Copy(paths.StateFile, Path.Combine(directory, "state.json"), true);
        }

        return directory;
    }

    /// <summary>
    /// Hashes each live file, confirms its backup has the same size and hash, and records both
    /// values. state.json is hashed too when present. rollback.json is written atomically last, so
    /// its presence means the bundle is complete.
    /// </summary>
    private async Task CaptureRollbackAsync(UpdateJournal journal, CancellationToken cancellationToken)
    {
        var rollbackDirectory = ResolveRollbackDirectory(journal.RollbackDirectory);
        var files = new List<RollbackFile>(journal.ReplacedPaths.Count);
        foreach (var relative in journal.ReplacedPaths)
        {
            var live = SafePaths.ResolveUnderRoot(paths.Profile, relative);
            var backup = SafePaths.ResolveUnderRoot(rollbackDirectory, relative);
            if (!File.Exists(live) || !File.Exists(backup))
            {
                throw new InvalidDataException($"Rollbackdatei fehlt: {relative}");
            }

            var info = new FileInfo(live);
            var hash = await Hashing.Sha256FileAsync(live, cancellationToken);
            await Hashing.VerifyFileAsync(backup, info.Length, hash, cancellationToken);
            files.Add(new RollbackFile { RelativePath = relative, Size = info.Length, Sha256 = hash });
        }

        long? stateSize = null;
        string? stateSha256 = null;
        var stateBackup = Path.Combine(rollbackDirectory, "state.json");
        if (File.Exists(stateBackup))
        {
            stateSize = new FileInfo(stateBackup).Length;
            stateSha256 = await Hashing.Sha256FileAsync(stateBackup, cancellationToken);
        }

        var rollback = new RollbackBundle
        {
            TransactionId = journal.TransactionId,
            FromVersion = journal.FromVersion,
            ToVersion = journal.ToVersion,
            Files = files,
            CreatedPaths = journal.CreatedPaths,
            PreviousStateSize = stateSize,
            PreviousStateSha256 = stateSha256
        };
        await JsonFiles.WriteAtomicAsync(Path.Combine(rollbackDirectory, RollbackMetadataFileName), rollback, cancellationToken);
    }

    /// <summary>
    /// Checks the transaction id when one is given, then validates the paths, re-hashes every
    /// backed-up file and checks that the saved state is consistent before anything is restored.
    /// </summary>
    private async Task<RollbackBundle> ReadAndVerifyRollbackAsync(string rollbackDirectory, Guid? transactionId, CancellationToken cancellationToken)
    {
        rollbackDirectory = ResolveRollbackDirectory(rollbackDirectory);
        FileSystemSafety.RejectReparsePoints(rollbackDirectory);
        var metadata = Path.Combine(rollbackDirectory, RollbackMetadataFileName);
        if (!File.Exists(metadata))
        {
            throw new InvalidDataException("Rollback-Metadaten fehlen.");
        }

        var bundle = await JsonFiles.ReadAsync<RollbackBundle>(metadata, cancellationToken);
        if (transactionId is not null && bundle.TransactionId != transactionId.Value)
        {
            throw new InvalidDataException("Rollback-Metadaten gehören nicht zum Updatejournal.");
        }

        ValidateRollbackPaths(bundle);
        foreach (var file in bundle.Files)
        {
            await Hashing.VerifyFileAsync(SafePaths.ResolveUnderRoot(rollbackDirectory, file.RelativePath), file.Size, file.Sha256, cancellationToken);
        }

        var statePath = Path.Combine(rollbackDirectory, "state.json");
        // The three branches allow two valid shapes: both state fields set with a matching file
        // whose version equals FromVersion ("-" maps to null), or no state metadata and no file at
        // all for a bootstrap from "-". Any partial combination is rejected.
        if (bundle.PreviousStateSize is not null && bundle.PreviousStateSha256 is not null)
        {
            // The committed state has a single nullable PackVersion. Without this semantic check a
            // stale rollback directory belonging to an unrelated transaction could still restore
            // a self-consistent but wrong state by passing digest validation alone.
            await Hashing.VerifyFileAsync(statePath, bundle.PreviousStateSize.Value, bundle.PreviousStateSha256, cancellationToken);
            var state = await JsonFiles.ReadAsync<LauncherState>(statePath, cancellationToken);
            JsonFiles.ValidateKnownSchema(state);
            string? previousPackVersion = bundle.FromVersion == "-" ? null : bundle.FromVersion;
            if (!string.Equals(state.InstalledPackVersion, previousPackVersion, StringComparison.Ordinal))
            {
                throw new InvalidDataException("Rollback-Zustand gehört nicht zur angegebenen Vorgängerversion.");
            }
        }
        else if (bundle.PreviousStateSize is not null || bundle.PreviousStateSha256 is not null || File.Exists(statePath))
        {
            throw new InvalidDataException("Rollback-Zustandsmetadaten sind unvollständig.");
        }
        else if (!string.Equals(bundle.FromVersion, "-", StringComparison.Ordinal))
        {
            throw new InvalidDataException("Rollback-Zustand für die Vorgängerversion fehlt.");
        }

        return bundle;
    }

    /// <summary>
    /// Requires a non-empty transaction id and valid versions, with "-" allowed only for
    /// FromVersion. Paths must be canonical and start with "mods/", with no duplicates within
    /// either list and no overlap between them.
    /// </summary>
    private static void ValidateRollbackPaths(RollbackBundle bundle)
    {
        if (bundle.TransactionId == Guid.Empty
            || (!string.Equals(bundle.FromVersion, "-", StringComparison.Ordinal)
                && !DocumentValidation.IsValidPackVersion(bundle.FromVersion))
            || !DocumentValidation.IsValidPackVersion(bundle.ToVersion))
        {
            throw new InvalidDataException("Rollback-Metadaten enthalten ungültige Versions- oder Transaktionsangaben.");
        }

        var files = bundle.Files.Select(file => (File: file, SafePath: SafePaths.CanonicalRelative(file.RelativePath))).ToArray();
        var created = bundle.CreatedPaths.Select(path => (Path: path, SafePath: SafePaths.CanonicalRelative(path))).ToArray();
        // A path that CanonicalRelative would rewrite is rejected, so every stored path is
        // compared and resolved in a single form.
        if (files.Any(item => !string.Equals(item.File.RelativePath, item.SafePath, StringComparison.Ordinal) || item.File.Size < 0 || !IsSha256(item.File.Sha256))
            || created.Any(item => !string.Equals(item.Path, item.SafePath, StringComparison.Ordinal))
            || files.Select(item => item.SafePath).Concat(created.Select(item => item.SafePath)).Any(path => !path.StartsWith("mods/", StringComparison.Ordinal))
            || files.Select(item => item.SafePath).Distinct(StringComparer.OrdinalIgnoreCase).Count() != files.Length
            || created.Select(item => item.SafePath).Distinct(StringComparer.OrdinalIgnoreCase).Count() != created.Length
            || files.Select(item => item.SafePath).Intersect(created.Select(item => item.SafePath), StringComparer.OrdinalIgnoreCase).Any())
        {
            throw new InvalidDataException("Rollback-Metadaten enthalten kollidierende Pfade.");
        }
    }

    /// <summary>
    /// Accepts exactly 64 characters that decode as hex. Convert.FromHexString throws
    /// FormatException for non-hex characters, which becomes false. Upper and lower case are both
    /// accepted.
    /// </summary>
    private static bool IsSha256(string value)
    {
        if (value.Length != 64)
        {
            return false;
        }

        try
        {
            return Convert.FromHexString(value).Length == 32;
        }
        catch (FormatException)
        {
            return false;
        }
    }

    /// <summary>
    /// Used only during recovery. Versions must match exactly (ordinal), and path sets must match
    /// case-insensitively, so a bundle left by another transaction is not restored.
    /// </summary>
    private static void EnsureJournalMatchesBundle(UpdateJournal journal, RollbackBundle bundle)
    {
        if (!string.Equals(journal.FromVersion, bundle.FromVersion, StringComparison.Ordinal)
            || !string.Equals(journal.ToVersion, bundle.ToVersion, StringComparison.Ordinal)
            || !journal.ReplacedPaths.ToHashSet(StringComparer.OrdinalIgnoreCase).SetEquals(bundle.Files.Select(file => file.RelativePath))
            || !journal.CreatedPaths.ToHashSet(StringComparer.OrdinalIgnoreCase).SetEquals(bundle.CreatedPaths))
        {
            throw new InvalidDataException("Rollback-Metadaten stimmen nicht mit dem Updatejournal überein.");
        }
    }

    /// <summary>
    /// Restores in a fixed order: delete the created files, copy the backups back, then write the
    /// state. The backups are copied rather than moved, so the bundle stays intact and an
    /// interrupted restore can be run again.
    /// </summary>
    private async Task RestoreRollbackAsync(RollbackBundle bundle, string rollbackDirectory, CancellationToken cancellationToken)
    {
        // The current state is read before it is overwritten, so its counters can be carried
        // forward.
        var current = TryReadState();
        foreach (var relative in bundle.CreatedPaths)
        {
            var target = SafePaths.ResolveUnderRoot(paths.Profile, relative);
            if (File.Exists(target))
            {
                File.Delete(target);
            }
        }

        foreach (var file in bundle.Files)
        {
            var backup = SafePaths.ResolveUnderRoot(rollbackDirectory, file.RelativePath);
            var target = SafePaths.ResolveUnderRoot(paths.Profile, file.RelativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(backup, target, true);
        }

        var backupState = Path.Combine(rollbackDirectory, "state.json");
        if (bundle.PreviousStateSize is not null)
        {
            var state = await JsonFiles.ReadAsync<LauncherState>(backupState, cancellationToken);
            // Taking the maximum keeps these counters from moving backward. Example: backup
            // sequence 5 and current 7 restore as 7.
            state = state with
            {
                LastChannelSequence = Math.Max(state.LastChannelSequence, current.LastChannelSequence),
                HighestLauncherBuild = Math.Max(state.HighestLauncherBuild, current.HighestLauncherBuild)
            };
            await JsonFiles.WriteAtomicAsync(paths.StateFile, state, cancellationToken);
        }
        else if (string.Equals(bundle.FromVersion, "-", StringComparison.Ordinal))
        {
            // No state existed before the bootstrap. The restored state is therefore empty except
            // for counters that are above zero. When both counters are zero, the state file is
            // removed.
            if (current.LastChannelSequence > 0 || current.HighestLauncherBuild > 0)
            {
                // Rolling back mutable File Channel content must not make the replay tombstones disappear: otherwise
                // an already retired future release can be rebootstrapped merely by flipping the channel value back.
                await JsonFiles.WriteAtomicAsync(paths.StateFile, new LauncherState
                {
                    LastChannelSequence = current.LastChannelSequence,
                    HighestLauncherBuild = current.HighestLauncherBuild
                }, cancellationToken);
            }
            else if (File.Exists(paths.StateFile))
            {
                File.Delete(paths.StateFile);
            }
        }
    }

    /// <summary>
    /// Any exception, such as a corrupt or invalid state file, yields a default state, so a restore
    /// is not blocked. The counters carried forward are then zero.
    /// </summary>
    private LauncherState TryReadState()
    {
        try
        {
            return ReadState();
        }
        catch
        {
            return new LauncherState();
        }
    }

    private string ResolveRollbackDirectory(string rollbackDirectory)
    {
        // A trailing separator is appended so that the target must lie strictly inside the root.
        // Example: with root "/r/", "/r2/x" is rejected, and so is "/r" itself once trimmed.
        var root = Path.GetFullPath(paths.Rollback).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var full = Path.GetFullPath(rollbackDirectory).TrimEnd(Path.DirectorySeparatorChar);
        if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("Rollbackpfad liegt außerhalb des Launcher-Verzeichnisses.");
        }

        return full;
    }

    private void TrimRollbacks()
    {
        // Keeps the two newest rollback directories by creation time and deletes the rest.
        foreach (var old in Directory.EnumerateDirectories(paths.Rollback).OrderByDescending(Directory.GetCreationTimeUtc).Skip(2))
        {
            Directory.Delete(old, true);
        }
    }

    /// <summary>
    /// Directories are created first, so empty folders survive the copy. Files overwrite any
    /// existing targets.
    /// </summary>
    private static void CopyTree(string source, string destination)
    {
        foreach (var directory in Directory.EnumerateDirectories(source, "*", SearchOption.AllDirectories))
        {
            Directory.CreateDirectory(Path.Combine(destination, Path.GetRelativePath(source, directory)));
        }

        // The destination is created explicitly because a source with no subfolders would
        // otherwise create nothing above.
        Directory.CreateDirectory(destination);
        foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(destination, Path.GetRelativePath(source, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target, true);
        }
    }

    /// <summary>
    /// Called again before each mutating phase, because a download or hashing step can take long
    /// enough for the game to start in between.
    /// </summary>
    private void EnsureGameNotRunning()
    {
        // A supplied delegate decides alone. Without one, the check looks for processes with
        // either of two fixed names.
        if ((isGameRunning?.Invoke() ?? false)
            || (isGameRunning is null && (Process.GetProcessesByName("ProjectZomboid64").Length > 0 || Process.GetProcessesByName("ProjectZomboid32").Length > 0)))
        {
            throw new InvalidOperationException("Project Zomboid läuft. Update, Reparatur und Rollback sind blockiert.");
        }
    }
}
