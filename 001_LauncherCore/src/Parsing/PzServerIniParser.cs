using System.Globalization;

namespace Launcher.Core.Parsing;

/// <summary>The values of a Project Zomboid server .ini that a release is built from.</summary>
public sealed record PzServerIni(
    IReadOnlyList<string> Mods,
    IReadOnlyList<string> Maps,
    IReadOnlyList<string> WorkshopItems,
    int DefaultPort,
    int UdpPort,
    int RconPort,
    string JoinPassword);

public static class PzServerIniParser
{
    public static PzServerIni Parse(string text)
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var line in text.ReplaceLineEndings("\n").Split('\n'))
        {
            if (line.TrimStart().StartsWith('#')) continue;
            var separator = line.IndexOf('=');
            if (separator <= 0) continue;
            values[line[..separator].Trim()] = line[(separator + 1)..];
        }

        return new PzServerIni(
            ModIds.Normalize(List(values, "Mods")),
            List(values, "Map"),
            List(values, "WorkshopItems"),
            Port(values, "DefaultPort"),
            Port(values, "UDPPort"),
            Port(values, "RCONPort"),
            values.GetValueOrDefault("Password", string.Empty));
    }

    /// <summary>Split at ';', trimmed, empty entries dropped; order and repeats are kept for the caller's checks.</summary>
    private static IReadOnlyList<string> List(Dictionary<string, string> values, string key)
        => values.GetValueOrDefault(key, string.Empty)
            .Split(';', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);

    private static int Port(Dictionary<string, string> values, string key)
        => values.TryGetValue(key, out var value) && int.TryParse(value.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var port)
            ? port
            : throw new InvalidDataException($"{key}= fehlt in der Serverkonfiguration oder ist keine Zahl.");
}

/// <summary>
/// The game writes mod ids with a leading backslash (\ModA) in Mods= and in mods.txt; without it
/// both lists compare equal and match the ids of mod.info.
/// </summary>
internal static class ModIds
{
    public static IReadOnlyList<string> Normalize(IEnumerable<string> ids)
        => ids.Select(id => id.StartsWith('\\') ? id[1..] : id).ToArray();
}
