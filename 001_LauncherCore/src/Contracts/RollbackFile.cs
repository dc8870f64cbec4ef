/*
 * Immutable record giving one file's relative path, size and SHA-256 string.
 */
namespace Launcher.Core.Contracts;

public sealed record RollbackFile
{
    public required string RelativePath { get; init; }
    public required long Size { get; init; }
    public required string Sha256 { get; init; }
}
