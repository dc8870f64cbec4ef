namespace Launcher.Core.Transport;

/// <summary>
/// Publisher side; also a reader, so uploads can be read back.
/// </summary>
public interface IRepositoryWriter : IRepositoryReader
{
    Task EnsureDirectoryAsync(string remoteDirectory, CancellationToken cancellationToken = default);

    /// <summary>
    /// Atomic upload: readers see either the old file or the whole new one, never a partial write.
    /// </summary>
    Task UploadAtomicAsync(string localPath, string remotePath,
        IProgress<TransferProgress>? progress = null, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<string>> ListAsync(string remoteDirectory, CancellationToken cancellationToken = default);
    Task DeleteAsync(string remotePath, CancellationToken cancellationToken = default);
    Task RemoveDirectoryAsync(string remoteDirectory, CancellationToken cancellationToken = default);
    /// <summary>
    /// Also offered separately, so callers can stage a file and switch names later.
    /// </summary>
    Task RenameAsync(string fromRemotePath, string toRemotePath, CancellationToken cancellationToken = default);
}
