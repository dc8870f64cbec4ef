/*
 * Immutable record of one transaction's versions, current phase, rollback directory, and its
 * replaced and created paths.
 */
namespace Launcher.Core.Contracts;

public sealed record UpdateJournal
{
    public required Guid TransactionId { get; init; }
    public required string FromVersion { get; init; }
    public required string ToVersion { get; init; }
    public required JournalPhase Phase { get; init; }
    public required string RollbackDirectory { get; init; }
    /// <summary>
    /// Read-only list types offer no add or remove.
    /// </summary>
    public required IReadOnlyList<string> ReplacedPaths { get; init; }
    public required IReadOnlyList<string> CreatedPaths { get; init; }
}
