using Launcher.Core.Contracts;
using Launcher.Core.IO;

namespace Launcher.Core.Steam;

/// <summary>
/// Revalidated process-launch arguments.
/// </summary>
public sealed record ValidatedPzLaunch(
    string JavaExecutablePath,
    string AgentPath,
    GamePerformanceSettings Performance);

/// <summary>
/// Lightweight, non-modal owner token returned by the confirmed visible launch.
/// <see cref="Completion"/> lets the caller observe the existing process without
/// coupling the lifecycle to a modal controller.
/// </summary>
public sealed class GameProcessSession
{
    internal GameProcessSession(int processId, DateTimeOffset startedAtUtc, string logPath, Task<int> completion)
    {
        ProcessId = processId;
        StartedAtUtc = startedAtUtc;
        LogPath = logPath;
        Completion = completion;
    }

    public int ProcessId { get; }
    public DateTimeOffset StartedAtUtc { get; }
    public string LogPath { get; }
    public Task<int> Completion { get; }
    /// <summary>
    /// True until the process-completion task finishes, whether it succeeds, faults or is
    /// cancelled.
    /// </summary>
    public bool IsRunning => !Completion.IsCompleted;
}

/// <summary>
/// Holds the same identity fields as a session, without the completion task.
/// </summary>
internal sealed record GameSessionMarker
{
    public required int ProcessId { get; init; }
    public required DateTimeOffset StartedAtUtc { get; init; }
    public required string LogPath { get; init; }
}
