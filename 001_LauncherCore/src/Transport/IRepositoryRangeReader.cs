namespace Launcher.Core.Transport;

/// <summary>
/// Reader that can fetch byte ranges into separate local files for parallel segmented downloads,
/// so one file can be fetched as several parallel segments.
/// </summary>
public interface IRepositoryRangeReader : IRepositoryReader
{
    int MaximumParallelDownloads { get; }
    long TargetSegmentBytes { get; }

    /// <summary>
    /// Fetches expectedLength bytes starting at remoteOffset into the given part path.
    /// </summary>
    Task DownloadRangeAsync(string remotePath, string localPartPath, long remoteOffset, long expectedLength, IProgress<TransferProgress>? progress = null, CancellationToken cancellationToken = default);
}
