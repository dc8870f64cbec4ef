/*
 * Builds every launcher working path from one root folder and creates its directories before use.
 * It rejects any directory that turns out to be a reparse point.
 */
using System.IO;

namespace Launcher.Core.Contracts;

public sealed record LauncherPaths
{
    public required string Root { get; init; }
    public string Cache => Path.Combine(Root, "cache");
    public string Downloads => Path.Combine(Root, "downloads");
    public string Staging => Path.Combine(Root, "staging");
    public string Profile => Path.Combine(Root, "profile");
    /// <summary>
    /// Mods is nested under Profile, not directly under Root.
    /// </summary>
    public string Mods => Path.Combine(Profile, "mods");
    public string Rollback => Path.Combine(Root, "rollback");
    public string Logs => Path.Combine(Root, "logs");
    public string StateFile => Path.Combine(Root, "state.json");
    public string JournalFile => Path.Combine(Root, "update-journal.json");
    public string UserSettingsFile => Path.Combine(Root, "launcher-settings.json");
    public string GameSessionFile => Path.Combine(Root, "game-session.json");

    /// <summary>
    /// The default root is a MelnoTor folder under the user's local application data.
    /// </summary>
    public static LauncherPaths CreateDefault() => new()
    {
        Root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MelnoTor")
    };

    public void EnsureCreated()
    {
        // Only directories are created here; the JSON files such as StateFile and JournalFile are
        // left for their writers to create.
        foreach (var directory in new[] { Root, Cache, Downloads, Staging, Profile, Mods, Rollback, Logs })
        {
            // The reparse-point check runs after creation, so it also catches a directory that
            // already existed as a link.
            Directory.CreateDirectory(directory);
            
            // Prevent launcher root paths from being squatted with reparse points/symlinks
            var info = new DirectoryInfo(directory);
            if ((info.Attributes & FileAttributes.ReparsePoint) != 0)
            {
                throw new InvalidDataException("Launcher-Arbeitsverzeichnis darf kein Reparse Point sein: " + directory);
            }
        }
    }
}
