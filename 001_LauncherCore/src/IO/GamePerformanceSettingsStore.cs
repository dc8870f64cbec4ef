using Launcher.Core.Contracts;

namespace Launcher.Core.IO;

/// <summary>
/// The user's memory and CPU choice for the game, always normalized to what this machine can hold.
/// </summary>
public sealed class GamePerformanceSettingsStore
{
    private readonly string path;

    public GamePerformanceSettingsStore(string path) => this.path = path;

    public IReadOnlyList<int> AllowedMemoryChoices => GamePerformanceSettingsPolicy.AllowedMemoryChoices(SystemResources.GetTotalPhysicalMemoryBytes());
    public int ProcessorCount => Environment.ProcessorCount;

    public GamePerformanceSettings Load()
        => Normalize(File.Exists(path) ? JsonFiles.Read<GamePerformanceSettings>(path) : new GamePerformanceSettings());

    public GamePerformanceSettings Save(GamePerformanceSettings settings)
    {
        var normalized = Normalize(settings);
        // Run off the caller's context: Save is called from the UI thread, which must not wait on
        // continuations that need that same thread.
        Task.Run(() => JsonFiles.WriteAtomicAsync(path, normalized)).GetAwaiter().GetResult();
        return normalized;
    }

    private GamePerformanceSettings Normalize(GamePerformanceSettings value)
        => GamePerformanceSettingsPolicy.Normalize(value, SystemResources.GetTotalPhysicalMemoryBytes(), ProcessorCount);
}
