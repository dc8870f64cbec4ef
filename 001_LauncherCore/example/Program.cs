using Launcher.Core.Contracts;
using Launcher.Core.Installation;
using Launcher.Core.IO;
using Launcher.Core.Publishing;
using Launcher.Core.Transport;

// Publishes the next release of a server's source folder into a repository folder, then installs
// or updates a launcher root from it, as the publisher and the launcher do.
// Usage: SOURCE REPOSITORY LAUNCHER_ROOT; without arguments the sample beside this program and
// folders under the temp folder.
var work = Path.Combine(Path.GetTempPath(), "launcher-core-example");
var source = Path.GetFullPath(args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "sample"));
var repository = Path.GetFullPath(args.Length > 1 ? args[1] : Path.Combine(work, "repository"));
var launcherRoot = Path.GetFullPath(args.Length > 2 ? args[2] : Path.Combine(work, "launcher"));
Console.WriteLine($"Quelle: {source}\nRepository: {repository}\nLauncher: {launcherRoot}");

// 1. Capture the source and build the next release.
var publisher = new PublisherSettings
{
    ModsDirectory = Path.Combine(source, "mods"),
    ServerIniPath = Path.Combine(source, "server.ini"),
    SaveModsPath = Path.Combine(source, "mods.txt"),
    ServerJarPath = Path.Combine(source, "projectzomboid.jar"),
    ProviderSourcesPath = Path.Combine(source, "provider-sources.json"),
    OutputDirectory = repository,
    PublicHost = "127.0.0.1",
    LanFallbackHost = "localhost"
};
var manifests = await ReadReleasesAsync(repository);
var previous = manifests.MaxBy(manifest => manifest.CreatedAtUtc);
var sinceBootstrap = previous is null
    ? []
    : manifests.Where(manifest => manifest.Bootstrap.PackVersion == previous.Bootstrap.PackVersion && manifest.PackVersion != manifest.Bootstrap.PackVersion).ToArray();
var snapshot = await SourceSnapshotBuilder.CaptureAsync(publisher);
var version = PackVersionGenerator.Next(DateOnly.FromDateTime(DateTime.Now), manifests.Select(manifest => manifest.PackVersion));
var release = await ReleaseBuilder.BuildAsync(snapshot, version, publisher.ProjectZomboidVersion, repository, previous,
    sinceBootstrap.Length, sinceBootstrap.Sum(manifest => manifest.Patch?.ChangedBytes ?? 0));
var channelPath = Path.Combine(repository, "channel", "latest.json");
var lastSequence = File.Exists(channelPath) ? JsonFiles.Read<ChannelDocument>(channelPath).Sequence : 0;
await JsonFiles.WriteAtomicAsync(channelPath, new ChannelDocument
{
    SchemaVersion = SchemaVersions.Channel,
    Sequence = lastSequence + 1,
    PackVersion = version,
    ManifestPath = $"releases/{version}/manifest.json",
    ManifestSha256 = await Hashing.Sha256FileAsync(release.ManifestPath),
    MinimumLauncherBuild = publisher.MinimumLauncherBuild,
    PublishedAtUtc = DateTimeOffset.UtcNow
});
await JsonFiles.WriteAtomicAsync(Path.Combine(repository, "channel", "connection.json"), snapshot.Connection);
var target = release.Manifest;
Console.WriteLine($"Release {version} veröffentlicht: {target.Files.Count} Dateien, {release.NewObjectPaths.Count} neue Objekte, "
    + (target.Patch is null ? "kein Patch" : $"Patch von {target.Patch.FromPackVersion} ({target.Patch.Size} Bytes)")
    + $", Bootstrap {target.Bootstrap.PackVersion}.");

// 2. Install or update the launcher root from the repository.
var paths = new LauncherPaths { Root = launcherRoot };
var transport = new LocalRepositoryTransport(repository);
var engine = new InstallEngine(paths, new LauncherSettings(), transport);
await engine.RecoverIfNeededAsync();
Task<PackManifest> LoadManifestAsync(string packVersion, CancellationToken cancellationToken)
    => JsonFiles.ReadAsync<PackManifest>(Path.Combine(repository, "releases", packVersion, "manifest.json"), cancellationToken);
var installed = ReadState(paths).InstalledPackVersion;
if (installed is null)
{
    var bootstrap = await LoadManifestAsync(target.Bootstrap.PackVersion, default);
    await engine.InstallBootstrapAsync(bootstrap);
    installed = bootstrap.PackVersion;
    Console.WriteLine($"Bootstrap {installed} installiert.");
}

if (installed != target.PackVersion)
{
    var chain = await PatchChainResolver.ResolveAsync(target, installed, LoadManifestAsync)
        ?? throw new InvalidDataException($"Von {installed} zu {target.PackVersion} führt keine Patchkette.");
    await engine.ApplyPatchChainAsync(await LoadManifestAsync(installed, default), chain);
    Console.WriteLine($"Patchkette {string.Join(" → ", chain.Select(manifest => manifest.PackVersion))} angewandt.");
}

// 3. What is installed, and what retention would remove.
var state = ReadState(paths);
var verification = await InstallationVerifier.VerifyAsync(paths.Profile, target, state.InstalledPackVersion, state.ManagedPaths);
Console.WriteLine($"Installiert: {state.InstalledPackVersion}, Zustand: {verification.Health}, Abweichungen: {verification.Differences.Count}.");
manifests.Add(target);
var retention = RetentionPlanner.Preview(manifests, target.PackVersion);
Console.WriteLine($"Aufbewahrung: {retention.ReleasesToDelete.Count} Releases, {retention.BootstrapsToDelete.Count} Bootstraps, "
    + $"{retention.ObjectsToDelete.Count} Objekte würden gelöscht.");
return 0;

static LauncherState ReadState(LauncherPaths paths)
    => File.Exists(paths.StateFile) ? JsonFiles.Read<LauncherState>(paths.StateFile) : new LauncherState();

static async Task<List<PackManifest>> ReadReleasesAsync(string repository)
{
    var releases = Path.Combine(repository, "releases");
    var manifests = new List<PackManifest>();
    if (!Directory.Exists(releases)) return manifests;
    // Unfinished builds sit in hidden ".build-…" folders without a valid version name.
    foreach (var directory in Directory.EnumerateDirectories(releases).Where(path => DocumentValidation.IsValidPackVersion(Path.GetFileName(path))))
        manifests.Add(await JsonFiles.ReadAsync<PackManifest>(Path.Combine(directory, "manifest.json")));
    return manifests;
}
