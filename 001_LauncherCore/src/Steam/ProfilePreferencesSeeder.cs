using Launcher.Core.Contracts;
using Launcher.Core.IO;
using System.Text;

namespace Launcher.Core.Steam;

/// <summary>
/// Copies a small read-only set of UI preferences into a newly-created
/// transparent profile on its first launch.
/// </summary>
public static class ProfilePreferencesSeeder
{
    private const string MarkerName = ".launcher-preferences-seeded";

    private static readonly string[] PreferenceFiles =
    {
        "options.ini",
        "Lua/keysB42.ini",
        "Lua/keys.ini",
        "Lua/screenresolution.ini",
        "Lua/layout.ini",
        "Lua/entityLayout.ini"
    };

    /// <summary>
    /// Imports only missing regular preference files. The normal profile is never
    /// modified, cached, or used as a durable writable target.
    /// </summary>
    public static void SeedOnce(LauncherPaths paths, string? normalProfileRoot = null)
    {
        paths.EnsureCreated();
        var marker = Path.Combine(paths.Profile, MarkerName);
        // The marker makes seeding happen only once, even if the player later deletes the copied
        // files.
        if (File.Exists(marker)) return;

        normalProfileRoot ??= Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Zomboid");
        if (!Directory.Exists(normalProfileRoot))
        {
            // The marker is also written when no normal profile exists, so the lookup is not
            // repeated on every launch.
            WriteMarker(marker);
            return;
        }

        foreach (var relative in PreferenceFiles)
        {
            CopyFileIfMissing(normalProfileRoot, paths.Profile, relative);
        }

        // Joypad preferences are optional and data-driven, so import regular files
        // under that subtree without requiring or elevating to symlinks.
        CopyDirectoryIfMissing(normalProfileRoot, paths.Profile, "joypads");
        WriteMarker(marker);
    }

    private static void CopyFileIfMissing(string sourceRoot, string targetRoot, string relative)
    {
        var source = SafePaths.ResolveUnderRoot(sourceRoot, relative);
        var target = SafePaths.ResolveUnderRoot(targetRoot, relative);
        // An existing target is never overwritten, so preferences already set in this profile take
        // priority.
        if (!File.Exists(source) || File.Exists(target)) return;
        // Link sources are refused so that only regular files are copied into the profile.
        if ((File.GetAttributes(source) & FileAttributes.ReparsePoint) != 0)
        {
            throw new InvalidDataException("Profileinstellung darf kein Link oder Reparse Point sein: " + relative);
        }

        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        File.Copy(source, target, overwrite: false);
    }

    private static void CopyDirectoryIfMissing(string sourceRoot, string targetRoot, string relative)
    {
        var source = SafePaths.ResolveUnderRoot(sourceRoot, relative);
        if (!Directory.Exists(source)) return;
        FileSystemSafety.RejectReparsePoints(source);
        foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
        {
            // The path is made relative to the profile root, so the joypads prefix is kept in the
            // target path.
            var fileRelative = SafePaths.CanonicalRelative(Path.GetRelativePath(sourceRoot, file));
            var target = SafePaths.ResolveUnderRoot(targetRoot, fileRelative);
            if (File.Exists(target)) continue;
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target, overwrite: false);
        }
    }

    private static void WriteMarker(string marker)
    {
        // Never replace an operator-owned marker file. If another process wins the
        // atomic create, keep that marker and abandon our unpublished temporary file.
        var temporary = marker + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            File.WriteAllText(
                temporary,
                "Preferences copied read-only from the normal PZ profile on first launch.\n",
                new UTF8Encoding(false));
            // A move without overwrite fails if the marker already exists; the finally block then
            // removes our temporary file.
            File.Move(temporary, marker, overwrite: false);
        }
        finally
        {
            if (File.Exists(temporary))
            {
                File.Delete(temporary);
            }
        }
    }
}
