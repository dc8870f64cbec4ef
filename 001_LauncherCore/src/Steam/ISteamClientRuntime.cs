using System.Diagnostics;

namespace Launcher.Core.Steam;

/// <summary>
/// Abstraction over the Steam client process for readiness checks, starting it, and waiting.
/// </summary>
internal interface ISteamClientRuntime
{
    bool IsRunning { get; }
    bool IsReady { get; }
    void Start(ProcessStartInfo startInfo);
    Task DelayAsync(TimeSpan delay, CancellationToken cancellationToken);
}
