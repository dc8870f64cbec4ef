/*
 * Backs the launcher's main window: it builds or receives a coordinator, a self-update service, a
 * log and a performance-settings store, and turns their results into bindable text, collections
 * and commands. Every user action goes through RunAsync, which lets only one action run at a time,
 * resets the transfer display and turns exceptions into the Error text. Backend calls run on the
 * thread pool through RunBackendAsync, and each returned snapshot is applied to the properties by
 * ApplySnapshot. Game-process events, log lines and transfer progress reach the UI thread through
 * Dispatch or through Progress<T>.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Windows;
using Microsoft.Win32;
using Launcher.App.Services;
using Launcher.Core.Contracts;
using Launcher.Core.Installation;
using Launcher.Core.IO;
using Launcher.Core.Transport;

namespace Launcher.App.ViewModels;

public sealed class MainViewModel : ObservableObject
{
    private readonly ILauncherCoordinator _coordinator;
    private readonly LauncherPaths _paths;
    private readonly AppLog _log;
    private readonly GamePerformanceSettingsStore _performanceStore;
    private readonly ISelfUpdateService _selfUpdate;
    private bool _busy;
    private double _progress;
    private int _selectedMemoryGiB;
    private bool _isGameRunning;
    private string? _lastGameLogPath;
    /// <summary>
    /// True while InitializePerformanceSettings runs, so that SavePerformanceSettings does not
    /// write the settings file back while it is still being loaded.
    /// </summary>
    private bool _loadingPerformance;
    /// <summary>
    /// Holds rate samples for the current action only; RunAsync resets it before each action
    /// starts.
    /// </summary>
    private readonly TransferRateTracker _transferRateTracker = new();
    private string _activity = "Launcher wird vorbereitet …";
    private string _serverStatus = "Wird geprüft";
    private string _installedVersion = "Nicht installiert";
    private string _publishedVersion = "Nicht geladen";
    private string _gamePath = "Steam-Installation wird gesucht";
    private string _gameBuild = "Unbekannt";
    private string _health = "Wird geprüft";
    private string _downloadSize = "–";
    private string _freeSpace = "–";
    private string _transferAmount = "Übertragen: –";
    private string _transferSpeed = "Downloadrate: –";
    private string _transferEta = "Restzeit: –";
    private string _error = string.Empty;
    private GamePerformanceSettings _performanceSettings = new();
    private CpuSelectionOption _selectedCpuOption = new("Automatisch", null);
    private string _gameProcessStatus = "Nicht gestartet";

    /// <summary>
    /// The order matters: the paths must exist before the log and the stores use them. The settings
    /// are loaded once and shared by the coordinator and the self-update service.
    /// </summary>
    public MainViewModel()
    {
        _paths = LauncherPaths.CreateDefault();
        _paths.EnsureCreated();
        _log = new AppLog(_paths);
        var settings = SettingsLoader.Load();
        _coordinator = new LauncherCoordinator(_paths, settings, _log);
        _selfUpdate = new SelfUpdateService(_paths, settings, _log);
        _performanceStore = new GamePerformanceSettingsStore(_paths.UserSettingsFile);
        InitializePerformanceSettings();
        InitializeBindings();
    }

    /// <summary>
    /// Takes the coordinator, the self-update service and the log from the caller. Only the
    /// settings store is built here, from the given paths.
    /// </summary>
    internal MainViewModel(LauncherPaths paths, ILauncherCoordinator coordinator, ISelfUpdateService selfUpdate, AppLog log)
    {
        _paths = paths;
        _paths.EnsureCreated();
        _coordinator = coordinator;
        _selfUpdate = selfUpdate;
        _log = log;
        _performanceStore = new GamePerformanceSettingsStore(_paths.UserSettingsFile);
        InitializePerformanceSettings();
        InitializeBindings();
    }

    private void InitializeBindings()
    {
        // Progress<T> posts OnTransfer to the synchronization context captured when it is
        // constructed, so progress lands on the UI thread when the view model is built there.
        _coordinator.TransferProgress = new Progress<TransferProgress>(OnTransfer);
        _coordinator.GameProcessChanged += OnGameProcessChanged;
        // New lines go in at index 0, so the list shows the newest line first. Dispatch is needed
        // because lines may be written from backend threads.
        _log.LineWritten += line => Dispatch(() =>
        {
            Logs.Insert(0, line);
        });
        RefreshCommand = new AsyncCommand(() => RunAsync(RefreshAsync));
        // These can-execute checks are only evaluated again when the IsBusy or IsGameRunning
        // setters call Refresh.
        UpdateJoinCommand = new AsyncCommand(() => RunAsync(UpdateAndJoinAsync), () => !IsBusy && !IsGameRunning);
        StartPackCommand = new AsyncCommand(() => RunAsync(StartPackAsync), () => !IsBusy && !IsGameRunning);
        StartLocalCommand = new AsyncCommand(() => RunAsync(StartLocalAsync));
        RepairCommand = new AsyncCommand(() => RunAsync(RepairAsync));
        RollbackCommand = new AsyncCommand(() => RunAsync(RollbackAsync));
        ExportDiagnosticsCommand = new AsyncCommand(() => RunAsync(ExportDiagnosticsAsync));
        OpenProfileCommand = new RelayCommand(() => Process.Start(new ProcessStartInfo(_paths.Profile) { UseShellExecute = true }));
        OpenGameLogCommand = new RelayCommand(OpenGameLog);
    }

    public static bool IsOwnerBuild => false;

    /// <summary>
    /// Set returns true only on a real change, so the commands are refreshed only when busy state
    /// flips.
    /// </summary>
    public bool IsBusy { get => _busy; private set { if (Set(ref _busy, value)) { StartPackCommand?.Refresh(); UpdateJoinCommand?.Refresh(); } } }
    public double Progress { get => _progress; private set => Set(ref _progress, value); }
    public string Activity { get => _activity; private set => Set(ref _activity, value); }
    public string ServerStatus { get => _serverStatus; private set => Set(ref _serverStatus, value); }
    public string InstalledVersion { get => _installedVersion; private set => Set(ref _installedVersion, value); }
    public string PublishedVersion { get => _publishedVersion; private set => Set(ref _publishedVersion, value); }
    public string GamePath { get => _gamePath; private set => Set(ref _gamePath, value); }
    public string GameBuild { get => _gameBuild; private set => Set(ref _gameBuild, value); }
    public string Health { get => _health; private set => Set(ref _health, value); }
    public string DownloadSize { get => _downloadSize; private set => Set(ref _downloadSize, value); }
    public string FreeSpace { get => _freeSpace; private set => Set(ref _freeSpace, value); }
    public string TransferAmount { get => _transferAmount; private set => Set(ref _transferAmount, value); }
    public string TransferSpeed { get => _transferSpeed; private set => Set(ref _transferSpeed, value); }
    public string TransferEta { get => _transferEta; private set => Set(ref _transferEta, value); }
    /// <summary>
    /// HasError is computed from Error, so it must be raised by hand whenever Error changes.
    /// </summary>
    public string Error { get => _error; private set { Set(ref _error, value); Raise(nameof(HasError)); } }
    public bool HasError => !string.IsNullOrWhiteSpace(Error);

    public int SelectedMemoryGiB
    {
        get => _selectedMemoryGiB;
        // Saving only on a real change avoids rewriting the settings file when a binding writes
        // back the same value.
        set { if (Set(ref _selectedMemoryGiB, value)) SavePerformanceSettings(); }
    }

    public CpuSelectionOption SelectedCpuOption
    {
        get => _selectedCpuOption;
        // A null from the binding is ignored, so the property always holds an option.
        set { if (value is not null && Set(ref _selectedCpuOption, value)) SavePerformanceSettings(); }
    }

    public bool IsGameRunning
    {
        get => _isGameRunning;
        private set
        {
            if (!Set(ref _isGameRunning, value)) return;
            Raise(nameof(StartButtonText));
            StartPackCommand?.Refresh();
            UpdateJoinCommand?.Refresh();
        }
    }

    public string StartButtonText => IsGameRunning ? "Spiel läuft" : "Project Zomboid starten";
    public string GameProcessStatus { get => _gameProcessStatus; private set => Set(ref _gameProcessStatus, value); }

    public string LaunchArgumentsPreview
    {
        get
        {
            // Example: a Count of 4 and 8 GiB give " -XX:ActiveProcessorCount=4" and "-Xmx8192m".
            // With the automatic option the processor argument is left out.
            var cpuArgument = SelectedCpuOption.Count is { } count ? $" -XX:ActiveProcessorCount={count}" : string.Empty;
            return $"java.exe … -javaagent:<manifestgebundener Agent>=client … -Xmx{SelectedMemoryGiB * 1024}m{cpuArgument} … MainScreenState -cachedir=<isoliertes Profil> -modfolders mods";
        }
    }

    public IReadOnlyList<int> MemoryChoicesGiB { get; private set; } = Array.Empty<int>();
    public IReadOnlyList<CpuSelectionOption> CpuOptions { get; private set; } = Array.Empty<CpuSelectionOption>();
    public ObservableCollection<VerificationDifference> Differences { get; } = new();
    public ObservableCollection<ProviderDescriptor> Providers { get; } = new();
    public ObservableCollection<string> Logs { get; } = new();

    public AsyncCommand RefreshCommand { get; private set; } = null!;
    public AsyncCommand UpdateJoinCommand { get; private set; } = null!;
    public AsyncCommand StartPackCommand { get; private set; } = null!;
    public AsyncCommand StartLocalCommand { get; private set; } = null!;
    public AsyncCommand RepairCommand { get; private set; } = null!;
    public AsyncCommand RollbackCommand { get; private set; } = null!;
    public AsyncCommand ExportDiagnosticsCommand { get; private set; } = null!;
    public RelayCommand OpenProfileCommand { get; private set; } = null!;
    public RelayCommand OpenGameLogCommand { get; private set; } = null!;

    /// <summary>
    /// RunAsync swallows exceptions and returns at once when an action is already running. In both
    /// cases the flag stays false, so the caller learns whether the first refresh really finished.
    /// </summary>
    public async Task<bool> InitializeAsync()
    {
        var initialized = false;
        await RunAsync(async () =>
        {
            await RefreshAsync();
            initialized = true;
        });
        return initialized;
    }

    public Task CheckForSelfUpdateAsync() => RunAsync(async () =>
    {
        // When the update service reports that it started an update, the application shuts down.
        var started = !IsOwnerBuild && await RunBackendAsync(() => _selfUpdate.TryStartUpdateAsync());
        if (started)
            Application.Current?.Shutdown();
    });

    private async Task RefreshAsync()
    {
        Activity = "Server, Pack und Steam-Installation werden geprüft …";
        // The coordinator runs off the UI thread; the await resumes on the caller's context before
        // the snapshot is applied.
        ApplySnapshot(await RunBackendAsync(() => _coordinator.RefreshAsync()));
    }

    private void ApplySnapshot(LauncherSnapshot snapshot)
    {
        // The "(LAN)" label is shown only when the resolved host equals the connection's fallback
        // host.
        ServerStatus = snapshot.ServerReachable
            ? snapshot.Connection is not null && snapshot.ResolvedServerHost == snapshot.Connection.LanFallbackHost
                ? "Erreichbar (LAN)"
                : "Erreichbar"
            : "Nicht erreichbar";
        InstalledVersion = snapshot.State.InstalledPackVersion ?? "Nicht installiert";
        PublishedVersion = snapshot.Channel?.PackVersion ?? "Offline – kein Cache";
        GamePath = snapshot.Game?.InstallDirectory ?? "Steam App 108600 nicht gefunden";
        GameBuild = snapshot.Game is null
            ? "Nicht erkannt"
            : snapshot.Manifest is null
                ? $"Steam-Build {snapshot.Game.BuildId} · Releasehash offline nicht verfügbar"
                : $"Steam-Build {snapshot.Game.BuildId} · {(snapshot.ExactGameBuild ? "exakt passend" : "abweichender PZ-JAR")}";
        Health = LauncherPresentation.HealthText(snapshot.Verification?.Health, snapshot.ExactGameBuild);
        DownloadSize = snapshot.RequiredDownloadBytes.HasValue ? FormatBytes(snapshot.RequiredDownloadBytes.Value) : "–";
        FreeSpace = FormatBytes(snapshot.FreeBytes);
        // Both lists are cleared and refilled, so entries from an earlier snapshot never stay
        // behind.
        Differences.Clear();
        foreach (var difference in snapshot.Verification?.Differences ?? Array.Empty<VerificationDifference>())
            Differences.Add(difference);
        Providers.Clear();
        foreach (var provider in snapshot.Manifest?.Providers ?? Array.Empty<ProviderDescriptor>())
            Providers.Add(provider);
        IsGameRunning = _coordinator.IsGameRunning;
        _lastGameLogPath = _coordinator.LastGameLogPath;
        GameProcessStatus = IsGameRunning ? "Spiel läuft" : "Nicht gestartet";
        Activity = IsGameRunning
            ? "Spiel läuft"
            : snapshot.OnlineMetadata
                ? "Bereit"
                : "Offlinebetrieb mit lokalem Cache";
    }

    /// <summary>
    /// The coordinator is refreshed, then updated, then refreshed again, so the checks below use
    /// the state after the update. A throw here is caught by RunAsync and shown as Error.
    /// </summary>
    private async Task UpdateAndJoinAsync()
    {
        Activity = "Pack wird aktualisiert …";
        var snapshot = await RunBackendAsync(async () =>
        {
            await _coordinator.RefreshAsync();
            await _coordinator.UpdateAsync();
            return await _coordinator.RefreshAsync();
        });
        ApplySnapshot(snapshot);
        // A missing verification counts as incomplete, so the game is not started.
        if (snapshot.Verification?.Health != InstallationHealth.Complete)
        {
            throw new InvalidOperationException("Das Pack ist nach dem Update nicht vollständig.");
        }
        if (!snapshot.ExactGameBuild)
        {
            throw new InvalidOperationException("Direktbeitritt blockiert: Project-Zomboid-Build weicht ab.");
        }
        Activity = "Project Zomboid wird gestartet und verbindet …";
        var performance = CurrentPerformanceSettings();
        // Passes true, while StartPackAsync passes false to the same call.
        await RunBackendAsync(() => _coordinator.StartPackAsync(true, performance));
    }

    private async Task StartPackAsync()
    {
        var performance = CurrentPerformanceSettings();
        // Refreshes first so the start uses current coordinator state. No snapshot is applied
        // afterwards, only the Activity text.
        await RunBackendAsync(async () =>
        {
            await _coordinator.RefreshAsync();
            await _coordinator.StartPackAsync(false, performance);
        });
        Activity = "Spiel läuft";
    }

    /// <summary>
    /// Runs synchronously on the calling thread and only completes an already finished task, yet it
    /// still goes through RunAsync's busy guard.
    /// </summary>
    private Task StartLocalAsync()
    {
        _coordinator.StartLocal();
        Activity = "Lokales Zomboid über Steam gestartet";
        return Task.CompletedTask;
    }

    private async Task RepairAsync()
    {
        Activity = "Dateien werden geprüft und gezielt repariert …";
        ApplySnapshot(await RunBackendAsync(async () =>
        {
            await _coordinator.RefreshAsync();
            await _coordinator.RepairAsync();
            return await _coordinator.RefreshAsync();
        }));
    }

    /// <summary>
    /// The rollback result is not used; the following RefreshAsync reloads every displayed value,
    /// Activity included.
    /// </summary>
    private async Task RollbackAsync()
    {
        Activity = "Letzter konsistenter Stand wird wiederhergestellt …";
        await RunBackendAsync(() => _coordinator.RollbackAsync());
        await RefreshAsync();
    }

    private async Task ExportDiagnosticsAsync()
    {
        // The suggested file name uses local time down to the minute.
        var dialog = new SaveFileDialog
        {
            Filter = "ZIP-Archiv|*.zip",
            FileName = $"VelroraPZ-Diagnose-{DateTime.Now:yyyyMMdd-HHmm}.zip"
        };
        // ShowDialog returns a nullable bool, so a cancelled or closed dialog writes nothing. The
        // export is awaited on the calling context, not through RunBackendAsync.
        if (dialog.ShowDialog() == true)
            await _coordinator.ExportDiagnosticsAsync(dialog.FileName);
    }

    /// <summary>
    /// Writes backing fields directly instead of properties, so no setter saves settings or raises
    /// change events during construction.
    /// </summary>
    private void InitializePerformanceSettings()
    {
        _loadingPerformance = true;
        try
        {
            MemoryChoicesGiB = _performanceStore.AllowedMemoryChoices;
            // One automatic entry followed by one entry per processor count. Example: 4 processors
            // give Automatisch, 1, 2, 3, 4.
            CpuOptions =
            [
                new CpuSelectionOption("Automatisch", null),
                .. Enumerable.Range(1, _performanceStore.ProcessorCount)
                    .Select(count => new CpuSelectionOption(count.ToString(CultureInfo.InvariantCulture), count))
            ];
            _performanceSettings = _performanceStore.Load();
            _selectedMemoryGiB = _performanceSettings.MemoryGiB;
            // A stored count is matched to its option with Single; without a stored count the
            // first option, the automatic one, is used.
            _selectedCpuOption = _performanceSettings.CpuCount is { } cpuCount
                ? CpuOptions.Single(option => option.Count == cpuCount)
                : CpuOptions[0];
            _isGameRunning = _coordinator.IsGameRunning;
            _lastGameLogPath = _coordinator.LastGameLogPath;
            _gameProcessStatus = _isGameRunning ? "Spiel läuft" : "Nicht gestartet";
        }
        finally
        {
            _loadingPerformance = false;
        }
    }

    private void SavePerformanceSettings()
    {
        if (_loadingPerformance)
            return;
        // Stores whatever Save returns as the current settings, then raises the preview because
        // the memory or processor argument may have changed.
        _performanceSettings = _performanceStore.Save(CurrentPerformanceSettings());
        Raise(nameof(LaunchArgumentsPreview));
    }

    /// <summary>
    /// The mode is manual exactly when the chosen option has a count, so mode and count always
    /// agree.
    /// </summary>
    private GamePerformanceSettings CurrentPerformanceSettings() => new()
    {
        MemoryGiB = SelectedMemoryGiB,
        CpuMode = SelectedCpuOption.Count.HasValue ? GamePerformanceSettingsPolicy.ManualCpuMode : GamePerformanceSettingsPolicy.AutomaticCpuMode,
        CpuCount = SelectedCpuOption.Count
    };

    /// <summary>
    /// The event can be raised off the UI thread, so all property changes are dispatched.
    /// </summary>
    private void OnGameProcessChanged(object? sender, GameProcessChangedEventArgs args)
    {
        Dispatch(() =>
        {
            IsGameRunning = args.IsRunning;
            // A null log path keeps the last known path, so OpenGameLog can still find the
            // previous log.
            _lastGameLogPath = args.LogPath ?? _lastGameLogPath;
            GameProcessStatus = args.Status;
            Activity = args.Status;
        });
    }

    /// <summary>
    /// Opens the last game log if it exists, otherwise the launcher's log folder, through the
    /// shell.
    /// </summary>
    private void OpenGameLog()
    {
        var logPath = _lastGameLogPath ?? _coordinator.LastGameLogPath;
        var target = logPath is not null && File.Exists(logPath) ? logPath : _paths.Logs;
        Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
    }

    /// <summary>
    /// Returns without doing anything when another action is running. Otherwise it clears the
    /// error, progress and transfer texts, runs the action, and always clears IsBusy in finally,
    /// even after a failure.
    /// </summary>
    private async Task RunAsync(Func<Task> action)
    {
        if (IsBusy)
        { return; }
        IsBusy = true;
        Error = string.Empty;
        Progress = 0;
        _transferRateTracker.Reset();
        TransferAmount = "Übertragen: –";
        TransferSpeed = "Downloadrate: –";
        TransferEta = "Restzeit: –";
        try
        {
            await action();
        }
        catch (Exception ex)
        {
            Error = ex.Message;
            Activity = "Aktion fehlgeschlagen";
            // A journal file left behind after a failure marks the installation as needing
            // recovery.
            if (File.Exists(_paths.JournalFile))
            {
                Health = "Wiederherstellung nötig";
            }
            // Only the type name and message go to the log, not the stack trace.
            _log.Write($"{ex.GetType().Name}: {ex.Message}");
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Task.Run keeps coordinator work off the UI thread; awaiting these resumes on the caller's
    /// context.
    /// </summary>
    private static Task RunBackendAsync(Func<Task> action) => Task.Run(action);
    private static Task<T> RunBackendAsync<T>(Func<Task<T>> action) => Task.Run(action);

    private void OnTransfer(TransferProgress progress)
    {
        Activity = $"Übertragung: {Path.GetFileName(progress.Artifact)}";
        // Example: 512 of 2048 bytes gives 25. The clamp keeps the bar between 0 and 100 if the
        // reported amount is larger than the total, and an unknown or zero total shows 0.
        Progress = progress.TotalBytes is > 0
            ? Math.Clamp(progress.TransferredBytes * 100d / progress.TotalBytes.Value, 0, 100)
            : 0;
        var sample = _transferRateTracker.Add(progress);
        TransferAmount = progress.TotalBytes is > 0
            ? $"Übertragen: {FormatBytes(progress.TransferredBytes)} / {FormatBytes(progress.TotalBytes.Value)}"
            : $"Übertragen: {FormatBytes(progress.TransferredBytes)}";
        TransferSpeed = sample.BytesPerSecond is > 0d
            ? $"Downloadrate: {FormatBytes((long)sample.BytesPerSecond.Value)}/s"
            : "Downloadrate: wird ermittelt …";
        // A finished transfer shows "fertig" even when the tracker has no remaining-time estimate.
        TransferEta = progress.TotalBytes is > 0 && progress.TransferredBytes >= progress.TotalBytes.Value
            ? "Restzeit: fertig"
            : sample.Remaining is { } remaining
                ? $"Restzeit: {FormatDuration(remaining)}"
                : "Restzeit: wird ermittelt …";
    }

    /// <summary>
    /// Divides by 1024 until the value is below 1024 or the largest unit is reached. Example: 1536
    /// becomes 1.5 KiB, printed with the current culture's decimal separator. Negative values stay
    /// in bytes.
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        string[] units = ["B", "KiB", "MiB", "GiB", "TiB"];
        double value = bytes;
        var index = 0;
        while (value >= 1024 && index < units.Length - 1)
        { value /= 1024; index++; }
        return $"{value:0.##} {units[index]}";
    }

    /// <summary>
    /// Example: 90061 seconds gives "1 Tag(e) 01:01:01", 3725 seconds gives "01:02:05", and 125
    /// seconds gives "02:05".
    /// </summary>
    private static string FormatDuration(TimeSpan duration)
    {
        if (duration.TotalDays >= 1)
            return $"{Math.Floor(duration.TotalDays):0} Tag(e) {duration.Hours:00}:{duration.Minutes:00}:{duration.Seconds:00}";
        if (duration.TotalHours >= 1)
            return $"{(int)duration.TotalHours:00}:{duration.Minutes:00}:{duration.Seconds:00}";
        return $"{duration.Minutes:00}:{duration.Seconds:00}";
    }

    /// <summary>
    /// Runs the action inline when there is no application or the caller is already on the UI
    /// thread. Otherwise it blocks until the dispatcher has run it.
    /// </summary>
    private static void Dispatch(Action action)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.CheckAccess()) action();
        else dispatcher.Invoke(action);
    }

    /// <summary>
    /// A null Count stands for the automatic processor setting.
    /// </summary>
    public sealed record CpuSelectionOption(string Label, int? Count);
}
