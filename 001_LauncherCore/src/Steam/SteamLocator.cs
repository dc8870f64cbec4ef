using System.Text.RegularExpressions;
using Launcher.Core.IO;

namespace Launcher.Core.Steam;

/// <summary>The Steam installation of Project Zomboid (app 108600) that a pack start uses.</summary>
public sealed record ProjectZomboidInstallation(string SteamRoot, string InstallDirectory, string BuildId)
{
    public string SteamExecutablePath => Path.Combine(SteamRoot, "steam.exe");
    public string JavaExecutablePath => Path.Combine(InstallDirectory, "jre64", "bin", "java.exe");
    public string JarPath => Path.Combine(InstallDirectory, "projectzomboid.jar");
}

public static partial class SteamLocator
{
    public const string AppId = "108600";

    /// <summary>"key" "value" pairs of Steam's VDF/ACF text files.</summary>
    [GeneratedRegex(@"^\s*""(?<key>[^""]+)""\s+""(?<value>(?:\\.|[^""\\])*)""", RegexOptions.Multiline | RegexOptions.CultureInvariant)]
    private static partial Regex KeyValue();

    /// <summary>Null when Steam or the app is not found, and on any OS but Windows.</summary>
    public static ProjectZomboidInstallation? FindProjectZomboid()
    {
        if (!OperatingSystem.IsWindows()) return null;
        var steamRoot = Microsoft.Win32.Registry.GetValue(@"HKEY_CURRENT_USER\Software\Valve\Steam", "SteamPath", null) as string;
        return string.IsNullOrWhiteSpace(steamRoot) ? null : FindProjectZomboid(Path.GetFullPath(steamRoot));
    }

    /// <summary>Reads a given Steam folder: its libraries, the one holding the app manifest, and that manifest's folder and build.</summary>
    internal static ProjectZomboidInstallation? FindProjectZomboid(string steamRoot)
    {
        if (!Directory.Exists(steamRoot)) return null;
        var libraries = new List<string> { steamRoot };
        var libraryFile = Path.Combine(steamRoot, "steamapps", "libraryfolders.vdf");
        if (File.Exists(libraryFile))
            libraries.AddRange(Values(File.ReadAllText(libraryFile), "path"));
        foreach (var library in libraries.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var manifest = Path.Combine(library, "steamapps", $"appmanifest_{AppId}.acf");
            if (!File.Exists(manifest)) continue;
            var text = File.ReadAllText(manifest);
            var installDir = Values(text, "installdir").FirstOrDefault();
            if (string.IsNullOrWhiteSpace(installDir)) continue;
            return new ProjectZomboidInstallation(steamRoot, Path.Combine(library, "steamapps", "common", installDir),
                Values(text, "buildid").FirstOrDefault() ?? "unbekannt");
        }

        return null;
    }

    /// <summary>The JAR exists and hashes to the expected SHA-256.</summary>
    public static async Task<bool> HasExpectedJarAsync(ProjectZomboidInstallation installation, string sha256, CancellationToken cancellationToken = default)
        => File.Exists(installation.JarPath)
           && Hashing.FixedTimeEqualsHex(await Hashing.Sha256FileAsync(installation.JarPath, cancellationToken), sha256);

    private static IEnumerable<string> Values(string text, string key)
        => KeyValue().Matches(text)
            .Where(match => string.Equals(match.Groups["key"].Value, key, StringComparison.OrdinalIgnoreCase))
            .Select(match => match.Groups["value"].Value.Replace(@"\\", @"\", StringComparison.Ordinal));
}
