/*
 * Coordinates the launcher's work for one modpack. RefreshAsync fetches the channel, connection
 * and manifest documents from the repository, or falls back to validated cached copies when that
 * fails, then checks the local game and server reachability and publishes the result as the
 * Current snapshot. UpdateAsync, RepairAsync and StartPackAsync read that snapshot, calling
 * RefreshAsync first when none exists yet. They hand installation work to InstallEngine and game
 * starts to a replaceable start delegate. Downloaded manifests are checked for schema and pack
 * version and stored in the cache under a hash-derived name, so later offline starts can find
 * them. A started game session is tracked until its completion task ends, with GameProcessChanged
 * raised at start and at exit.
 */
using System.IO;
using System.IO.Compression;
using System.Text;
using Launcher.App.ViewModels;
using Launcher.Core.Contracts;
using Launcher.Core.Installation;
using Launcher.Core.IO;
using Launcher.Core.Steam;
using Launcher.Core.Transport;

namespace Launcher.App.Services;

/// <summary>
/// Keeps two pieces of mutable state between calls: the last snapshot in Current and the game
/// session started by LaunchAsync.
/// </summary>
public sealed class LauncherCoordinator : ILauncherCoordinator
{
    private readonly LauncherPaths _paths;
    private readonly LauncherSettings _settings;
    private readonly IRepositoryReader _repository;
    private readonly InstallEngine _installer;
    private readonly AppLog _log;
    /// <summary>
    /// Returns the local game installation or null. It is called on every refresh, so a game
    /// installed or moved since the last refresh is found.
    /// </summary>
    private readonly Func<ProjectZomboidInstallation?> _locateGame;
    /// <summary>
    /// Starts the game for a manifest. When the internal constructor gets no delegate, this
    /// forwards to ProjectZomboidLauncher.StartPackAsync.
    /// </summary>
    private readonly Func<ProjectZomboidInstallation, LauncherPaths, PackManifest, GamePerformanceSettings, ConnectionDocument?, CancellationToken, Task<GameProcessSession>> _startPack;
    /// <summary>
    /// Set by LaunchAsync. ObserveGameSessionAsync clears it only if it still refers to the session
    /// that ended.
    /// </summary>
    private GameProcessSession? _activeGameSession;

    /// <summary>
    /// Replaced on each RefreshAsync that completes. The other public operations reuse it without
    /// refreshing, so it can be older than the disk state.
    /// </summary>
    public LauncherSnapshot? Current { get; private set; }
    /// <summary>
    /// True when the tracked session runs or when any game process is found for these paths. A game
    /// started outside this launcher therefore also blocks StartPackAsync.
    /// </summary>
    public bool IsGameRunning => _activeGameSession?.IsRunning == true
        || ProjectZomboidLauncher.IsAnyProjectZomboidRunning(_paths);
    /// <summary>
    /// Starts as the newest existing game log found in the constructor and is then replaced by each
    /// new session's log path.
    /// </summary>
    public string? LastGameLogPath { get; private set; }
    public event EventHandler<GameProcessChangedEventArgs>? GameProcessChanged;
    /// <summary>
    /// Passed to every repository download and installer step. It may be null.
    /// </summary>
    public IProgress<TransferProgress>? TransferProgress { get; set; }

    /// <summary>
    /// Builds the FTPS repository reader from the settings and uses SteamLocator.FindProjectZomboid
    /// as the game lookup.
    /// </summary>
    public LauncherCoordinator(LauncherPaths paths, LauncherSettings settings, AppLog log)
        : this(
            paths,
            settings,
            log,
            new ExplicitFtpsTransport(
                settings.FtpsHost,
                settings.FtpsPort,
                settings.FtpsRoot,
                settings.ReaderUser,
                settings.ReaderPassword,
                settings.ParallelDownloads),
            SteamLocator.FindProjectZomboid)
    {
    }

    /// <summary>
    /// Repository, game lookup and start step are supplied by the caller. A null startPack falls
    /// back to the real launcher call.
    /// </summary>
    internal LauncherCoordinator(
        LauncherPaths paths,
        LauncherSettings settings,
        AppLog log,
        IRepositoryReader repository,
        Func<ProjectZomboidInstallation?> locateGame,
        Func<ProjectZomboidInstallation, LauncherPaths, PackManifest, GamePerformanceSettings, ConnectionDocument?, CancellationToken, Task<GameProcessSession>>? startPack = null)
    {
        _paths = paths;
        _settings = settings;
        _log = log;
        _repository = repository;
        _locateGame = locateGame;
        _startPack = startPack ?? ((game, launcherPaths, manifest, performance, connection, cancellationToken) =>
            ProjectZomboidLauncher.StartPackAsync(game, launcherPaths, manifest, performance, connection, cancellationToken));
        LastGameLogPath = ProjectZomboidLauncher.FindLatestGameLog(paths);
        // The installer gets a delegate that checks for running game processes. It is evaluated
        // each time the installer calls it, not once here.
        _installer = new InstallEngine(paths, settings, _repository, () => ProjectZomboidLauncher.IsAnyProjectZomboidRunning(paths));
    }

    /// <summary>
    /// Builds a new snapshot in stages: online metadata, or cache on failure, then game detection,
    /// a download estimate and a server probe. Any exception inside the online block is caught and
    /// switches the snapshot to offline mode instead of propagating.
    /// </summary>
    public async Task<LauncherSnapshot> RefreshAsync(CancellationToken cancellationToken = default)
    {
        _paths.EnsureCreated();
        // Recovery runs before the state file is read, so this refresh sees whatever recovery
        // changed on disk.
        await _installer.RecoverIfNeededAsync(cancellationToken);
        // A missing state file is treated as a fresh install with default state.
        var state = File.Exists(_paths.StateFile) ? JsonFiles.Read<LauncherState>(_paths.StateFile) : new LauncherState();
        JsonFiles.ValidateKnownSchema(state);
        var online = true;
        ChannelDocument? channel = null;
        ConnectionDocument? connection = null;
        PackManifest? manifest = null;
        try
        {
            channel = await DownloadJsonFreshAsync<ChannelDocument>("channel/latest.json", cancellationToken);
            JsonFiles.ValidateKnownSchema(channel);
            // Rejects a channel whose sequence is lower than the last accepted one. For example,
            // stored 42 and served 41 throws, while an equal sequence passes.
            if (channel.Sequence < state.LastChannelSequence)
            {
                throw new InvalidDataException("Eine zurückgespielte Kanalsequenz wurde abgewiesen.");
            }

            connection = await DownloadJsonFreshAsync<ConnectionDocument>("channel/connection.json", cancellationToken);
            JsonFiles.ValidateKnownSchema(connection);
            // Uses the cached manifest if its hash matches the channel; otherwise it downloads the
            // manifest and checks it against channel.ManifestSha256.
            manifest = await LoadManifestForChannelAsync(channel, cancellationToken);
            if (!string.Equals(channel.PackVersion, manifest.PackVersion, StringComparison.Ordinal))
            {
                throw new InvalidDataException("Kanal und Packmanifest nennen unterschiedliche Packversionen.");
            }

            // When a different pack is installed and its manifest is not cached, it is fetched now
            // so StartPackAsync can still launch that pack offline later. This download has no
            // hash check, and a failure only logs without aborting the refresh.
            var installedVersion = state.InstalledPackVersion;
            if (installedVersion is not null
                && !string.Equals(installedVersion, channel.PackVersion, StringComparison.Ordinal)
                && TryReadKnown<PackManifest>(ManifestCachePath(installedVersion)) is null)
            {
                try
                {
                    await DownloadManifestAsync(
                        $"releases/{installedVersion}/manifest.json",
                        expectedHash: null,
                        installedVersion,
                        cancellationToken);
                }
                catch (Exception ex)
                {
                    _log.Write("Manifest des installierten Packs " + installedVersion + " konnte nicht für den Offline-Start zwischengespeichert werden: " + ex.Message);
                }
            }

            // The cache files are written only after every online check passed, so the offline
            // fallback reads the last channel and connection that were fully validated.
            await JsonFiles.WriteAtomicAsync(Path.Combine(_paths.Cache, "latest.json"), channel, cancellationToken);
            await JsonFiles.WriteAtomicAsync(Path.Combine(_paths.Cache, "connection.json"), connection, cancellationToken);
            // The sequence is persisted only when it grows, which avoids writing the state file on
            // every refresh.
            if (channel.Sequence > state.LastChannelSequence)
            {
                state = state with { LastChannelSequence = channel.Sequence };
                await JsonFiles.WriteAtomicAsync(_paths.StateFile, state, cancellationToken);
            }

            _log.Write($"Online-Metadaten geladen: Pack {channel.PackVersion}, Sequenz {channel.Sequence}.");
        }
        catch (Exception ex)
        {
            online = false;
            _log.Write("Online-Metadaten nicht erreichbar: " + ex.Message);
            // Offline fallback: the channel and connection come from the cache written by an
            // earlier successful refresh.
            channel = TryReadKnown<ChannelDocument>(Path.Combine(_paths.Cache, "latest.json"));
            connection = TryReadKnown<ConnectionDocument>(Path.Combine(_paths.Cache, "connection.json"));
            if (channel is not null)
            {
                manifest = TryReadKnown<PackManifest>(ManifestCachePath(channel.PackVersion));
                var cachedManifestPath = ManifestCachePath(channel.PackVersion);
                // The cached channel is kept only if it is not behind the stored sequence, its
                // manifest is cached, names the same pack version, and the manifest file's SHA-256
                // matches channel.ManifestSha256.
                var cacheMismatch = channel.Sequence < state.LastChannelSequence
                                    || manifest is null
                                    || !string.Equals(channel.PackVersion, manifest.PackVersion, StringComparison.Ordinal)
                                    || !File.Exists(cachedManifestPath);
                if (!cacheMismatch)
                {
                    var expectedManifestHash = channel.ManifestSha256;
                    var actualManifestHash = await Hashing.Sha256FileAsync(cachedManifestPath, cancellationToken);
                    cacheMismatch = !Hashing.FixedTimeEqualsHex(expectedManifestHash, actualManifestHash);
                }
                if (cacheMismatch)
                {
                    // On any mismatch, both channel and manifest are dropped. The cached
                    // connection stays, so a server probe is still possible.
                    channel = null;
                    manifest = null;
                }
            }
        }

        var game = _locateGame();
        // An exact build means the game's jar hash equals the manifest's. Without a game or a
        // manifest it is false.
        var exact = game is not null && manifest is not null && await SteamLocator.HasExpectedJarAsync(
            game, manifest.ProjectZomboidJarSha256, cancellationToken);
        // Health here comes only from the recorded version, not from files on disk; RepairAsync
        // does the file-level check.
        var installation = manifest is null ? null : InstallationStatusFromState(manifest, state);
        var requiredDownload = manifest is null ? (long?)null :
            await EstimateDownloadBytesAsync(manifest, state, installation, online, cancellationToken);
        // The public host is probed with a 2 second timeout. If it is unreachable and a LAN
        // fallback host is set, that host is probed for 1 second and, on success, becomes the
        // resolved host used for joining.
        var reachable = connection is not null && await ProjectZomboidLauncher.IsServerReachableAsync(
            connection.PublicHost, connection.GamePort, connection.QueryPort, TimeSpan.FromSeconds(2), cancellationToken);
        var resolvedHost = reachable ? connection?.PublicHost : null;
        if (!reachable)
        {
            var lanHost = connection?.LanFallbackHost;
            if (!string.IsNullOrEmpty(lanHost))
            {
                reachable = await ProjectZomboidLauncher.IsServerReachableAsync(
                    lanHost, connection!.GamePort, connection.QueryPort,
                    TimeSpan.FromSeconds(1), cancellationToken);
                if (reachable)
                {
                    resolvedHost = lanHost;
                }
            }
        }

        // Free space is measured on the drive holding the launcher root.
        var drive = new DriveInfo(Path.GetPathRoot(_paths.Root)!);
        Current = new LauncherSnapshot(channel, connection, manifest, game, exact, reachable, resolvedHost, online, state,
            installation, requiredDownload, drive.AvailableFreeSpace);
        return Current;
    }

    /// <summary>
    /// Brings the installed pack to the snapshot's manifest version, either by patching from the
    /// installed version or by installing the bootstrap release and patching from there.
    /// </summary>
    public async Task UpdateAsync(CancellationToken cancellationToken = default)
    {
        var current = Current ?? await RefreshAsync(cancellationToken);
        // A null minimum, from a missing channel or value, makes the lifted comparison false, so
        // the check passes.
        var minimum = current.Channel?.MinimumLauncherBuild;
        if (minimum > SelfUpdateService.CurrentLauncherBuild)
        {
            throw new InvalidOperationException("Dieses Pack benötigt zwingend eine neuere Launcher-Version.");
        }

        var target = current.Manifest
            ?? throw new InvalidOperationException("Kein Packmanifest verfügbar.");
        // Required space is the estimated download, or the bootstrap size when unknown, plus the
        // full size of all pack files plus 512 MiB. For example, 200 MiB to download and 3072 MiB
        // of files need 3784 MiB free.
        var downloadSize = (current.RequiredDownloadBytes ?? target.Bootstrap.Size)
            + target.Files.Sum(file => file.Size) + 512L * 1024 * 1024;
        if (current.FreeBytes < downloadSize)
        {
            throw new IOException("Nicht genügend freier Speicher für Download, Staging und verifizierten Rollbackstand.");
        }

        // State is re-read from disk instead of taken from the snapshot, so an install finished
        // since the last refresh is seen here.
        var state = File.Exists(_paths.StateFile)
            ? JsonFiles.Read<LauncherState>(_paths.StateFile)
            : new LauncherState();
        var installed = state.InstalledPackVersion;
        // Already on the target version, so nothing is done. Damaged files are handled by
        // RepairAsync, not here.
        if (string.Equals(installed, target.PackVersion, StringComparison.Ordinal))
        {
            return;
        }

        // Preferred path: patch from the installed version. This uses its manifest (cache first,
        // else downloaded without a hash check) and a patch chain to the target; any failure is
        // logged and leads to the bootstrap path.
        IReadOnlyList<PackManifest>? directChain = null;
        PackManifest? directBaseline = null;
        if (installed is not null)
        {
            try
            {
                directBaseline = TryReadKnown<PackManifest>(ManifestCachePath(installed))
                                  ?? await DownloadManifestAsync(
                                      $"releases/{installed}/manifest.json",
                                      expectedHash: null,
                                      installed,
                                      cancellationToken);
                directChain = await FindPatchChainAsync(target, installed, cancellationToken);
            }
            catch (Exception ex)
            {
                _log.Write("Ausgangsstand " + installed + " konnte nicht als Patchbasis geladen werden: " + ex.Message);
            }
        }

        if (directChain is not null && directBaseline is not null)
        {
            await _installer.ApplyPatchChainAsync(directBaseline, directChain, TransferProgress, cancellationToken);
        }
        else
        {
            // Bootstrap path: the baseline is the target itself when the target is its own
            // bootstrap; otherwise the bootstrap release's manifest is downloaded.
            var baseline = string.Equals(target.Bootstrap.PackVersion, target.PackVersion, StringComparison.Ordinal)
                ? target
                : await DownloadManifestAsync(
                    $"releases/{target.Bootstrap.PackVersion}/manifest.json",
                    expectedHash: null,
                    target.Bootstrap.PackVersion,
                    cancellationToken);
            IReadOnlyList<PackManifest>? bootstrapChain = null;
            if (!string.Equals(baseline.PackVersion, target.PackVersion, StringComparison.Ordinal))
            {
                // The downloaded baseline must describe the identical bootstrap and be that
                // bootstrap's own release before any chain is built from it.
                if (!Equals(baseline.Bootstrap, target.Bootstrap)
                    || !string.Equals(baseline.Bootstrap.PackVersion, baseline.PackVersion, StringComparison.Ordinal))
                {
                    throw new InvalidDataException("Das angegebene Bootstrap-Release stimmt nicht mit dem Zielmanifest überein.");
                }
                // Without a gapless chain from bootstrap to target, the update fails before
                // anything is installed.
                bootstrapChain = await FindPatchChainAsync(target, baseline.PackVersion, cancellationToken)
                    ?? throw new InvalidDataException("Vom Bootstrap zum Ziel fehlt eine lückenlose Patchkette.");
            }

            // The bootstrap is installed first, and the patch chain, if any, is applied on top of
            // that baseline.
            await _installer.InstallBootstrapAsync(baseline, TransferProgress, cancellationToken);
            if (bootstrapChain is not null)
            {
                await _installer.ApplyPatchChainAsync(baseline, bootstrapChain, TransferProgress, cancellationToken);
            }
        }
    }

    /// <summary>
    /// Delegates to PatchChainResolver, which loads each manifest it needs through
    /// DownloadManifestAsync. That always downloads and caches, without a hash check. Callers treat
    /// a null result as no chain.
    /// </summary>
    private async Task<IReadOnlyList<PackManifest>?> FindPatchChainAsync(
        PackManifest target, string fromVersion, CancellationToken cancellationToken)
    {
        return await PatchChainResolver.ResolveAsync(
            target,
            fromVersion,
            (version, token) => DownloadManifestAsync(
                $"releases/{version}/manifest.json",
                expectedHash: null,
                version,
                token),
            cancellationToken);
    }

    /// <summary>
    /// Returns 0 when the recorded health is Complete. Otherwise it tries patch sizes from the
    /// installed version, then the bootstrap size plus patch sizes from the bootstrap, then the
    /// bootstrap size alone. For example, installed 1.2 with patches to 1.3 of 40 MB and to 1.4 of
    /// 25 MB gives 65 MB; offline only the bootstrap size is returned.
    /// </summary>
    private async Task<long> EstimateDownloadBytesAsync(
        PackManifest target,
        LauncherState state,
        VerificationResult? verification,
        bool online,
        CancellationToken cancellationToken)
    {
        if (verification?.Health == InstallationHealth.Complete)
        {
            return 0;
        }
        if (online && state.InstalledPackVersion is { } installed)
        {
            try
            {
                var chain = await FindPatchChainAsync(target, installed, cancellationToken);
                if (chain is not null)
                {
                    // A manifest without a patch counts as zero bytes.
                    return chain.Sum(manifest => manifest.Patch?.Size ?? 0);
                }
            }
            catch (Exception ex)
            {
                _log.Write("Downloadplanung: Ausgangsstand " + installed + " ist nicht als Patchbasis nutzbar: " + ex.Message);
            }
        }
        if (online && target.Bootstrap.PackVersion != target.PackVersion)
        {
            try
            {
                var bootstrapChain = await FindPatchChainAsync(target, target.Bootstrap.PackVersion, cancellationToken);
                if (bootstrapChain is not null)
                {
                    return target.Bootstrap.Size + bootstrapChain.Sum(manifest => manifest.Patch?.Size ?? 0);
                }
            }
            catch (Exception ex)
            {
                _log.Write("Downloadplanung: Patchkette ab Bootstrap " + target.Bootstrap.PackVersion + " ist nicht ladbar: " + ex.Message);
            }
        }
        return target.Bootstrap.Size;
    }

    /// <summary>
    /// A null version is NotInstalled, the manifest's version is Complete, and any other version is
    /// UpdateRequired. No file differences are listed.
    /// </summary>
    private static VerificationResult InstallationStatusFromState(PackManifest manifest, LauncherState state)
    {
        var health = state.InstalledPackVersion is null
            ? InstallationHealth.NotInstalled
            : string.Equals(state.InstalledPackVersion, manifest.PackVersion, StringComparison.Ordinal)
                ? InstallationHealth.Complete
                : InstallationHealth.UpdateRequired;
        return new VerificationResult(health, Array.Empty<VerificationDifference>());
    }

    /// <summary>
    /// Downloads to a unique .part file in Downloads and deletes it in every case, so this method
    /// caches nothing; the caller decides what to persist.
    /// </summary>
    private async Task<T> DownloadJsonFreshAsync<T>(string remotePath, CancellationToken cancellationToken)
    {
        var temporary = Path.Combine(_paths.Downloads, "json-" + Guid.NewGuid().ToString("N") + ".part");
        try
        {
            await _repository.DownloadAsync(remotePath, temporary,
                progress: TransferProgress, cancellationToken: cancellationToken);
            return await JsonFiles.ReadAsync<T>(temporary, cancellationToken);
        }
        finally
        {
            if (File.Exists(temporary))
            {
                File.Delete(temporary);
            }
        }
    }

    /// <summary>
    /// The hash is checked only when expectedHash is given, as for the channel manifest. Release
    /// manifests fetched by version are checked only for schema and a matching PackVersion.
    /// </summary>
    private async Task<PackManifest> DownloadManifestAsync(string remotePath, string? expectedHash, string expectedPackVersion, CancellationToken cancellationToken)
    {
        var temporary = Path.Combine(_paths.Downloads, "manifest-" + Guid.NewGuid().ToString("N") + ".part");
        try
        {
            await _repository.DownloadAsync(remotePath, temporary,
                progress: TransferProgress, cancellationToken: cancellationToken);
            if (expectedHash is not null)
            {
                var actual = await Hashing.Sha256FileAsync(temporary, cancellationToken);
                if (!Hashing.FixedTimeEqualsHex(expectedHash, actual))
                {
                    throw new InvalidDataException("Manifest-Hash stimmt nicht mit dem Kanal überein.");
                }
            }

            var manifest = await JsonFiles.ReadAsync<PackManifest>(temporary, cancellationToken);
            JsonFiles.ValidateKnownSchema(manifest);
            if (!string.Equals(manifest.PackVersion, expectedPackVersion, StringComparison.Ordinal))
            {
                throw new InvalidDataException("Manifest liegt nicht unter seiner angegebenen Packversion.");
            }

            var cachePath = ManifestCachePath(manifest.PackVersion);
            // Moving into the cache replaces any existing entry for that version. After the move,
            // the finally block finds no temporary file to delete.
            File.Move(temporary, cachePath, true);
            return manifest;
        }
        finally
        {
            if (File.Exists(temporary))
            {
                File.Delete(temporary);
            }
        }
    }

    /// <summary>
    /// A cache hit needs a matching hash, a valid schema and the same pack version. Cancellation is
    /// rethrown; other errors are logged and fall through to a fresh download.
    /// </summary>
    private async Task<PackManifest> LoadManifestForChannelAsync(ChannelDocument channel, CancellationToken cancellationToken)
    {
        var cachePath = ManifestCachePath(channel.PackVersion);
        if (File.Exists(cachePath))
        {
            try
            {
                var actual = await Hashing.Sha256FileAsync(cachePath, cancellationToken);
                if (Hashing.FixedTimeEqualsHex(channel.ManifestSha256, actual))
                {
                    var cached = await JsonFiles.ReadAsync<PackManifest>(cachePath, cancellationToken);
                    JsonFiles.ValidateKnownSchema(cached);
                    if (string.Equals(cached.PackVersion, channel.PackVersion, StringComparison.Ordinal))
                    {
                        _log.Write("Verifiziertes Manifest aus lokalem Cache verwendet: Pack " + cached.PackVersion + ".");
                        return cached;
                    }
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                _log.Write("Manifestcache für Pack " + channel.PackVersion + " ist nicht nutzbar: " + ex.Message);
            }
        }

        return await DownloadManifestAsync(channel.ManifestPath, channel.ManifestSha256, channel.PackVersion,
            cancellationToken);
    }

    /// <summary>
    /// The file name comes from Hashing.Sha256Bytes of the UTF-8 version text, so the version
    /// string never becomes part of a path and the same version always maps to the same file.
    /// </summary>
    private string ManifestCachePath(string version)
    {
        var fileName = Hashing.Sha256Bytes(Encoding.UTF8.GetBytes(version)) + ".json";
        return Path.Combine(_paths.Cache, "manifest-" + fileName);
    }

    /// <summary>
    /// Returns null for a missing, unreadable or schema-invalid file. Every exception is swallowed,
    /// so callers treat null as not usable.
    /// </summary>
    private static T? TryReadKnown<T>(string path) where T : class
    {
        try
        {
            if (!File.Exists(path))
            {
                return null;
            }

            var value = JsonFiles.Read<T>(path);
            JsonFiles.ValidateKnownSchema(value);
            return value;
        }
        catch
        {
            return null;
        }
    }

    public async Task RepairAsync(CancellationToken cancellationToken = default)
    {
        var current = Current ?? await RefreshAsync(cancellationToken);
        if (current.Manifest is null)
        {
            throw new InvalidOperationException("Ohne zwischengespeichertes Manifest ist keine Reparatur möglich.");
        }
        // Unlike the snapshot health, this compares the profile files with the manifest, using the
        // recorded version and managed paths.
        var result = await InstallationVerifier.VerifyAsync(
            _paths.Profile,
            current.Manifest,
            current.State.InstalledPackVersion,
            current.State.ManagedPaths,
            cancellationToken: cancellationToken);
        if (result.Health == InstallationHealth.Complete)
        {
            _log.Write("Prüfung abgeschlossen: Das installierte Pack ist vollständig.");
            return;
        }
        // Only the Damaged state is repaired in place. Other states need the journaled update
        // path instead of mixing files from different versions.
        if (result.Health != InstallationHealth.Damaged)
        {
            throw new InvalidOperationException("Diese Installation benötigt ein reguläres Update; eine unjournalisierte Versionsmischung wird verweigert.");
        }

        await _installer.RepairAsync(current.Manifest, result, TransferProgress, cancellationToken);
    }

    /// <summary>
    /// Delegates directly. Current is left unchanged, so it reflects the pre-rollback state until
    /// the next refresh.
    /// </summary>
    public Task RollbackAsync(CancellationToken cancellationToken = default)
        => _installer.RollbackAsync(cancellationToken);

    /// <summary>
    /// Joining requires a complete install, an exact jar, a new enough launcher and connection
    /// data. Without join, it launches the installed pack even when that is not the latest version,
    /// with no connection.
    /// </summary>
    public async Task StartPackAsync(
        bool join, GamePerformanceSettings performance, CancellationToken cancellationToken = default)
    {
        // Checked before any refresh, and it also counts game processes not started here.
        if (IsGameRunning)
        {
            throw new InvalidOperationException("Project Zomboid läuft bereits.");
        }

        var current = Current ?? await RefreshAsync(cancellationToken);
        var game = current.Game
            ?? throw new InvalidOperationException("Project Zomboid wurde über Steam App 108600 nicht gefunden.");

        if (join)
        {
            // This health comes from the recorded version only. Complete implies the snapshot
            // manifest is non-null, because Verification is only set when a manifest exists.
            if (current.Verification?.Health != InstallationHealth.Complete)
            {
                throw new InvalidOperationException("Direktbeitritt blockiert: Das isolierte Modpack ist nicht vollständig und aktuell.");
            }
            if (!current.ExactGameBuild)
            {
                throw new InvalidOperationException("Direktbeitritt blockiert: Der lokale PZ-JAR entspricht nicht exakt dem Serverrelease.");
            }
            if (current.Channel?.MinimumLauncherBuild > SelfUpdateService.CurrentLauncherBuild)
            {
                throw new InvalidOperationException("Direktbeitritt blockiert: Der Launcher muss zuerst aktualisiert werden.");
            }
            if (current.Connection is null)
            {
                throw new InvalidOperationException("Verbindungsdaten sind nicht verfügbar.");
            }
            // The with-expression makes a copy carrying the probed host, possibly the LAN
            // fallback, and leaves the snapshot's connection unchanged.
            var resolvedConnection = current.Connection with
            {
                PublicHost = current.ResolvedServerHost ?? current.Connection.PublicHost
            };
            await LaunchAsync(game, current.Manifest, performance, resolvedConnection, cancellationToken);
            return;
        }

        var version = current.State.InstalledPackVersion
                      ?? throw new InvalidOperationException("Packstart blockiert: Es ist kein isoliertes Modpack installiert.");
        // The snapshot manifest is used only if it matches the installed version. Otherwise the
        // cached manifest for that version is used, and a download is tried only when the snapshot
        // was online.
        var manifest = current.Manifest is not null
                       && string.Equals(current.Manifest.PackVersion, version, StringComparison.Ordinal)
            ? current.Manifest
            : TryReadKnown<PackManifest>(ManifestCachePath(version));
        if (manifest is null && current.OnlineMetadata)
        {
            try
            {
                manifest = await DownloadManifestAsync(
                    $"releases/{version}/manifest.json", expectedHash: null, version, cancellationToken);
            }
            catch (Exception ex)
            {
                _log.Write("Manifest des installierten Packs " + version + " konnte nicht nachgeladen werden: " + ex.Message);
            }
        }
        if (manifest is null || !string.Equals(manifest.PackVersion, version, StringComparison.Ordinal))
        {
            throw new InvalidOperationException("Packstart blockiert: Das Manifest des installierten Packs fehlt im lokalen Cache.");
        }
        await LaunchAsync(game, manifest, performance, connection: null, cancellationToken);
    }

    public void StartLocal() => ProjectZomboidLauncher.StartLocal();

    private async Task LaunchAsync(ProjectZomboidInstallation game, PackManifest manifest, GamePerformanceSettings performance, ConnectionDocument? connection, CancellationToken cancellationToken)
    {
        // A null session means nothing was started, so no state changes and no event is raised.
        var session = await _startPack(game, _paths, manifest, performance, connection, cancellationToken);
        if (session is null)
        {
            return;
        }

        _activeGameSession = session;
        LastGameLogPath = session.LogPath;
        _log.Write($"Project Zomboid wurde über java.exe gestartet (PID {session.ProcessId}, Pack {manifest.PackVersion}).");
        GameProcessChanged?.Invoke(this,
            new GameProcessChangedEventArgs(true, session.LogPath, null, "Spiel läuft"));
        // Monitoring runs in the background without being awaited; it catches its own exceptions.
        _ = ObserveGameSessionAsync(session);
    }

    /// <summary>
    /// exitCode stays null if awaiting Completion throws, and the finally block raises the exit
    /// event in every case. ReferenceEquals keeps a newer session from being cleared when an older
    /// one ends.
    /// </summary>
    private async Task ObserveGameSessionAsync(GameProcessSession session)
    {
        int? exitCode = null;
        try
        {
            exitCode = await session.Completion;
        }
        catch (Exception ex)
        {
            _log.Write("PZ-Prozessüberwachung fehlgeschlagen: " + ex.Message);
        }
        finally
        {
            if (ReferenceEquals(_activeGameSession, session))
            {
                _activeGameSession = null;
            }
            var result = exitCode is null ? "Spielstatus unbekannt" : $"Spiel beendet (Exitcode {exitCode})";
            GameProcessChanged?.Invoke(this,
                new GameProcessChangedEventArgs(false, session.LogPath, exitCode, result));
        }
    }

    /// <summary>
    /// Builds the zip in a staging directory and a temporary file beside the destination, then
    /// moves it over the destination, so a failed export leaves no partial archive there. The
    /// finally block removes both.
    /// </summary>
    public async Task ExportDiagnosticsAsync(string destination, CancellationToken cancellationToken = default)
    {
        var staging = Path.Combine(_paths.Staging, "diagnostics-" + Guid.NewGuid().ToString("N"));
        var temporaryArchive = Path.GetFullPath(destination) + ".tmp-" + Guid.NewGuid().ToString("N");
        Directory.CreateDirectory(staging);
        try
        {
            // Only the state file and the cached channel are included; connection.json and the
            // manifests are not.
            foreach (var file in new[] { _paths.StateFile, Path.Combine(_paths.Cache, "latest.json") }.Where(File.Exists))
            {
                File.Copy(file, Path.Combine(staging, Path.GetFileName(file)), true);
            }

            var logDirectory = Path.Combine(staging, "logs");
            Directory.CreateDirectory(logDirectory);
            // The five most recently written .log files are passed through AppLog.Redact and
            // written as UTF-8 without a byte order mark.
            foreach (var log in Directory.EnumerateFiles(_paths.Logs, "*.log")
                         .OrderByDescending(File.GetLastWriteTimeUtc).Take(5))
            {
                var text = await File.ReadAllTextAsync(log, cancellationToken);
                await File.WriteAllTextAsync(Path.Combine(logDirectory, Path.GetFileName(log)), AppLog.Redact(text),
                    new UTF8Encoding(false), cancellationToken);
            }

            // Zip creation is synchronous, so it runs on the thread pool. The token only prevents
            // it from starting, not an archive already in progress.
            await Task.Run(() =>
            {
                ZipFile.CreateFromDirectory(staging, temporaryArchive,
                    CompressionLevel.Optimal, includeBaseDirectory: false);
            }, cancellationToken);
            File.Move(temporaryArchive, destination, true);
        }
        finally
        {
            if (Directory.Exists(staging)) Directory.Delete(staging, true);
            if (File.Exists(temporaryArchive)) File.Delete(temporaryArchive);
        }
    }
}
