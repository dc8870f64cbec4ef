/*
 * Returns the date prefix plus one more than the highest numeric suffix among existing versions
 * that share that prefix.
 */
namespace Launcher.Core.Publishing;

public static class PackVersionGenerator
{
    public static string Next(DateOnly date, IEnumerable<string> existingVersions)
    {
        var prefix = date.ToString("yyyy.MM.dd-");
        var max = existingVersions
            .Where(version => version.StartsWith(prefix, StringComparison.Ordinal))
            .Select(version => long.TryParse(version[prefix.Length..], out var value) ? value : 0L)
            .DefaultIfEmpty(0L)
            .Max();

        max = checked(max + 1);
        return prefix + max.ToString();
    }
}
