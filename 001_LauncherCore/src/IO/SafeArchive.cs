using System.IO.Compression;

namespace Launcher.Core.IO;

/// <summary>
/// Extracts repository archives without trusting their metadata: names must be safe relative
/// paths, links are refused, and the bytes actually written are capped.
/// </summary>
public static class SafeArchive
{
    private const int UnixFileTypeMask = 0xF000;
    private const int UnixSymbolicLink = 0xA000;
    private const int UnixPermissionMask = 0x1FF;

    public static async Task ExtractAsync(string zipPath, string destination, long maximumExpandedBytes, int maximumEntries, CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(destination);
        using var archive = ZipFile.OpenRead(zipPath);
        if (archive.Entries.Count > maximumEntries)
            throw new InvalidDataException($"Archiv enthält mehr als {maximumEntries} Einträge.");
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var buffer = new byte[128 * 1024];
        long written = 0;
        foreach (var entry in archive.Entries)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var isDirectory = entry.FullName.EndsWith('/') || entry.FullName.EndsWith('\\');
            var relative = SafePaths.CanonicalRelative(isDirectory ? entry.FullName[..^1] : entry.FullName);
            if (!names.Add(relative))
                throw new InvalidDataException($"Archiv enthält Namen, die sich nur in der Groß-/Kleinschreibung unterscheiden: {relative}");
            var unixMode = (entry.ExternalAttributes >> 16) & 0xFFFF;
            if ((unixMode & UnixFileTypeMask) == UnixSymbolicLink || (entry.ExternalAttributes & (int)FileAttributes.ReparsePoint) != 0)
                throw new InvalidDataException($"Archiv enthält einen Link: {relative}");
            var target = SafePaths.ResolveUnderRoot(destination, relative);
            if (isDirectory)
            {
                Directory.CreateDirectory(target);
                continue;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            await using (var input = entry.Open())
            await using (var output = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                int read;
                while ((read = await input.ReadAsync(buffer, cancellationToken)) > 0)
                {
                    // The declared size is not trusted; the cap counts what is really decompressed.
                    written += read;
                    if (written > maximumExpandedBytes)
                        throw new InvalidDataException("Archiv überschreitet die erlaubte entpackte Größe.");
                    await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                }
            }

            // As ZipFile extraction does on Unix: keep the stored permission bits, so an extracted
            // program can start; an entry without them keeps the default mode.
            if (!OperatingSystem.IsWindows() && (unixMode & UnixPermissionMask) != 0)
                File.SetUnixFileMode(target, (UnixFileMode)(unixMode & UnixPermissionMask));
        }
    }
}
