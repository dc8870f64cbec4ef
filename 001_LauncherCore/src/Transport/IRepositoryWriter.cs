namespace Launcher.Core.Transport;

/// <summary>
/// Write operations on the repository; remote paths are relative to the repository root.
/// Publisher side; also a reader, so uploads can be read back.
/// </summary>
public interface IRepositoryWriter : IRepositoryReader
{
    Task EnsureDirectoryAsync(string remoteDirectory, CancellationToken cancellationToken = default);
    /// <summary>
    /// Atomic upload: readers see either the old file or the whole new one, never a partial write.
    /// The file at remotePath appears only complete; intermediate state lives under a temporary
    /// name.
    /// </summary>
    Task UploadAtomicAsync(string localPath, string remotePath, IProgress<TransferProgress>? progress = null, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<string>> ListAsync(string remoteDirectory, CancellationToken cancellationToken = default);
    Task DeleteAsync(string remotePath, CancellationToken cancellationToken = default);
    /// <summary>Löscht ein bereits geleertes Repository-Verzeichnis.</summary>
    Task RemoveDirectoryAsync(string remoteDirectory, CancellationToken cancellationToken = default);
    /// <summary>
    /// Also offered separately, so callers can stage a file and switch names later.
    /// </summary>
    Task RenameAsync(string fromRemotePath, string toRemotePath, CancellationToken cancellationToken = default);
}

/// <summary>
/// TotalBytes is null when the size is not known in advance.
/// </summary>
public sealed record TransferProgress(string Artifact, long TransferredBytes, long? TotalBytes);

/// <summary>
/// Derives from IOException, so callers catching I/O errors also catch missing objects unless they
/// test for this type first.
/// </summary>
public sealed class RepositoryObjectMissingException : IOException
{
    public RepositoryObjectMissingException(string message) : base(message)
    {
    }
}
