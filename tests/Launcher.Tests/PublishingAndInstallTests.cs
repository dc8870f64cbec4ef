/*
 * Exercises publishing and installing end to end against a TestWorkspace. Each workspace test
 * captures the workspace source, builds releases into a local repository, then drives
 * InstallEngine, PatchChainResolver and InstallationVerifier on the launcher root. Later steps
 * depend on files left by earlier ones, such as the launcher state file and the journal under the
 * workspace paths. The last two tests call the version generator and retention planner with
 * in-memory values and touch no folder.
 */
using Launcher.Core.Contracts;
using Launcher.Core.Installation;
using Launcher.Core.IO;
using Launcher.Core.Publishing;
using Launcher.Core.Transport;
using Xunit;

namespace Launcher.Tests;

public sealed class PublishingAndInstallTests
{
    [Fact]
    public async Task PublishesAFirstReleaseWithBootstrapAndASecondWithPatchAndTombstones()
    {
        using var workspace = new TestWorkspace();
        var first = await workspace.PublishAsync();
        Assert.Null(first.Patch);
        // The providers found on disk together declare both mod ids; sorting removes any
        // dependence on the order of providers.
        Assert.Equal(["ModA", "TetrisFix"], first.Providers.SelectMany(provider => provider.ModIds).Order());
        // Mods keeps the order of the Mods line that WriteSource puts in server.ini, not
        // alphabetical order.
        Assert.Equal(["TetrisFix", "ModA"], first.Mods);
        // A first release with no previous one gets a bootstrap archive named after its version,
        // and every file entry's object is stored under its ObjectPath.
        Assert.True(File.Exists(Path.Combine(workspace.Repository, "bootstraps", first.PackVersion + ".zip")));
        Assert.All(first.Files, file => Assert.True(File.Exists(Path.Combine(workspace.Repository, file.ObjectPath))));

        // For the second release a.lua changes, the agent jar is removed and b.lua is added, so
        // the file count stays the same while one path disappears.
        workspace.WriteSource(lua: "print('v2')");
        File.Delete(Path.Combine(workspace.Source, TestWorkspace.AgentPath));
        workspace.Write("mods/ModA/media/lua/b.lua", "print('b')");
        var second = await workspace.PublishAsync();

        Assert.Equal(first.PackVersion, second.PreviousPackVersion);
        // The patch sits in the new release's folder and its name carries the version it applies
        // on top of.
        Assert.Equal($"releases/{second.PackVersion}/patch-from-{first.PackVersion}.zip", second.Patch!.Path);
        Assert.True(File.Exists(Path.Combine(workspace.Repository, second.Patch.Path)));
        // Only the deleted agent jar is listed as a tombstone; the changed and added files are
        // not.
        Assert.Equal([TestWorkspace.AgentPath], second.Patch.Tombstones);
        Assert.Equal(first.Files.Count, second.Files.Count);
    }

    [Fact]
    public async Task InstallsTheBootstrapThenUpdatesThroughThePatchChain()
    {
        using var workspace = new TestWorkspace();
        var first = await workspace.PublishAsync();
        var paths = workspace.Paths;
        // The last constructor argument always answers false, so nothing stops the engine midway;
        // the transport reads straight from the workspace repository folder.
        var engine = new InstallEngine(paths, new LauncherSettings(), new LocalRepositoryTransport(workspace.Repository), () => false);
        await engine.InstallBootstrapAsync(first);
        Assert.Equal("print('v1')", File.ReadAllText(workspace.ProfileFile(TestWorkspace.LuaPath)));

        workspace.WriteSource(lua: "print('v2')");
        File.Delete(Path.Combine(workspace.Source, TestWorkspace.AgentPath));
        var second = await workspace.PublishAsync();
        // The resolver loads manifests by version through the delegate, here straight from the
        // repository's release folders; with one publish after the installed release, the chain
        // holds only the second release.
        var chain = await PatchChainResolver.ResolveAsync(second, first.PackVersion,
            (version, token) => JsonFiles.ReadAsync<PackManifest>(Path.Combine(workspace.Repository, "releases", version, "manifest.json"), token));
        Assert.Equal([second.PackVersion], chain!.Select(manifest => manifest.PackVersion));
        await engine.ApplyPatchChainAsync(first, chain!);

        // The verifier checks the profile against the second manifest, using the version and
        // managed paths the engine recorded in its state file.
        var state = JsonFiles.Read<LauncherState>(paths.StateFile);
        var result = await InstallationVerifier.VerifyAsync(paths.Profile, second, state.InstalledPackVersion, state.ManagedPaths);
        Assert.Equal(InstallationHealth.Complete, result.Health);
        Assert.Equal("print('v2')", File.ReadAllText(workspace.ProfileFile(TestWorkspace.LuaPath)));
        // The patch's tombstone removed the agent jar from the profile.
        Assert.False(File.Exists(workspace.ProfileFile(TestWorkspace.AgentPath)));
    }

    [Fact]
    public async Task RecoveryRestoresTheProfileFromAJournalLeftInTheMiddleOfAnUpdate()
    {
        using var workspace = new TestWorkspace();
        var first = await workspace.PublishAsync();
        var paths = workspace.Paths;
        var repository = new LocalRepositoryTransport(workspace.Repository);
        await new InstallEngine(paths, new LauncherSettings(), repository, () => false).InstallBootstrapAsync(first);
        workspace.WriteSource(lua: "print('v2')");
        var second = await workspace.PublishAsync();

        // The "game" appears right after the rollback bundle is captured, so the update stops
        // there; a half-applied file is then written by hand, as a crash would leave it.
        var interrupted = new InstallEngine(paths, new LauncherSettings(), repository,
            () => File.Exists(paths.JournalFile) && File.ReadAllText(paths.JournalFile).Contains("RollbackCaptured"));
        // The probe turns true once the journal records the rollback capture, and the engine then
        // throws InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => interrupted.ApplyPatchChainAsync(first, [second]));
        File.WriteAllText(workspace.ProfileFile(TestWorkspace.LuaPath), "half written");

        // A fresh engine with a false probe rolls the profile back: the journal is gone, a.lua is
        // v1 again and the state still names the first release.
        await new InstallEngine(paths, new LauncherSettings(), repository, () => false).RecoverIfNeededAsync();

        Assert.False(File.Exists(paths.JournalFile));
        Assert.Equal("print('v1')", File.ReadAllText(workspace.ProfileFile(TestWorkspace.LuaPath)));
        Assert.Equal(first.PackVersion, JsonFiles.Read<LauncherState>(paths.StateFile).InstalledPackVersion);
    }

    [Fact]
    public async Task CaptureRefusesModListsInDifferentOrders()
    {
        using var workspace = new TestWorkspace();
        workspace.WriteSource(modsLine: "\\ModA;\\TetrisFix");
        // mods.txt lists TetrisFix before ModA while the Mods line now lists them the other way
        // round, so capture throws InvalidDataException, and its message must contain the checked
        // word.
        var error = await Assert.ThrowsAsync<InvalidDataException>(() => SourceSnapshotBuilder.CaptureAsync(workspace.Publisher));
        Assert.Contains("Modreihenfolge", error.Message);
    }

    [Fact]
    public void NextPackVersionCountsOnFromTheSameDay()
    {
        // For the same day the highest numeric counter is -2, the -x entry adds nothing and the -9
        // from the earlier day is ignored, so the next counter is -3; a new day with only older
        // entries starts at -1.
        Assert.Equal("2024.05.03-3", PackVersionGenerator.Next(new DateOnly(2024, 5, 3), ["2024.05.03-2", "2024.05.03-x", "2024.05.02-9"]));
        Assert.Equal("2024.05.04-1", PackVersionGenerator.Next(new DateOnly(2024, 5, 4), ["2024.05.03-2"]));
    }

    [Fact]
    public void RetentionKeepsTheNewestTenAndTheActiveChain()
    {
        // Twelve releases, one per day; each gets a distinct hash, so each has its own object and
        // bootstrap.
        var manifests = Enumerable.Range(1, 12).Select(index => Manifest($"2024.01.{index:00}-1", index)).ToList();
        // With the newest release active, the ten newest are kept and the two oldest are listed
        // for deletion, newer first, along with their two distinct objects.
        var preview = RetentionPlanner.Preview(manifests, "2024.01.12-1");
        Assert.Equal(["2024.01.02-1", "2024.01.01-1"], preview.ReleasesToDelete);
        Assert.Equal(["2024.01.02-1", "2024.01.01-1"], preview.BootstrapsToDelete);
        Assert.Equal(2, preview.ObjectsToDelete.Count);
        // An active version that is not among the manifests throws InvalidDataException.
        Assert.Throws<InvalidDataException>(() => RetentionPlanner.Preview(manifests, "2024.02.01-1"));
    }

    private static PackManifest Manifest(string version, int day)
    {
        // Hashing the day's bytes gives each manifest its own SHA-256 hex string, reused for the
        // file, for its object path (sharded by the first two hex characters) and for the
        // bootstrap.
        var hash = Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(BitConverter.GetBytes(day)));
        return new PackManifest
        {
            SchemaVersion = 1, PackVersion = version, ProjectZomboidVersion = "42.20.2", ProjectZomboidJarSha256 = hash,
            Mods = ["A"], Maps = ["M"], Providers = [new ProviderDescriptor { DirectoryName = "A", ModIds = ["A"] }],
            Files = [new FileEntry { RelativePath = "mods/A/a.lua", Size = 1, Sha256 = hash, ObjectPath = $"objects/sha256/{hash[..2]}/{hash}" }],
            Bootstrap = new BootstrapDescriptor { PackVersion = version, Path = $"bootstraps/{version}.zip", Sha256 = hash, Size = 1 },
            CreatedAtUtc = new DateTimeOffset(2024, 1, day, 0, 0, 0, TimeSpan.Zero)
        };
    }
}
