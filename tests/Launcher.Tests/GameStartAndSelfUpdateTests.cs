using System.Diagnostics;
using Launcher.App.Services;
using Launcher.Core.Contracts;
using Launcher.Core.Installation;
using Launcher.Core.IO;
using Launcher.Core.Steam;
using Launcher.Core.Transport;
using Xunit;

namespace Launcher.Tests;

public sealed class GameStartAndSelfUpdateTests : IDisposable
{
    private readonly TestWorkspace _workspace = new();

    public void Dispose() => _workspace.Dispose();

    [Fact]
    public async Task PackStartWritesTheSessionMarkerAndAGameLogWithoutTheJoinPassword()
    {
        var manifest = await _workspace.PublishAsync();
        var paths = _workspace.Paths;
        await new InstallEngine(paths, new LauncherSettings(), new LocalRepositoryTransport(_workspace.Repository), () => false).InstallBootstrapAsync(manifest);
        var steam = Path.Combine(_workspace.Root, "Steam");
        var game = new ProjectZomboidInstallation(steam, Path.Combine(steam, "steamapps", "common", "ProjectZomboid"), "1");
        Directory.CreateDirectory(Path.GetDirectoryName(game.JavaExecutablePath)!);
        File.WriteAllText(game.JavaExecutablePath, "");
        File.Copy(Path.Combine(_workspace.Source, "projectzomboid.jar"), game.JarPath);
        var connection = JsonFiles.Read<ConnectionDocument>(Path.Combine(_workspace.Repository, "channel", "connection.json"));
        ProcessStartInfo? requested = null;

        var session = await ProjectZomboidLauncher.StartPackAsync(game, paths, manifest, new GamePerformanceSettings(), connection,
            new ReadySteam(), startInfo =>
            {
                requested = startInfo;
                // A harmless real process stands in for the game and prints the password.
                var standIn = new ProcessStartInfo("/bin/sh") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
                standIn.ArgumentList.Add("-c");
                standIn.ArgumentList.Add($"echo joining with {TestWorkspace.JoinPassword}; sleep 1");
                return Process.Start(standIn);
            }, Path.Combine(_workspace.Root, "no-profile"), CancellationToken.None);

        Assert.True(File.Exists(paths.GameSessionFile));
        Assert.True(ProjectZomboidLauncher.IsManagedGameRunning(paths));
        Assert.Contains($"-javaagent:{_workspace.ProfileFile(TestWorkspace.AgentPath)}=client", requested!.ArgumentList);
        Assert.Equal(["+connect", "127.0.0.2:16261", "+password", TestWorkspace.JoinPassword], requested.ArgumentList.TakeLast(4));
        Assert.Equal(0, await session.Completion);
        var log = File.ReadAllText(session.LogPath);
        Assert.Contains("joining with <entfernt>", log);
        Assert.DoesNotContain(TestWorkspace.JoinPassword, log);
        Assert.False(File.Exists(paths.GameSessionFile));
    }

    [Fact]
    public async Task SelfUpdateStartsTheHelperFromAFreshFolderOnlyForANewerBuild()
    {
        var started = new List<ProcessStartInfo>();
        var service = new SelfUpdateService(_workspace.Paths, new AppLog(_workspace.Paths), new LocalRepositoryTransport(_workspace.Repository),
            start => { started.Add(start); return Process.GetCurrentProcess(); });
        Assert.False(await service.TryStartUpdateAsync());

        await PublishLauncherAsync(SelfUpdateService.CurrentLauncherBuild);
        Assert.False(await service.TryStartUpdateAsync());
        Assert.Empty(started);

        await PublishLauncherAsync(SelfUpdateService.CurrentLauncherBuild + 1);
        Assert.True(await service.TryStartUpdateAsync());

        var helper = Assert.Single(started);
        var folder = Path.GetDirectoryName(helper.FileName)!;
        try
        {
            Assert.Matches("^LanvaRio-[0-9a-f]{32}$", Path.GetFileName(folder));
            Assert.StartsWith(Path.GetFullPath(Path.GetTempPath()), folder);
            Assert.True(File.Exists(Path.Combine(folder, "Updater.Helper.dll")));
            Assert.True(File.Exists(Path.Combine(folder, "Launcher.Core.dll")));
            var arguments = helper.ArgumentList;
            string Argument(string name) => arguments[arguments.IndexOf(name) + 1];
            Assert.Equal(Environment.ProcessId.ToString(), Argument("--wait-pid"));
            Assert.Equal("launcher package", File.ReadAllText(Argument("--package")));
            Assert.Equal("package signature", File.ReadAllText(Argument("--package-signature")));
            Assert.Equal("document signature", File.ReadAllText(Argument("--document-signature")));
            Assert.Equal(SelfUpdateService.CurrentLauncherBuild + 1, JsonFiles.Read<LauncherUpdateDocument>(Argument("--document")).BuildNumber);
            Assert.Equal(Path.GetFullPath(AppContext.BaseDirectory), Argument("--install-directory"));
            Assert.Equal("0", Argument("--highest-build"));
            Assert.Contains("--launcher-executable", arguments);
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public void PerformanceStoreNormalizesAStoredValueThisMachineCannotHold()
    {
        var path = Path.Combine(_workspace.Root, "launcher-settings.json");
        File.WriteAllText(path, $"{{\"memoryGiB\": 1024, \"cpuMode\": \"manual\", \"cpuCount\": {Environment.ProcessorCount + 1}}}");
        var store = new GamePerformanceSettingsStore(path);

        var loaded = store.Load();

        Assert.Contains(loaded.MemoryGiB, store.AllowedMemoryChoices);
        Assert.Equal(GamePerformanceSettingsPolicy.AutomaticCpuMode, loaded.CpuMode);
        Assert.Null(loaded.CpuCount);
        var saved = store.Save(new GamePerformanceSettings { MemoryGiB = store.AllowedMemoryChoices[0], CpuMode = "manual", CpuCount = 1 });
        Assert.Equal(saved, JsonFiles.Read<GamePerformanceSettings>(path));
    }

    private async Task PublishLauncherAsync(long build)
    {
        var folder = Path.Combine(_workspace.Repository, "launcher");
        Directory.CreateDirectory(folder);
        var package = Path.Combine(folder, "MelnoTor-1.0.0.zip");
        File.WriteAllText(package, "launcher package");
        File.WriteAllText(package + ".sig", "package signature");
        File.WriteAllText(Path.Combine(folder, "latest.json.sig"), "document signature");
        await JsonFiles.WriteAtomicAsync(Path.Combine(folder, "latest.json"), new LauncherUpdateDocument
        {
            SchemaVersion = 1, BuildNumber = build, Version = "1.0.0", PackagePath = "launcher/MelnoTor-1.0.0.zip",
            Size = new FileInfo(package).Length, Sha256 = await Hashing.Sha256FileAsync(package),
            MinimumUpdaterBuild = 1, PublishedAtUtc = DateTimeOffset.UtcNow
        });
    }

    private sealed class ReadySteam : ISteamClientRuntime
    {
        public bool IsRunning => true;
        public bool IsReady => true;
        public void Start(ProcessStartInfo startInfo) => throw new InvalidOperationException("Steam läuft bereits.");
        public Task DelayAsync(TimeSpan delay, CancellationToken cancellationToken) => Task.CompletedTask;
    }
}
