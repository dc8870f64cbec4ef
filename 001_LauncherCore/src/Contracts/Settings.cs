/*
 * Holds launcher, game-performance and publisher settings as immutable records with built-in
 * defaults. Game-performance choices are checked against the machine's physical RAM and processor
 * count, and invalid ones are replaced with allowed values instead of being rejected.
 */
using System.IO;

namespace Launcher.Core.Contracts;

/// <summary>Unveränderlicher Online-Pack-Repositoryverweis.</summary>
public sealed record LauncherSettings
{
    public string FtpsHost { get; init; } = "packs.example";
    public int FtpsPort { get; init; } = 21;
    public string FtpsRoot { get; init; } = "/";
    public string ReaderUser { get; init; } = "pz-reader";
    public string ReaderPassword { get; init; } = "CHANGE-ME-IN-RELEASE-BUILD";
    public int ParallelDownloads { get; init; } = 30;
    /// <summary>
    /// 30 × 1024³ bytes, that is 30 GiB of total expanded archive content.
    /// </summary>
    public long MaximumArchiveExpandedBytes { get; init; } = 30L * 1024 * 1024 * 1024;
    public int MaximumArchiveEntries { get; init; } = 200_000;
}

public sealed record GamePerformanceSettings
{
    /// <summary>
    /// Normalize keeps this value only when it is among the allowed memory choices.
    /// </summary>
    public int MemoryGiB { get; init; } = 16;
    public string CpuMode { get; init; } = GamePerformanceSettingsPolicy.AutomaticCpuMode;
    /// <summary>
    /// Kept only when CpuMode is manual; Normalize sets it to null in automatic mode.
    /// </summary>
    public int? CpuCount { get; init; }
}

public static class GamePerformanceSettingsPolicy
{
    public const string AutomaticCpuMode = "auto";
    public const string ManualCpuMode = "manual";
    public static IReadOnlyList<int> MemoryChoicesGiB { get; } = [4, 6, 8, 12, 16, 24, 32];

    /// <summary>
    /// Integer division rounds the RAM down to whole GiB, and 4 GiB stay reserved for the system.
    /// For example, a 16 GiB machine gives a limit of 12 and choices [4, 6, 8, 12]; 7.9 GiB rounds
    /// down to 7, leaving a limit of 3 and no choices.
    /// </summary>
    public static IReadOnlyList<int> AllowedMemoryChoices(long totalPhysicalMemoryBytes)
    {
        if (totalPhysicalMemoryBytes <= 0) throw new ArgumentOutOfRangeException(nameof(totalPhysicalMemoryBytes));
        var totalGiB = totalPhysicalMemoryBytes / (1024L * 1024 * 1024);
        return MemoryChoicesGiB.Where(value => value <= totalGiB - 4).ToArray();
    }

    public static GamePerformanceSettings Normalize(GamePerformanceSettings value,
        long totalPhysicalMemoryBytes, int processorCount)
    {
        if (processorCount < 1) throw new ArgumentOutOfRangeException(nameof(processorCount));
        var choices = AllowedMemoryChoices(totalPhysicalMemoryBytes);
        // An empty list means less than 8 whole GiB of RAM, because the smallest choice of 4 plus
        // the 4 GiB reserve needs 8.
        if (choices.Count == 0) throw new InvalidOperationException(
            "Project Zomboid benötigt mindestens 8 GiB physischen RAM, damit 4 GiB für Windows reserviert bleiben.");
        // A null settings value is treated as the defaults.
        value ??= new();
        // Prefers 16 GiB when it is allowed, otherwise the largest allowed choice; on a 16 GiB
        // machine that is 12.
        var fallback = choices.Contains(16) ? 16 : choices[^1];
        var memory = choices.Contains(value.MemoryGiB) ? value.MemoryGiB : fallback;
        // Any mode other than the exact, case-sensitive "manual", or a CPU count outside
        // 1..processorCount, falls back to automatic. For example, manual with 12 CPUs on an
        // 8-core machine becomes auto with a null count.
        var badManual = !string.Equals(value.CpuMode, ManualCpuMode, StringComparison.Ordinal)
            || value.CpuCount is null or < 1 || value.CpuCount > processorCount;
        return badManual
            ? new() { MemoryGiB = memory, CpuMode = AutomaticCpuMode, CpuCount = null }
            : new() { MemoryGiB = memory, CpuMode = ManualCpuMode, CpuCount = value.CpuCount };
    }
}

/// <summary>Nicht versionierte Publisher-Konfiguration außerhalb des Arbeitsbaums.</summary>
public sealed record PublisherSettings
{
    public string ModsDirectory { get; init; } = @"C:\Users\velrora\Zomboid\mods";
    public string ServerIniPath { get; init; } = @"C:\Users\velrora\Zomboid\Server\VelroraKatana.ini";
    public string SaveModsPath { get; init; } = @"C:\Users\velrora\Zomboid\Saves\Multiplayer\VelroraKatana\mods.txt";
    public string ServerJarPath { get; init; } = @"D:\PZServer\server\java\projectzomboid.jar";
    /// <summary>
    /// This and OutputDirectory sit in a publisher folder under the same MelnoTor folder the
    /// launcher uses by default.
    /// </summary>
    public string ProviderSourcesPath { get; init; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "MelnoTor", "publisher", "provider-sources.json");
    public string ProjectZomboidVersion { get; init; } = "42.20.2";
    public string OutputDirectory { get; init; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "MelnoTor", "publisher", "repository");
    public string FtpsHost { get; init; } = "packs.example";
    public int FtpsPort { get; init; } = 21;
    public string PublisherUser { get; init; } = "pz-publisher";
    public string PublisherPassword { get; init; } = "SET-BEFORE-PRODUCTION";
    public int ParallelUploads { get; init; } = 4;
    public long MinimumLauncherBuild { get; init; } = 1;
    /// <summary>Game server host written into the connection document.</summary>
    public string PublicHost { get; init; } = "game-server.example";
    /// <summary>LAN host that the launcher probes when the public one does not answer.</summary>
    public string? LanFallbackHost { get; init; } = "192.168.2.176";
}
