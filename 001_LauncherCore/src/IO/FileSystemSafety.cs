namespace Launcher.Core.IO;

/// <summary>
/// Refuses links (symlinks, junctions) where the launcher deletes, copies or starts files, so that
/// a link cannot redirect those writes to another place.
/// </summary>
public static class FileSystemSafety
{
    /// <summary>An existing file or folder that is, or holds anywhere below it, a reparse point is refused.</summary>
    public static void RejectReparsePoints(string path)
    {
        FileSystemInfo info = Directory.Exists(path) ? new DirectoryInfo(path) : new FileInfo(path);
        if (!info.Exists) return;
        RejectReparsePoint(info);
        if (info is not DirectoryInfo directory) return;
        var options = new EnumerationOptions { RecurseSubdirectories = true, AttributesToSkip = 0, IgnoreInaccessible = false };
        foreach (var entry in directory.EnumerateFileSystemInfos("*", options))
            RejectReparsePoint(entry);
    }

    /// <summary>Refuses a reparse point at each existing step from root down to path.</summary>
    public static void RejectReparsePointsOnPath(string root, string path)
    {
        var fullRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
        var relative = Path.GetRelativePath(fullRoot, Path.GetFullPath(path));
        if (relative == ".." || relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal) || Path.IsPathRooted(relative))
            throw new InvalidDataException("Pfad liegt außerhalb des erwarteten Stammverzeichnisses: " + path);
        var current = fullRoot;
        CheckStep(current);
        if (relative == ".") return;
        foreach (var segment in relative.Split(Path.DirectorySeparatorChar))
        {
            current = Path.Combine(current, segment);
            CheckStep(current);
        }
    }

    private static void CheckStep(string path)
    {
        FileSystemInfo info = Directory.Exists(path) ? new DirectoryInfo(path) : new FileInfo(path);
        if (info.Exists || info.LinkTarget is not null) RejectReparsePoint(info);
    }

    private static void RejectReparsePoint(FileSystemInfo info)
    {
        if ((info.Attributes & FileAttributes.ReparsePoint) != 0 || info.LinkTarget is not null)
            throw new InvalidDataException("Link oder Reparse Point ist nicht erlaubt: " + info.FullName);
    }
}
