using System.Collections.Generic;

namespace Launcher.Core.Contracts;

/// <summary>
/// Persistent installation state. Holds everything required to resume an enrollment
/// after a crash, to avoid reusing a replayed channel sequence, and to prune only
/// paths the launcher owns.
/// </summary>
public sealed record LauncherState
{
    /// <summary>Schema version; 1 for this shape.</summary>
    public int SchemaVersion { get; init; } = SchemaVersions.LocalState;

    /// <summary>Pack version currently active, or <c>null</c> before the first apply.</summary>
    public string? InstalledPackVersion { get; init; }

    /// <summary>Highest channel sequence ever accepted; never moves backward.</summary>
    public long LastChannelSequence { get; init; }

    /// <summary>Highest launcher build ever accepted; never moves backward.</summary>
    public long HighestLauncherBuild { get; init; }

    /// <summary>Relative paths under the managed cache that belong to the active pack.</summary>
    public IReadOnlyList<string> ManagedPaths { get; init; } = Array.Empty<string>();

    /// <summary>Last successful activation or verification time in UTC.</summary>
    public DateTimeOffset? LastVerifiedAtUtc { get; init; }
}
