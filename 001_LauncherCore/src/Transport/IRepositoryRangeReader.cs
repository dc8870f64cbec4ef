namespace Launcher.Core.Transport;

/// <summary>
/// Reader that can fetch byte ranges into separate local files for parallel segmented downloads.
/// </summary>
public interface IRepositoryRangeReader : IRepositoryReader
{
    int MaximumParallelDownloads { get; }
    long TargetSegmentBytes { get; }
    Task DownloadRangeAsync(string remotePath, string localPartPath, long remoteOffset, long expectedLength, IProgress<TransferProgress>? progress = null, CancellationToken cancellationToken = default);
}
