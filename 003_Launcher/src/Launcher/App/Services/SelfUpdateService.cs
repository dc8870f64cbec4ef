using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using Launcher.App.ViewModels;
using Launcher.Core.Contracts;
using Launcher.Core.IO;
using Launcher.Core.Transport;

namespace Launcher.App.Services;

/// <summary>
/// Looks for a newer signed launcher build and hands it to the updater helper, which replaces this
/// program once it has exited. The helper verifies the signatures; this side only fetches.
/// </summary>
public sealed class SelfUpdateService : ISelfUpdateService
{
    private const string HelperName = "Updater.Helper";
    private readonly LauncherPaths _paths;
    private readonly AppLog _log;
    private readonly IRepositoryReader _repository;
    private readonly Func<ProcessStartInfo, Process?> _startProcess;

    public SelfUpdateService(LauncherPaths paths, LauncherSettings settings, AppLog log)
        : this(paths, log,
            new ExplicitFtpsTransport(settings.FtpsHost, settings.FtpsPort, settings.FtpsRoot,
                settings.ReaderUser, settings.ReaderPassword, settings.ParallelDownloads),
            Process.Start)
    {
    }

    internal SelfUpdateService(LauncherPaths paths, AppLog log, IRepositoryReader repository, Func<ProcessStartInfo, Process?> startProcess)
    {
        _paths = paths;
        _log = log;
        _repository = repository;
        _startProcess = startProcess;
    }

    /// <summary>The "LauncherBuildNumber" metadata of this assembly, as the helper reads its own; 1 without it.</summary>
    public static long CurrentLauncherBuild { get; } =
        long.TryParse(typeof(SelfUpdateService).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(attribute => attribute.Key == "LauncherBuildNumber")?.Value,
            NumberStyles.None, CultureInfo.InvariantCulture, out var build)
            ? build
            : 1;

    public async Task<bool> TryStartUpdateAsync()
    {
        _paths.EnsureCreated();
        var folder = Path.Combine(_paths.Downloads, "launcher-update");
        Directory.CreateDirectory(folder);
        var document = Path.Combine(folder, "latest.json");
        var documentSignature = document + ".sig";
        try
        {
            await DownloadFreshAsync("launcher/latest.json", document);
            await DownloadFreshAsync("launcher/latest.json.sig", documentSignature);
        }
        catch (IOException exception)
        {
            _log.Write("Kein Launcher-Update abrufbar: " + exception.Message);
            return false;
        }

        var update = await JsonFiles.ReadAsync<LauncherUpdateDocument>(document);
        JsonFiles.ValidateKnownSchema(update);
        var state = File.Exists(_paths.StateFile) ? JsonFiles.Read<LauncherState>(_paths.StateFile) : new LauncherState();
        if (update.BuildNumber <= Math.Max(CurrentLauncherBuild, state.HighestLauncherBuild))
        {
            _log.Write($"Launcher ist aktuell (Build {CurrentLauncherBuild}).");
            return false;
        }

        var package = await VerifiedDownload.GetAsync(_repository, update.PackagePath, folder, update.Size, update.Sha256);
        var packageSignature = Path.Combine(folder, "package.sig");
        await DownloadFreshAsync(update.PackagePath + ".sig", packageSignature);

        // The helper runs from a copy under the temp folder, so the install folder that it replaces
        // holds no running file; the copy removes itself afterwards.
        var helperDirectory = Path.Combine(Path.GetTempPath(), "LanvaRio-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(helperDirectory);
        foreach (var file in Directory.EnumerateFiles(AppContext.BaseDirectory).Where(IsHelperFile))
            File.Copy(file, Path.Combine(helperDirectory, Path.GetFileName(file)));

        var start = new ProcessStartInfo(Path.Combine(helperDirectory, OperatingSystem.IsWindows() ? HelperName + ".exe" : HelperName))
        {
            WorkingDirectory = helperDirectory,
            UseShellExecute = false
        };
        foreach (var argument in new[]
                 {
                     "--wait-pid", Environment.ProcessId.ToString(CultureInfo.InvariantCulture),
                     "--document", document,
                     "--document-signature", documentSignature,
                     "--package", package,
                     "--package-signature", packageSignature,
                     "--install-directory", Path.GetFullPath(AppContext.BaseDirectory),
                     "--launcher-executable", Path.GetFileName(Environment.ProcessPath ?? "Launcher.exe"),
                     "--highest-build", state.HighestLauncherBuild.ToString(CultureInfo.InvariantCulture)
                 })
            start.ArgumentList.Add(argument);
        _ = _startProcess(start) ?? throw new InvalidOperationException("Der Updater konnte nicht gestartet werden.");
        _log.Write($"Launcher-Update auf Build {update.BuildNumber} ({update.Version}) wird vom Updater installiert.");
        return true;
    }

    /// <summary>The helper's program and the assemblies that it loads, which the build puts beside the launcher.</summary>
    private static bool IsHelperFile(string path)
    {
        var name = Path.GetFileName(path);
        return name == HelperName || name.StartsWith(HelperName + ".", StringComparison.Ordinal)
            || name is "Launcher.Core.dll" or "FluentFTP.dll";
    }

    /// <summary>A leftover file would be resumed as a prefix, so each fetch starts empty.</summary>
    private async Task DownloadFreshAsync(string remotePath, string localPath)
    {
        if (File.Exists(localPath)) File.Delete(localPath);
        await _repository.DownloadAsync(remotePath, localPath);
    }
}
