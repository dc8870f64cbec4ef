namespace Launcher.Core.Transport;

public interface IRepositoryReader
{
    /// <summary>
    /// Downloads to a partial local path; a null size skips the size check.
    /// </summary>
    Task DownloadAsync(string remotePath, string localPartPath, long? expectedSize,
        IProgress<TransferProgress>? progress = null, CancellationToken cancellationToken = default);
}
