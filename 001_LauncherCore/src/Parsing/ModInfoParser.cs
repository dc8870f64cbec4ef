namespace Launcher.Core.Parsing;

public static class ModInfoParser
{
    /// <summary>The value of each id= line of a mod.info.</summary>
    public static IReadOnlyList<string> ParseIds(string text)
        => text.ReplaceLineEndings("\n").Split('\n')
            .Select(line => line.Trim())
            .Where(line => line.StartsWith("id=", StringComparison.OrdinalIgnoreCase))
            .Select(line => line[3..].Trim())
            .Where(id => id.Length > 0)
            .ToArray();
}
