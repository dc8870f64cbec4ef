/*
 * Writes timestamped log lines to a per-day file under the launcher's log folder, then raises
 * LineWritten with the same line. Every message first passes through Redact, so both the file and
 * the subscribers receive the masked text.
 */
using System.IO;
using System.Text.RegularExpressions;
using Launcher.Core.Contracts;

namespace Launcher.App.Services;

public sealed partial class AppLog
{
    private readonly LauncherPaths _paths;

    public AppLog(LauncherPaths paths)
    {
        _paths = paths;
    }

    public event Action<string>? LineWritten;

    public void Write(string message)
    {
        var safe = Redact(message);
        var line = $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss zzz}  {safe}";

        _paths.EnsureCreated();
        // The file name takes the local date in yyyyMMdd form, so a run that crosses midnight
        // continues in a new file.
        var path = Path.Combine(_paths.Logs, $"launcher-{DateTime.Now:yyyyMMdd}.log");
        File.AppendAllText(path, line + Environment.NewLine);
        LineWritten?.Invoke(line);
    }

    public static string Redact(string message)
    {
        // The JSON pass runs first. Its prefix group keeps the quoted key and the colon, and it
        // replaces the whole quoted value, including escaped quotes, with a quoted placeholder.
        var output = JsonSecretPattern().Replace(
            message,
            "${prefix}\"<entfernt>\"");
        output = HumanSecretPattern().Replace(output, "${prefix}<entfernt>");
        return FtpUrlPattern().Replace(output, "<FTPS-Adresse entfernt>");
    }

    [GeneratedRegex(
        @"(?i)(?<prefix>""[^""\r\n]*(?:password|passwort|credential|kennwort)[^""\r\n]*""\s*:\s*)""(?:\\.|[^""\\])*""")]
    private static partial Regex JsonSecretPattern();

    /// <summary>
    /// Matches key=value or key: value text whose key contains one of the words. The value may be
    /// double-quoted, single-quoted, or a run of text up to whitespace, a comma, a semicolon or a
    /// closing brace.
    /// </summary>
    [GeneratedRegex(
        @"(?i)(?<prefix>\b[\p{L}\p{N}_.-]*(?:password|passwort|credential|kennwort)[\p{L}\p{N}_.-]*\b\s*[:=]\s*)(?:""(?:\\.|[^""\\])*""|'[^'\r\n]*'|[^\s,;}]+)")]
    private static partial Regex HumanSecretPattern();

    [GeneratedRegex(@"(?i)ftp(?:s)?://[^\s]+")]
    private static partial Regex FtpUrlPattern();
}
