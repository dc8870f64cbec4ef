using Launcher.App.Services;
using Launcher.Core.Contracts;
using Launcher.Core.Transport;

namespace Launcher.App.ViewModels;

/// <summary>
/// What the window's view model asks of the launcher's backend.
/// </summary>
public interface ILauncherCoordinator
{
    IProgress<TransferProgress>? TransferProgress { get; set; }
    event EventHandler<GameProcessChangedEventArgs>? GameProcessChanged;
    bool IsGameRunning { get; }
    string? LastGameLogPath { get; }
    Task<LauncherSnapshot> RefreshAsync(CancellationToken cancellationToken = default);
    Task UpdateAsync(CancellationToken cancellationToken = default);
    Task StartPackAsync(bool join, GamePerformanceSettings performance, CancellationToken cancellationToken = default);
    void StartLocal();
    Task RepairAsync(CancellationToken cancellationToken = default);
    Task RollbackAsync(CancellationToken cancellationToken = default);
    Task ExportDiagnosticsAsync(string destination, CancellationToken cancellationToken = default);
}

public interface ISelfUpdateService
{
    /// <summary>Whether an update process was started; the app then shuts down so that it can be replaced.</summary>
    Task<bool> TryStartUpdateAsync();
}
