/*
 * Exposes source-generated, case-insensitive regexes that find secrets: key=value or key: value
 * pairs and JSON properties whose key contains a password-like word, plus FTP/FTPS URLs. The first
 * two capture the key and separator as "prefix".
 */
using System.Text.RegularExpressions;

namespace MelnoTor;

public static partial class SensitiveDataPatterns
{
    public static Regex PasswordField { get; } = KeyValueSecretPattern();

    /// <summary>
    /// Unquoted values end at whitespace, comma, semicolon or closing brace.
    /// </summary>
    [GeneratedRegex("(?i)(?<prefix>\\b[\\p{L}\\p{N}_.-]*(?:password|passwort|credential|kennwort)[\\p{L}\\p{N}_.-]*\\b\\s*[:=]\\s*)(?:\"(?:\\\\.|[^\"\\\\])*\"|'[^'\\r\\n]*'|[^\\s,;}]+)")]
    private static partial Regex KeyValueSecretPattern();

    public static Regex JsonPasswordField { get; } = JsonSecretPattern();

    [GeneratedRegex("(?i)(?<prefix>\"[^\"\\r\\n]*(?:password|passwort|credential|kennwort)[^\"\\r\\n]*\"\\s*:\\s*)\"(?:\\\\.|[^\"\\\\])*\"")]
    private static partial Regex JsonSecretPattern();

    public static Regex FtpUrl { get; } = FtpUrlPattern();

    /// <summary>
    /// A match runs to the next whitespace.
    /// </summary>
    [GeneratedRegex(@"(?i)ftp(?:s)?://[^\s]+")]
    private static partial Regex FtpUrlPattern();
}
