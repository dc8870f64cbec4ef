/*
 * Immutable record grouping a transaction id, two version strings, per-file entries and created
 * paths.
 */
namespace Launcher.Core.Contracts;

public sealed record RollbackBundle
{
    public required Guid TransactionId { get; init; }
    public required string FromVersion { get; init; }
    public required string ToVersion { get; init; }
    public required IReadOnlyList<RollbackFile> Files { get; init; }
    public required IReadOnlyList<string> CreatedPaths { get; init; }
    /// <summary>
    /// Optional, unlike the required members above, so both stay null unless set.
    /// </summary>
    public long? PreviousStateSize { get; init; }
    public string? PreviousStateSha256 { get; init; }
}
