namespace Launcher.Core.IO;

public static class SystemResources
{
    /// <summary>The physical memory that this machine offers the process (the game's heap is sized from it).</summary>
    public static long GetTotalPhysicalMemoryBytes() => GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;
}
