/*
 * Defines two immutable data carriers. One is event arguments that describe a game process's
 * running state, log path, exit code and status text. The other is a record that bundles channel,
 * connection, manifest, installation, reachability, verification and disk-space facts into one
 * snapshot.
 */
using Launcher.Core.Contracts;
using Launcher.Core.Installation;
using Launcher.Core.Steam;

namespace Launcher.App.Services;

public sealed class GameProcessChangedEventArgs : EventArgs
{
    public GameProcessChangedEventArgs(
        bool isRunning,
        string logPath,
        int? exitCode,
        string status)
    {
        IsRunning = isRunning;
        LogPath = logPath;
        ExitCode = exitCode;
        Status = status;
    }

    public bool IsRunning { get; }
    public string LogPath { get; }
    /// <summary>
    /// The exit code is nullable, so an absent code stays distinct from a zero exit code.
    /// </summary>
    public int? ExitCode { get; }
    public string Status { get; }
}

public sealed record LauncherSnapshot(
    ChannelDocument Channel,
    ConnectionDocument Connection,
    PackManifest Manifest,
    ProjectZomboidInstallation Game,
    bool ExactGameBuild,
    bool ServerReachable,
    string ResolvedServerHost,
    bool OnlineMetadata,
    LauncherState State,
    VerificationResult Verification,
    long? RequiredDownloadBytes,
    long FreeBytes);
