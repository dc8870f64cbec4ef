namespace Launcher.Core.Parsing;

/// <summary>Reads the mod ids of a save's mods.txt, from the "mod = …," lines of its mods { … } block.</summary>
public static class PzSaveModsParser
{
    public static IReadOnlyList<string> Parse(string text)
    {
        var ids = new List<string>();
        var inMods = false;
        var open = false;
        foreach (var raw in text.ReplaceLineEndings("\n").Split('\n'))
        {
            var line = raw.Trim();
            if (!inMods)
            {
                inMods = string.Equals(line, "mods", StringComparison.OrdinalIgnoreCase) || line.Equals("mods {", StringComparison.OrdinalIgnoreCase);
                open = inMods && line.EndsWith('{');
                continue;
            }

            if (!open)
            {
                open = line == "{";
                continue;
            }

            if (line.StartsWith('}')) break;
            var separator = line.IndexOf('=');
            if (separator <= 0 || !string.Equals(line[..separator].Trim(), "mod", StringComparison.OrdinalIgnoreCase)) continue;
            var id = line[(separator + 1)..].Trim().TrimEnd(',').Trim();
            if (id.Length > 0) ids.Add(id);
        }

        return ModIds.Normalize(ids);
    }
}
