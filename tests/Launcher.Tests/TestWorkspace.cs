/*
 * Builds a throwaway server source, a repository and a launcher root under one temp folder, and
 * publishes releases from that source with the real snapshot and release builders. Releases holds
 * every manifest published through PublishAsync, in order, and its count drives both version
 * numbers and the patch history handed to the builder. Sequence holds the last channel sequence
 * written. Tests edit the source through WriteSource and Write between publishes, so each publish
 * captures the current files.
 */
using Launcher.Core.Contracts;
using Launcher.Core.IO;
using Launcher.Core.Publishing;

namespace Launcher.Tests;

/// <summary>
/// A temporary folder with a server source, a repository published from it with the project's own
/// ReleaseBuilder, and a launcher root.
/// </summary>
internal sealed class TestWorkspace : IDisposable
{
    public const string JoinPassword = "join-secret-4711";
    public const string AgentPath = "mods/LOCALFIX_Velrora_InventoryTetrisPerfFix/server-agent/VelroraTetrisServerAgent.jar";
    public const string LuaPath = "mods/ModA/media/lua/a.lua";

    public TestWorkspace()
    {
        // A fresh GUID name per instance keeps tests from sharing folders.
        Root = Path.Combine(Path.GetTempPath(), "launcher-tests-" + Guid.NewGuid().ToString("N"));
        // Creating the repository folder also creates Root itself.
        Directory.CreateDirectory(Repository);
        WriteSource();
    }

    public string Root { get; }
    public string Source => Path.Combine(Root, "source");
    public string Repository => Path.Combine(Root, "repository");
    /// <summary>
    /// Returns a new LauncherPaths on each read, always rooted at the launcher folder under Root.
    /// </summary>
    public LauncherPaths Paths => new() { Root = Path.Combine(Root, "launcher") };
    public List<PackManifest> Releases { get; } = [];
    public long Sequence { get; private set; }

    public PublisherSettings Publisher => new()
    {
        ModsDirectory = Path.Combine(Source, "mods"),
        ServerIniPath = Path.Combine(Source, "server.ini"),
        SaveModsPath = Path.Combine(Source, "mods.txt"),
        ServerJarPath = Path.Combine(Source, "projectzomboid.jar"),
        ProviderSourcesPath = Path.Combine(Source, "provider-sources.json"),
        PublicHost = "127.0.0.2",
        LanFallbackHost = "127.0.0.1"
    };

    public void WriteSource(string lua = "print('v1')", string modsLine = "\\TetrisFix;\\ModA")
    {
        // The default Mods line matches the order in mods.txt; passing another modsLine lets a
        // test make the two disagree. The join password is written as the server password.
        Write("server.ini", $"# test server\nMods={modsLine}\nMap=Muldraugh, KY\nWorkshopItems=\nDefaultPort=16261\nUDPPort=16262\nRCONPort=27015\nPassword={JoinPassword}\n");
        Write("mods.txt", "VERSION = 1,\n\nmods\n{\n    mod = \\TetrisFix,\n    mod = \\ModA,\n}\n");
        // The mod folder name differs from its id, and the agent jar under it is the file tests
        // delete to produce a tombstone.
        Write("mods/LOCALFIX_Velrora_InventoryTetrisPerfFix/mod.info", "name=Tetris fix\nid=TetrisFix\n");
        Write("mods/LOCALFIX_Velrora_InventoryTetrisPerfFix/server-agent/VelroraTetrisServerAgent.jar", "agent bytes");
        Write("mods/ModA/mod.info", "name=Mod A\nid=ModA\n");
        Write("mods/ModA/media/lua/a.lua", lua);
        Write("projectzomboid.jar", "game jar bytes");
    }

    public void Write(string relative, string text)
    {
        var path = Path.Combine(Source, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
    }

    /// <summary>Captures the source, builds the next release and points the channel at it.</summary>
    public async Task<PackManifest> PublishAsync(long? sequence = null)
    {
        var snapshot = await SourceSnapshotBuilder.CaptureAsync(Publisher);
        var previous = Releases.LastOrDefault();
        // Versions count up within one fixed day: the first publish is -1, the second -2.
        var version = $"2026.01.01-{Releases.Count + 1}";
        // Collects the patch releases (PackVersion unlike their bootstrap's) that share the
        // previous release's bootstrap; with no previous release it is empty. Their count and
        // summed ChangedBytes are handed to the builder.
        var since = Releases.Where(m => previous is not null && m.Bootstrap.PackVersion == previous.Bootstrap.PackVersion && m.PackVersion != m.Bootstrap.PackVersion).ToArray();
        var result = await ReleaseBuilder.BuildAsync(snapshot, version, "42.20.2", Repository, previous, since.Length, since.Sum(m => m.Patch!.ChangedBytes));
        Releases.Add(result.Manifest);
        // Without an explicit sequence the channel sequence rises by one per publish.
        await WriteChannelAsync(result.Manifest, sequence ?? Sequence + 1);
        await JsonFiles.WriteAtomicAsync(Path.Combine(Repository, "channel", "connection.json"), snapshot.Connection);
        return result.Manifest;
    }

    public async Task WriteChannelAsync(PackManifest manifest, long sequence)
    {
        Sequence = sequence;
        // The manifest file is hashed, so this has to run after BuildAsync has written it.
        var manifestPath = $"releases/{manifest.PackVersion}/manifest.json";
        await JsonFiles.WriteAtomicAsync(Path.Combine(Repository, "channel", "latest.json"), new ChannelDocument
        {
            SchemaVersion = 1,
            Sequence = sequence,
            PackVersion = manifest.PackVersion,
            ManifestPath = manifestPath,
            ManifestSha256 = await Hashing.Sha256FileAsync(Path.Combine(Repository, manifestPath)),
            MinimumLauncherBuild = 1,
            PublishedAtUtc = DateTimeOffset.UtcNow
        });
    }

    public string ProfileFile(string relative) => Path.Combine(Paths.Profile, relative);

    public void Dispose()
    {
        // An IOException during cleanup is ignored so it cannot fail a finished test.
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}
