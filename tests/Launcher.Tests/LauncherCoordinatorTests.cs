using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using Launcher.App.Services;
using Launcher.Core.Contracts;
using Launcher.Core.IO;
using Launcher.Core.Steam;
using Launcher.Core.Transport;
using Xunit;

namespace Launcher.Tests;

public sealed class LauncherCoordinatorTests : IDisposable
{
    private readonly TestWorkspace _workspace = new();
    private readonly List<(PackManifest Manifest, ConnectionDocument? Connection)> _starts = [];

    public void Dispose() => _workspace.Dispose();

    [Fact]
    public async Task RefreshReadsOnlineDocumentsThenFallsBackToTheCacheWhenOfflineOrReplayed()
    {
        var manifest = await _workspace.PublishAsync(sequence: 5);
        // Only the LAN host (127.0.0.1) answers; the public host 127.0.0.2 refuses.
        using var server = new TcpListener(IPAddress.Loopback, 0);
        server.Start();
        var port = ((IPEndPoint)server.LocalEndpoint).Port;
        await RewriteConnectionAsync(port);

        var online = await Coordinator().RefreshAsync();
        Assert.True(online.OnlineMetadata);
        Assert.Equal(manifest.PackVersion, online.Manifest.PackVersion);
        Assert.Equal(InstallationHealth.NotInstalled, online.Verification.Health);
        Assert.True(online.ServerReachable);
        Assert.Equal("127.0.0.1", online.ResolvedServerHost);
        Assert.True(online.ExactGameBuild);

        var offline = await Coordinator(new LocalRepositoryTransport(Path.Combine(_workspace.Root, "missing"))).RefreshAsync();
        Assert.False(offline.OnlineMetadata);
        Assert.Equal(manifest.PackVersion, offline.Manifest.PackVersion);

        await _workspace.WriteChannelAsync(manifest, sequence: 4);
        var replayed = await Coordinator().RefreshAsync();
        Assert.False(replayed.OnlineMetadata);
        Assert.Equal(5, replayed.Channel.Sequence);
        Assert.Equal(5, JsonFiles.Read<LauncherState>(_workspace.Paths.StateFile).LastChannelSequence);
    }

    [Fact]
    public async Task RefreshEstimatesTheBootstrapSizeWhenAManifestInTheChainIsMissing()
    {
        var first = await _workspace.PublishAsync();
        _workspace.WriteSource(lua: "v2");
        var second = await _workspace.PublishAsync();
        _workspace.WriteSource(lua: "v3");
        var third = await _workspace.PublishAsync();
        Assert.Equal(first.PackVersion, third.Bootstrap.PackVersion);
        File.Delete(Path.Combine(_workspace.Repository, "releases", second.PackVersion, "manifest.json"));

        var snapshot = await Coordinator().RefreshAsync();

        Assert.True(snapshot.OnlineMetadata);
        Assert.Equal(third.Bootstrap.Size, snapshot.RequiredDownloadBytes);
    }

    [Fact]
    public async Task UpdateInstallsTheBootstrapThenAPatchChainAndRollbackReturnsToThePreviousRelease()
    {
        var first = await _workspace.PublishAsync();
        var coordinator = Coordinator();
        await coordinator.RefreshAsync();
        await coordinator.UpdateAsync();
        Assert.Equal(InstallationHealth.Complete, (await coordinator.RefreshAsync()).Verification.Health);

        _workspace.WriteSource(lua: "print('v2')");
        var second = await _workspace.PublishAsync();
        Assert.Equal(InstallationHealth.UpdateRequired, (await coordinator.RefreshAsync()).Verification.Health);
        await coordinator.UpdateAsync();
        var updated = await coordinator.RefreshAsync();
        Assert.Equal(second.PackVersion, updated.State.InstalledPackVersion);
        Assert.Equal(InstallationHealth.Complete, updated.Verification.Health);
        Assert.Equal("print('v2')", File.ReadAllText(_workspace.ProfileFile(TestWorkspace.LuaPath)));

        await coordinator.RollbackAsync();
        Assert.Equal(first.PackVersion, JsonFiles.Read<LauncherState>(_workspace.Paths.StateFile).InstalledPackVersion);
        Assert.Equal("print('v1')", File.ReadAllText(_workspace.ProfileFile(TestWorkspace.LuaPath)));
    }

    [Fact]
    public async Task RepairRestoresADamagedFileAndRemovesAStrayOne()
    {
        await _workspace.PublishAsync();
        var coordinator = Coordinator();
        await coordinator.RefreshAsync();
        await coordinator.UpdateAsync();
        await coordinator.RefreshAsync();
        File.WriteAllText(_workspace.ProfileFile(TestWorkspace.LuaPath), "damaged");
        File.WriteAllText(_workspace.ProfileFile("mods/ModA/stray.txt"), "stray");

        await coordinator.RepairAsync();

        Assert.Equal("print('v1')", File.ReadAllText(_workspace.ProfileFile(TestWorkspace.LuaPath)));
        Assert.False(File.Exists(_workspace.ProfileFile("mods/ModA/stray.txt")));
    }

    [Fact]
    public async Task JoinIsRefusedUntilThePackIsCompleteAndAPackStartReachesTheSeamWithTheInstalledManifest()
    {
        var manifest = await _workspace.PublishAsync();
        var coordinator = Coordinator();
        await coordinator.RefreshAsync();
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => coordinator.StartPackAsync(true, new GamePerformanceSettings()));
        Assert.Contains("Direktbeitritt blockiert", refused.Message);
        Assert.Empty(_starts);

        await coordinator.UpdateAsync();
        await coordinator.RefreshAsync();
        await coordinator.StartPackAsync(false, new GamePerformanceSettings());
        await coordinator.StartPackAsync(true, new GamePerformanceSettings());

        Assert.Equal(2, _starts.Count);
        Assert.All(_starts, start => Assert.Equal(manifest.Files, start.Manifest.Files));
        Assert.Null(_starts[0].Connection);
        Assert.Equal(TestWorkspace.JoinPassword, _starts[1].Connection!.JoinPassword);
        Assert.Equal("stand-in.log", coordinator.LastGameLogPath);
    }

    [Fact]
    public async Task ExportedDiagnosticsCarryNoSecret()
    {
        var paths = _workspace.Paths;
        paths.EnsureCreated();
        File.WriteAllText(Path.Combine(paths.Logs, "launcher-20260101.log"),
            "readerPassword=hunter2 {\"joinPassword\": \"hunter3\"} ftps://pz-reader:hunter4@repository.example/\n");
        var destination = Path.Combine(_workspace.Root, "diagnostics.zip");

        await Coordinator().ExportDiagnosticsAsync(destination);

        using var archive = ZipFile.OpenRead(destination);
        var entry = archive.GetEntry("logs/launcher-20260101.log")!;
        using var reader = new StreamReader(entry.Open());
        var text = reader.ReadToEnd();
        Assert.DoesNotContain("hunter", text);
        Assert.Contains("<entfernt>", text);
    }

    private LauncherCoordinator Coordinator(IRepositoryReader? repository = null)
    {
        var game = Path.Combine(_workspace.Root, "Steam", "steamapps", "common", "ProjectZomboid");
        Directory.CreateDirectory(Path.Combine(game, "jre64", "bin"));
        File.WriteAllText(Path.Combine(game, "jre64", "bin", "java.exe"), "");
        File.Copy(Path.Combine(_workspace.Source, "projectzomboid.jar"), Path.Combine(game, "projectzomboid.jar"), true);
        var installation = new ProjectZomboidInstallation(Path.Combine(_workspace.Root, "Steam"), game, "1");
        return new LauncherCoordinator(_workspace.Paths, new LauncherSettings(), new AppLog(_workspace.Paths),
            repository ?? new LocalRepositoryTransport(_workspace.Repository), () => installation,
            (_, _, manifest, _, connection, _) =>
            {
                _starts.Add((manifest, connection));
                return Task.FromResult(new GameProcessSession(1, DateTimeOffset.UtcNow, "stand-in.log", Task.FromResult(0)));
            });
    }

    private async Task RewriteConnectionAsync(int port)
    {
        var path = Path.Combine(_workspace.Repository, "channel", "connection.json");
        var connection = JsonFiles.Read<ConnectionDocument>(path);
        File.Delete(path);
        await JsonFiles.WriteAtomicAsync(path, connection with { GamePort = port, QueryPort = port, SecondaryGamePort = port + 1 });
    }
}
